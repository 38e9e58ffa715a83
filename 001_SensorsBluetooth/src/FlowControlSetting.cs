namespace Sensors.Bluetooth
{
    /// <summary>
    /// Per-line handshake codes, passed as bytes to SI_SetFlowControl.
    /// </summary>
    internal enum FlowControlSetting : byte
    {
        DSR_FLOW_NONE = 0,
        DTR_FLOW_NONE = 0,
        I_FLOW_CTS = 1,
        O_FLOW_RTS = 1,
        RTS_FLOW_CTL_HS = 2
    }
}
