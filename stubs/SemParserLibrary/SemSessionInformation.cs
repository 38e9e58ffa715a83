// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: the decoder's session clock.
namespace SemParserLibrary
{
    public class SemSessionInformation
    {
        public System.DateTime CurrentTime { get; set; }
        public double SessionMilliseconds { get; set; }
    }
}
