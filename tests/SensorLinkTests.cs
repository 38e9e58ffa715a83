/*
 * Exercises the sensor links that the dongle manager hands out. Text on frame id 2 adds a link
 * that yields it, and text sent on that link returns as a frame on the same id. Closing the link
 * makes the manager send "RE,2", and later text on that id adds no link. A BTCLOSED event with
 * ERROR_MOBILE_IN_USE closes the link.
 */
using Xunit;

public class SensorLinkTests
{
    [Fact]
    public void LinkRelaysBothWaysAndClosingReleasesIt()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        {
            dongle.StartManager();
            dongle.Send(2, "ID,9\n");
            Assert.True(dongle.LinkAdded.Wait(5000));
            Assert.Equal("ID,9\n", PlayedDongle.ReadText(dongle.Link, 5));

            Assert.True(dongle.Link.Send("MODE,EcgMode\n"));
            Assert.Equal("MODE,EcgMode\n", dongle.Expect(2, "MODE"));

            // Cleared so the final Wait can show that no new link was added.
            dongle.LinkAdded.Reset();
            dongle.Link.Close();
            dongle.Expect(255, "RE,2");
            dongle.Send(2, "ID,9\n");
            Assert.False(dongle.LinkAdded.Wait(1000));
        }
    }

    [Fact]
    public void MobileInUseClosesTheLink()
    {
        using (PlayedDongle dongle = new PlayedDongle())
        {
            dongle.StartManager();
            dongle.Send(255, "OK:,AT+BTCONNECT= 3 0 0 AA:BB:CC:DD:EE:03");
            dongle.Send(3, "ID,3\n");
            Assert.True(dongle.LinkAdded.Wait(5000));

            dongle.Send(255, "EV:,BTCLOSED, 0 3 0 ERROR_MOBILE_IN_USE");

            // Text that came before the close is still readable; only after it does Read return
            // -1.
            Assert.Equal("ID,3\n", PlayedDongle.ReadText(dongle.Link, 100));
            Assert.Equal(-1, dongle.Link.Read(new byte[16], 0, 16));
        }
    }
}
