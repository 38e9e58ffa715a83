/*
 * Plays the dongle's side of the serial link against the manager: Expect checks a line the manager
 * writes, and Send feeds back a reply or framed sensor data.
 */
using System.Linq;
using System.Threading;
using Lanratia.DongleExtension;
using Sensors.Bluetooth;
using Xunit;

public class DongleManagerTests
{
    [Fact]
    public void HandshakeThenAScanNamesASensorAndCompletes()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        {
            LanratiaDongleManager manager = dongle.StartConnected();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            manager.AddScanCompletedHandler(delegate { completed.Set(); });

            manager.Scan(5);
            // The scan writes SS with the given 5. A device line makes the manager ask for that
            // address's name with RD, and the RD DONE reply both names the sensor and lets the
            // completed handler run.
            dongle.Expect(255, "SS,5");
            dongle.Send(255, "READY:, 1");
            dongle.Send(255, "READY:, 00:11:22:33:44:01 0");
            dongle.Expect(255, "RD,00:11:22:33:44:01");
            dongle.Send(255, "RD:,DONE 00:11:22:33:44:01 LANRATIA-7");

            Assert.True(completed.Wait(5000));
            Assert.Equal("LANRATIA-7", manager.GetDeviceName("00:11:22:33:44:01"));
        }
    }

    [Fact]
    public void KnownSensorIsPairedWithItsPin()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        {
            dongle.StartConnected(new LanratiaBluetoothSensorInfo("AA:BB:CC:DD:EE:01") { PinCode = "1234" });

            dongle.Expect(255, "AT+BTCONNECT=AA:BB:CC:DD:EE:01,0001,1101,0,0,BASIC");
            dongle.Send(255, "OK:,TO:,AA:BB:CC:DD:EE:01?");

            // The manager answers the dongle's prompt by repeating it with the trailing question
            // mark replaced by the known sensor's PIN, 1234.
            Assert.Equal("OK:,TO:,AA:BB:CC:DD:EE:01:1234", dongle.Expect(255, "OK:,TO:,"));
        }
    }

    [Fact]
    public void FramesSplitAcrossReadsArriveWholeOnceAndABadTrailerIsSkipped()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        {
            dongle.StartManager();
            byte[] first = DongleStandIn.Frame(1, "ID,1\n");
            byte[] bad = DongleStandIn.Frame(1, "ID,0\n");
            bad[bad.Length - 1] = 0;
            byte[] last = DongleStandIn.Frame(1, "ID,2\n");

            // The first frame arrives as 3 bytes, then all but its last byte, then its last byte
            // in one write with the corrupted frame and the third. ID,1 must be rebuilt from the
            // pieces and ID,0 dropped.
            dongle.Peer.Send(first, 0, 3, 0);
            Thread.Sleep(300);
            dongle.Peer.Send(first, 3, first.Length - 4, 0);
            Thread.Sleep(300);
            dongle.Peer.Send(first.Skip(first.Length - 1).Concat(bad).Concat(last).ToArray());

            Assert.True(dongle.LinkAdded.Wait(5000));
            Assert.Equal("ID,1\nID,2\n", PlayedDongle.ReadText(dongle.Link, 10));
        }
    }

    [Fact]
    public void DisposeClosesTheLinksAndReleasesThePort()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        {
            LanratiaDongleManager manager = dongle.StartManager();
            dongle.Send(4, "ID,4\n");
            Assert.True(dongle.LinkAdded.Wait(5000));

            manager.Dispose();

            byte[] chunk = new byte[256];
            // This drains what the manager wrote while shutting down. The link must still give the
            // data that arrived before dispose, then -1 as its closed mark.
            while (dongle.Peer.Receive(chunk) > 0)
            {
            }
            Assert.Equal("ID,4\n", PlayedDongle.ReadText(dongle.Link, 100));
            Assert.Equal(-1, dongle.Link.Read(chunk, 0, chunk.Length));
        }
    }
}
