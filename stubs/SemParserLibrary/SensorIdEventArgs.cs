// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: the sensor's identity.
namespace SemParserLibrary
{
    public class SensorIdEventArgs : System.EventArgs
    {
        public string SensorId { get; set; }
    }
}
