namespace Sensors.Bluetooth
{
    /// <summary>
    /// Status returned by every driver call; stubs/SiUSBXp returns the same numbers.
    /// </summary>
    internal enum UsbStatus
    {
        TORSANO_SUCCESS = 0x00,
        TORSANO_INVALID_HANDLE = 0x01,
        TORSANO_READ_ERROR = 0x02,
        TORSANO_WRITE_ERROR = 0x04,
        TORSANO_READ_TIMED_OUT = 0x0D,
        TORSANO_DEVICE_NOT_FOUND = 0xFF
    }
}
