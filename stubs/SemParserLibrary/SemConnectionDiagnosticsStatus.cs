// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: the kinds of connection diagnostics entry.
namespace SemParserLibrary
{
    public enum SemConnectionDiagnosticsStatus
    {
        Success,
        Failure,
        Information,
        All
    }
}
