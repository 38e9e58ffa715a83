// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: an idle link report.
namespace SemParserLibrary
{
    public class SemIdleConnectionEventArgs : System.EventArgs
    {
        public enum SemIdleReason
        {
            None,
            OpenToEnumerationTimeout,
            PairingFailure
        }

        public bool DisconnectDevice { get; set; }
        public SemIdleReason Reason { get; set; }
        public long TimeIdle { get; set; }
    }
}
