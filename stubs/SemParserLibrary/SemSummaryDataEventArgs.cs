// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: a new summary.
namespace SemParserLibrary
{
    public class SemSummaryDataEventArgs : System.EventArgs
    {
        public SemSummaryInfo Summary { get; set; }
    }
}
