namespace Sensors.Bluetooth
{
    /// <summary>
    /// A sensor the dongles may link: its address, its name (the address until a scan names it)
    /// and the PIN that answers the dongle's pairing request.
    /// </summary>
    public sealed class LanratiaBluetoothSensorInfo
    {
        private readonly string address;

        public LanratiaBluetoothSensorInfo(string address)
        {
            this.address = address;
            this.Name = this.AddressNoBrackets;
        }

        public string Name { get; set; }

        public string PinCode { get; set; }

        public string AddressNoBrackets
        {
            get { return this.address.Trim('[', ']', '(', ')'); }
        }
    }
}
