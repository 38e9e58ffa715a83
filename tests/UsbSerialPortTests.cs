using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Sensors.Bluetooth;
using Xunit;

public class UsbSerialPortTests
{
    [Fact]
    public void GetDeviceNamesListsTheDevicesSetting()
    {
        Environment.SetEnvironmentVariable("SIUSBXP_DEVICES", "127.0.0.1:1;localhost:2");
        Assert.Equal(new[] { "127.0.0.1:1", "localhost:2" }, UsbSerialPort.GetDeviceNames());
    }

    [Fact]
    public void OpenedDeviceExchangesBytesUntilThePeerCloses()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        using (UsbSerialPort port = UsbSerialPort.OpenDevice(0, dongle.Name))
        {
            List<byte> received = new List<byte>();
            ManualResetEventSlim closed = new ManualResetEventSlim();
            port.AddDataReceivedHandler(delegate
            {
                byte[] chunk = new byte[16];
                int read = port.ReadBytes(chunk, 0, chunk.Length);
                lock (received)
                {
                    received.AddRange(new ArraySegment<byte>(chunk, 0, read));
                }
            });
            port.AddClosedHandler(delegate { closed.Set(); });

            port.WriteText("hello");
            byte[] sent = new byte[5];
            Assert.Equal(5, dongle.Peer.Receive(sent));
            Assert.Equal("hello", Encoding.ASCII.GetString(sent));

            dongle.Peer.Send(new byte[] { 1, 2, 3 });
            Assert.True(SpinWait.SpinUntil(() => { lock (received) { return received.Count == 3; } }, 5000));
            Assert.Equal(new byte[] { 1, 2, 3 }, received);

            dongle.Peer.Close();
            Assert.True(closed.Wait(5000));
            Assert.True(SpinWait.SpinUntil(() => !port.IsReaderAlive(), 5000));
        }
    }
}
