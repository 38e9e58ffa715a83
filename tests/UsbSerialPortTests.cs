/*
 * Tests UsbSerialPort over the loopback socket that PlayedDongle listens on. Device names come
 * from SIUSBXP_DEVICES split at ';'. Bytes go both ways until the peer closes, which raises the
 * closed handler and stops the reader. Writes from four threads all arrive, along with the
 * settings made before them. A large write that the peer stops taking ends when the peer closes.
 */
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
            // The handler reads up to 16 bytes each time data arrives; it runs off the test
            // thread, so the list is locked here and when polled.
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
            // Waits up to 5 s for all three bytes, taking the same lock as the handler.
            Assert.True(SpinWait.SpinUntil(() => { lock (received) { return received.Count == 3; } }, 5000));
            Assert.Equal(new byte[] { 1, 2, 3 }, received);

            dongle.Peer.Close();
            Assert.True(closed.Wait(5000));
            // Once the peer has closed, the port's reader must stop as well.
            Assert.True(SpinWait.SpinUntil(() => !port.IsReaderAlive(), 5000));
        }
    }

    [Fact]
    public void WritesAndSettingsFromSeveralCallsAllReachTheDevice()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        using (UsbSerialPort port = UsbSerialPort.OpenDevice(0, dongle.Name))
        {
            // Both settings and the writes of four threads are queued before the reader runs them.
            port.SetParity(Parity.Odd);
            port.SetStopBits(StopBits.Two);
            Thread[] writers = new Thread[4];
            for (int i = 0; i < writers.Length; i++)
            {
                // Each of the four threads writes 20000 single bytes, so 80000 bytes in all must
                // reach the peer.
                writers[i] = new Thread(delegate()
                {
                    for (int j = 0; j < 20000; j++)
                    {
                        port.WriteText("x");
                    }
                });
                writers[i].Start();
            }
            int received = 0;
            int read = 1;
            byte[] chunk = new byte[4096];
            // With a 2 s timeout, a stalled stream raises a SocketException that ends the loop, so
            // the count check below fails instead of hanging.
            dongle.Peer.ReceiveTimeout = 2000;
            try
            {
                // Stops at 80000 bytes, or when Receive returns 0 because the port closed.
                while (received < 80000 && read > 0)
                {
                    read = dongle.Peer.Receive(chunk);
                    received += read;
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
            Assert.Equal(80000, received);
            Assert.Equal(StopBits.Two, port.GetStopBits());
            Assert.Equal(Parity.Odd, port.GetParity());
            // Data bits are never set here, yet the port must report 8.
            Assert.Equal(8, port.GetDataBits());
        }
    }

    [Fact]
    public void ALongWriteThePeerStopsTakingEndsAndThePortCloses()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        using (UsbSerialPort port = UsbSerialPort.OpenDevice(0, dongle.Name))
        {
            ManualResetEventSlim closed = new ManualResetEventSlim();
            port.AddClosedHandler(delegate { closed.Set(); });
            // A small receive buffer lets the 16 MiB write (1 << 24 = 16,777,216 bytes) fill the
            // socket and block.
            dongle.Peer.ReceiveBufferSize = 4096;
            // The write fills the socket and waits; the peer then goes without reading it.
            port.WriteBytes(new byte[1 << 24], 1U << 24);
            // Gives the write time to fill the socket and block before the peer goes away.
            Thread.Sleep(500);

            dongle.Peer.Close();
            // Closing the peer must end the blocked write and raise the closed handler within 5 s.
            Assert.True(closed.Wait(5000));
        }
    }
}
