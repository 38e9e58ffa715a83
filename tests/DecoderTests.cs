/*
 * Uses fed lines and a recorded file to check two decoder wrappers: an unidentified connection
 * reports a sensor only after an ID line and hands its connection on unclosed, but closes it if
 * disposed first; the file decoder yields lead one samples.
 */
using System.IO;
using System.Threading;
using Xunit;

public class DecoderTests
{
    [Fact]
    public void UnidentifiedConnectionWaitsForTheSensorIdAndHandsOnTheOpenConnection()
    {
        FedConnection connection = new FedConnection();
        using (UnidentifiedConnection unidentified = new UnidentifiedConnection(connection))
        {
            connection.Feed("ECG,0,1,2\n");
            Thread.Sleep(300);
            Assert.Null(unidentified.sensor_id_event);

            connection.Feed("ID,SEM-1\n");
            Assert.True(SpinWait.SpinUntil(() => unidentified.sensor_id_event != null, 5000));
            Assert.Equal("SEM-1", unidentified.sensor_id_event.SensorId);
            Assert.Same(connection, unidentified.consume());
        }
        Assert.False(connection.IsClosed);
    }

    [Fact]
    public void UnidentifiedConnectionDisposedBeforeConsumeClosesTheConnection()
    {
        FedConnection connection = new FedConnection();
        new UnidentifiedConnection(connection).Dispose();
        Assert.True(connection.IsClosed);
    }

    [Fact]
    public void SemFileDecoderGivesTheLeadOneSamplesInOrderAndSkipsAMalformedLine()
    {
        string path = Path.GetTempFileName();
        // The expected 10, 12, 14 come from the first lead of each pair: 10 and 12 from the first
        // ECG line, 14 from the last. "ECG,x" fails on its time, "ECG,0,1,2,3" has an odd field
        // count and ACC is not ECG, so those three add nothing.
        File.WriteAllText(path, "ID,S\nECG,0,10,11,12,13\nECG,x,1,2\nECG,0,1,2,3\nACC,0,1,2,3\nECG,8,14,15\n");
        using (SEMFileDecoder decoder = new SEMFileDecoder(path))
        {
            decoder.StartSEMStream();
            Assert.Equal(new double[] { 10, 12, 14 }, decoder.GetSEMData());
            decoder.CloseSEMStream();
        }
        File.Delete(path);
    }
}
