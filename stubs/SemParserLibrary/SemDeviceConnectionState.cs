// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: the states SemDevice reports.
namespace SemParserLibrary
{
    public enum SemDeviceConnectionState
    {
        Disconnected,
        Connecting,
        OpeningConnection,
        Connected,
        Closed
    }
}
