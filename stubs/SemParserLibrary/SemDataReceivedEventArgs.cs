// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: a block of received bytes.
namespace SemParserLibrary
{
    public class SemDataReceivedEventArgs : System.EventArgs
    {
        public byte[] Data { get; set; }
        public int Offset { get; set; }
        public int Count { get; set; }
    }
}
