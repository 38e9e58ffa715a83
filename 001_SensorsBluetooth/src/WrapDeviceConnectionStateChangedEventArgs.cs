namespace Lanratia.DongleExtension
{
    /// <summary>
    /// A dongle's change of connection state: the decoder's state-change arguments under the
    /// dongle extension's name.
    /// </summary>
    internal sealed class WrapDeviceConnectionStateChangedEventArgs : SemParserLibrary.SemDeviceConnectionStateChangedEventArgs
    {
    }
}
