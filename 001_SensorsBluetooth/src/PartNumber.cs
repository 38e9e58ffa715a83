/*
 * Part number code; the only value defined is UNKNOWN, zero.
 */
namespace Sensors.Bluetooth
{
    internal enum PartNumber : byte
    {
        UNKNOWN = 0
    }
}
