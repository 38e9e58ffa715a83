// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: one accelerometer reading in mG.
namespace SemParserLibrary
{
    public class AccelerometerSemMessageEventArgs : System.EventArgs
    {
        public double Lateral_mG { get; set; }
        public double Longitudinal_mG { get; set; }
        public double Vertical_mG { get; set; }
        public System.DateTime SessionTime { get; set; }
    }
}
