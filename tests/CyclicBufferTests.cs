/*
 * Checks that an 8-byte ring keeps byte order across a wrap and refuses a write larger than its
 * free room.
 */
using System;
using Sensors.Bluetooth;
using Xunit;

public class CyclicBufferTests
{
    [Fact]
    public void WrapsInOrderReadsWhatIsThereAndRefusesAWriteWithNoRoom()
    {
        CyclicBuffer buffer = new CyclicBuffer(8U);
        byte[] output = new byte[8];
        buffer.WaitWrite(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 6U, 0);
        Assert.Equal(4, buffer.Read(output, 0, 4U));
        // Bytes 5 and 6 are still held at the fifth and sixth places, so these five bytes, 7 to 11
        // from offset 1, run past the end and wrap to the front.
        buffer.WaitWrite(new byte[] { 0, 7, 8, 9, 10, 11 }, 1, 5U, 0);

        Assert.Equal(7, buffer.Read(output, 0, 8U));
        Assert.Equal(new byte[] { 5, 6, 7, 8, 9, 10, 11 }, new ArraySegment<byte>(output, 0, 7));
        Assert.Equal(0, buffer.BytesAvailable);

        buffer.WaitWrite(new byte[6], 0, 6U, 0);
        Assert.Throws<ArgumentException>(() => buffer.WaitWrite(new byte[3], 0, 3U, 50));
    }
}
