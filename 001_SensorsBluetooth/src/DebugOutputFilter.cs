namespace Sensors.Bluetooth
{
    /// <summary>
    /// Switches for the trace output of the dongle link; both are off.
    /// </summary>
    internal static class DebugOutputFilter
    {
        public static bool IWrapDeviceConnection = false;
        public static bool IWrapDeviceConnectionRawData = false;
    }
}
