/*
 * Implements ISemConnection for tests. Feed queues text as ASCII bytes, and Read hands them out. A
 * Read waits up to 50 ms for data, returns 0 if none came, and returns -1 only once the link is
 * closed and the queue is empty. Send only records the texts it is given. Close marks the link
 * closed and wakes any waiting Read. The queue's lock guards both the bytes and the closed flag.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using SemParserLibrary;

/// <summary>
/// A sensor link that the test feeds with lines of the stand-in sensor format; it records what is
/// sent to the sensor.
/// </summary>
internal sealed class FedConnection : ISemConnection
{
    private readonly Queue<byte> pending = new Queue<byte>();
    public readonly List<string> Sent = new List<string>();
    public bool IsClosed;

    public void Feed(string text)
    {
        lock (this.pending)
        {
            foreach (byte b in Encoding.ASCII.GetBytes(text))
            {
                this.pending.Enqueue(b);
            }
            Monitor.PulseAll(this.pending);
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        lock (this.pending)
        {
            if (this.pending.Count == 0 && !this.IsClosed)
            {
                // Waits only once, so a caller polling an empty open link gets 0 every 50 ms or
                // so.
                Monitor.Wait(this.pending, 50);
            }
            if (this.pending.Count == 0)
            {
                // Bytes fed before Close are still handed out; -1 comes only after they are gone.
                return this.IsClosed ? -1 : 0;
            }
            int read = 0;
            while (read < count && this.pending.Count > 0)
            {
                buffer[offset + read++] = this.pending.Dequeue();
            }
            return read;
        }
    }

    public bool Send(string text)
    {
        // Sends lock the list itself, apart from the read queue, so recording never waits on a
        // Read.
        lock (this.Sent)
        {
            this.Sent.Add(text);
        }
        return true;
    }

    public void Close()
    {
        lock (this.pending)
        {
            this.IsClosed = true;
            // Wakes a Read that is waiting so it sees the closed link at once, not after its 50
            // ms.
            Monitor.PulseAll(this.pending);
        }
    }
}
