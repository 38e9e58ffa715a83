// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: one pleth reading.
namespace SemParserLibrary
{
    public class SemPlethEventArgs : System.EventArgs
    {
        public int PPG { get; set; }
        public System.DateTime SessionTime { get; set; }
    }
}
