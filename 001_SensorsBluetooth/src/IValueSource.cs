/*
 * Re-declares GetValueObject to return T0, hiding IDeviceSession's object-returning version.
 */
namespace Sensors.Bluetooth
{
    internal interface IValueSource<T0> : IDeviceSession, IStatusSink
    {
        [System.Runtime.CompilerServices.SpecialName]
        new T0 GetValueObject();
    }
}
