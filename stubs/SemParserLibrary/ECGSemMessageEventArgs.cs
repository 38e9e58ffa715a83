// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: one ECG line: lead pairs from SessionTime on, at 256 Hz.
namespace SemParserLibrary
{
    public class ECGSemMessageEventArgs : System.EventArgs
    {
        public int[] Lead1 { get; set; }
        public int[] Lead2 { get; set; }
        public System.DateTime SessionTime { get; set; }
    }
}
