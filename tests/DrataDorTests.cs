/*
 * Drives a DrataDor over a FedConnection, so the tests hand it sensor text lines directly and see
 * what it sends back. Sample connects the DrataDor, enables channels, starts sampling, feeds the
 * lines and sleeps 500 ms. ReadScan then gathers one scan's texts from ReadLine until it returns
 * false. The tests check the order of channel texts in a scan, cutting at whole samples, a lost
 * link, the battery and the sampling intervals.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;

public unsafe class DrataDorTests
{
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own connection and
    /// DrataDor.
    /// </summary>
    private readonly FedConnection connection = new FedConnection();
    private readonly DrataDor drataDor = new DrataDor();

    /// <summary>Sets up a sampling DrataDor with the channels enabled, then feeds it the lines.</summary>
    private void Sample(string lines, params int[] channels)
    {
        this.drataDor.SetupWithConnection(this.connection);
        foreach (int channel in channels)
        {
            this.drataDor.SetChannelEnabled(channel, true);
        }
        this.drataDor.StartSampling();
        this.connection.Feed(lines);
        // Gives the DrataDor time to take in the fed lines before the test reads or checks them.
        Thread.Sleep(500);
    }

    /// <summary>
    /// Ecg(2), for example, gives "ECG,0,1000,-1,2000,-2\n": after the 0 comes one pair (i*1000,
    /// -i) for each i.
    /// </summary>
    private static string Ecg(int count)
    {
        StringBuilder line = new StringBuilder("ECG,0");
        for (int i = 1; i <= count; i++)
        {
            line.Append(',').Append(i * 1000).Append(',').Append(-i);
        }
        return line.Append('\n').ToString();
    }

    /// <summary>The texts of one scan: ReadLine until it reports the end of the scan.</summary>
    private List<string> ReadScan(int maxBytes)
    {
        List<string> texts = new List<string>();
        sbyte[] buffer = new sbyte[maxBytes];
        fixed (sbyte* start = buffer)
        {
            // Only texts from true returns are kept; in these tests each scan's last kept text is
            // empty.
            while (this.drataDor.ReadLine(start, maxBytes, 0))
            {
                texts.Add(new string(start));
            }
        }
        return texts;
    }

    [Fact]
    public void OneScanGivesEachEnabledChannelItsSamples()
    {
        // Enables channels 0, 2, 6 and 14; the expected scan keeps that order: the 260 ECG values,
        // the ACC first values 5 and 8, the SUM's 36.5 as 3650, the SPO2 97, and an empty text.
        this.Sample("ACC,0,5,6,7\nACC,39,8,9,10\nSPO2,0,97\n" + Ecg(260) + "SUM,0,36.5,,,80,120,93,98,77\n", 0, 2, 6, 14);

        List<string> scan = this.ReadScan(4096);
        Assert.Equal(5, scan.Count);
        Assert.Equal(260, scan[0].Split(',').Length);
        Assert.StartsWith("1000,2000,", scan[0]);
        Assert.Equal("5,8", scan[1]);
        Assert.Equal("3650", scan[2]);
        Assert.Equal("97", scan[3]);
        Assert.Equal(string.Empty, scan[4]);
        // Starting sampling must have sent the MODE command to the link.
        Assert.Contains("MODE,EcgMode\n", this.connection.Sent);
        this.drataDor.Close();
        Assert.True(this.connection.IsClosed);
    }

    [Fact]
    public void SmallMaxBytesGetsOnlyWholeSamples()
    {
        this.Sample(Ecg(3), 0);

        // "1000,2000" is 9 characters and would need a tenth byte for the terminating zero, so the
        // first scan holds only 1000 and the next scan begins at 2000.
        Assert.Equal(new[] { "1000", string.Empty }, this.ReadScan(9));
        Assert.Equal(new[] { "2000", string.Empty }, this.ReadScan(9));
        this.drataDor.Close();
    }

    [Fact]
    public void LostLinkStopsSamplingAndFails()
    {
        this.Sample(Ecg(1), 0);
        this.connection.Close();

        // After the link's Read starts returning -1, the DrataDor has up to 5 s to report the
        // failure.
        Assert.True(SpinWait.SpinUntil(() => this.drataDor.IsFailed(), 5000));
        Assert.False(this.drataDor.IsConnected());
        Assert.Equal("Lost connection to SEM device.", this.drataDor.GetLastError());
    }

    [Fact]
    public void BatteryIsKnownOnlyAfterASummary()
    {
        int percent = 0;
        // With no SUM line taken in yet, the battery is unknown and the call returns false.
        Assert.False(this.drataDor.GetBatteryPercentage(&percent));
        this.Sample("SUM,0,36.5,,,,,,,77\n");
        Assert.True(this.drataDor.GetBatteryPercentage(&percent));
        Assert.Equal(77, percent);
        this.drataDor.Close();
    }

    [Fact]
    public void OnlyAChannelsOwnIntervalIsAccepted()
    {
        double interval = 0;
        Assert.True(DrataDor.GetSamplingInterval(15, &interval));
        Assert.Equal(13333.333333333334, interval);
        // Channel 2 accepts 39062.5 but refuses 3906.25; channel 16 has no interval, so the lookup
        // fails.
        Assert.True(this.drataDor.SetChannelSamplingInterval(2, 39062.5));
        Assert.False(this.drataDor.SetChannelSamplingInterval(2, 3906.25));
        Assert.False(DrataDor.GetSamplingInterval(16, &interval));
    }
}
