namespace Sensors.Bluetooth
{
    /// <summary>
    /// Which product string SI_GetProductString returns.
    /// </summary>
    internal enum ProductStringOption : uint
    {
        PRODUCT_STRING = 0
    }
}
