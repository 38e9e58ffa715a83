namespace Sensors.Bluetooth
{
    /// <summary>
    /// Parity code, packed into bits 4-7 of UsbSerialPort's line control.
    /// </summary>
    internal enum Parity : byte
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4
    }
}
