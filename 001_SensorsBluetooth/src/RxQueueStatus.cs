/*
 * Receive queue status codes, as 16-bit values zero to two.
 */
namespace Sensors.Bluetooth
{
    internal enum RxQueueStatus : ushort
    {
        QUEUE_NO_OVERRUN = 0,
        QUEUE_OVERRUN = 1,
        QUEUE_READY = 2
    }
}
