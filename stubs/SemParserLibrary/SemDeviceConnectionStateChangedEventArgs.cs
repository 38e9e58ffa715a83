// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: a change of SemDevice's state.
namespace SemParserLibrary
{
    public class SemDeviceConnectionStateChangedEventArgs : System.EventArgs
    {
        public SemDeviceConnectionState PreviousState { get; set; }
        public SemDeviceConnectionState State { get; set; }
    }
}
