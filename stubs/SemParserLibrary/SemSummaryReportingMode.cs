// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: how the sensor reports summaries.
namespace SemParserLibrary
{
    public enum SemSummaryReportingMode
    {
        Periodic
    }
}
