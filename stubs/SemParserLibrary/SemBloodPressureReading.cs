// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: a blood pressure reading of a summary.
namespace SemParserLibrary
{
    public class SemBloodPressureReading
    {
        public int? Diastolic { get; set; }
        public int? Systolic { get; set; }
        public int? MAP { get; set; }
    }
}
