// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: one belt respiration reading.
namespace SemParserLibrary
{
    public class BeltSensorEventArgs : System.EventArgs
    {
        public int BeltSensor { get; set; }
        public System.DateTime SessionTime { get; set; }
    }
}
