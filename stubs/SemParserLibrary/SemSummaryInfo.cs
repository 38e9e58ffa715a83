// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: one SUM line; a reading that was empty is null.
namespace SemParserLibrary
{
    public class SemSummaryInfo
    {
        public System.DateTime? SessionTime { get; set; }
        public SemTemperatureInfo Temperature { get; set; }
        public SemBloodPressureReading LatestAHDPBloodPressureReading { get; set; }
        public SemOxygenSaturationReading LatestAHDPOxygenSaturationReading { get; set; }
        public int? BatteryLevel { get; set; }
    }
}
