// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: a pill or patch temperature.
namespace SemParserLibrary
{
    public class SemTemperatureReading
    {
        public double Temperature { get; set; }
    }
}
