namespace Sensors.Bluetooth
{
    /// <summary>
    /// Asked-for flow control; UsbSerialPort always sets CTS/RTS handshaking whatever is asked.
    /// </summary>
    internal enum FlowControl : byte
    {
        None = 0,
        Hardware = 1
    }
}
