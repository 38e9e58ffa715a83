// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: the temperatures of a summary; an empty skin field is 0.
namespace SemParserLibrary
{
    public class SemTemperatureInfo
    {
        public double Skin { get; set; }
        public SemTemperatureReading LatestCorePill { get; set; }
        public SemTemperatureReading LatestDermalPatch { get; set; }
    }
}
