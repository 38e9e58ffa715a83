/*
 * Flag values for four GPIO lines, one bit each, so they combine.
 */
namespace Sensors.Bluetooth
{
    [System.Flags]
    internal enum GpioLatch : byte
    {
        GPIO_0 = 1,
        GPIO_1 = 2,
        GPIO_2 = 4,
        GPIO_3 = 8
    }
}
