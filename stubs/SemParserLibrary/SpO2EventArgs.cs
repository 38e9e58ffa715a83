// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: one wired SpO2 reading in percent.
namespace SemParserLibrary
{
    public class SpO2EventArgs : System.EventArgs
    {
        public int SpO2 { get; set; }
        public System.DateTime SessionTime { get; set; }
    }
}
