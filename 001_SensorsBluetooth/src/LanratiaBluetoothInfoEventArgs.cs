namespace Sensors.Bluetooth
{
    /// <summary>
    /// A sensor that a scan reported by name.
    /// </summary>
    internal sealed class LanratiaBluetoothInfoEventArgs : System.EventArgs
    {
        public LanratiaBluetoothInfoEventArgs(LanratiaBluetoothSensorInfo descriptor)
        {
            this.Descriptor = descriptor;
        }

        public LanratiaBluetoothSensorInfo Descriptor { get; private set; }
    }
}
