// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: an oxygen saturation reading of a summary.
namespace SemParserLibrary
{
    public class SemOxygenSaturationReading
    {
        public int? Saturation { get; set; }
    }
}
