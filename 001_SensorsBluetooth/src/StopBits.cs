namespace Sensors.Bluetooth
{
    /// <summary>
    /// Stop bits code, packed into bits 0-3 of UsbSerialPort's line control.
    /// </summary>
    internal enum StopBits : byte
    {
        One = 0,
        OnePointFive = 1,
        Two = 2
    }
}
