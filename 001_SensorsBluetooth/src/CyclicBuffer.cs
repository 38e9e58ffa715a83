namespace Sensors.Bluetooth
{
    using System;
    using System.Threading;

    /// <summary>
    /// Thread-safe ring buffer of bytes: one thread writes with WaitWrite while another reads.
    /// </summary>
    internal sealed class CyclicBuffer
    {
        private readonly byte[] buffer;
        private readonly object sync = new object();
        private int readIndex;
        private int count;

        public CyclicBuffer(uint size)
        {
            this.buffer = new byte[size];
        }

        public int BytesAvailable
        {
            get
            {
                lock (this.sync)
                {
                    return this.count;
                }
            }
        }

        /// <summary>
        /// Waits up to ms milliseconds for room for all count bytes, then copies them in; throws
        /// ArgumentException when the room does not come in time.
        /// </summary>
        public void WaitWrite(byte[] data, int offset, uint count, int ms)
        {
            int deadline = Environment.TickCount + ms;
            lock (this.sync)
            {
                while (this.buffer.Length - this.count < count)
                {
                    int left = deadline - Environment.TickCount;
                    if (left <= 0 || count > this.buffer.Length)
                    {
                        throw new ArgumentException("No room for " + count + " bytes in the buffer.", "count");
                    }
                    Monitor.Wait(this.sync, left);
                }
                int writeIndex = (this.readIndex + this.count) % this.buffer.Length;
                int first = Math.Min((int)count, this.buffer.Length - writeIndex);
                Buffer.BlockCopy(data, offset, this.buffer, writeIndex, first);
                Buffer.BlockCopy(data, offset + first, this.buffer, 0, (int)count - first);
                this.count += (int)count;
            }
        }

        /// <summary>
        /// Copies out up to count bytes, as many as there are, without waiting.
        /// </summary>
        public int Read(byte[] target, int offset, uint count)
        {
            lock (this.sync)
            {
                int read = Math.Min((int)count, this.count);
                int first = Math.Min(read, this.buffer.Length - this.readIndex);
                Buffer.BlockCopy(this.buffer, this.readIndex, target, offset, first);
                Buffer.BlockCopy(this.buffer, 0, target, offset + first, read - first);
                this.readIndex = (this.readIndex + read) % this.buffer.Length;
                this.count -= read;
                Monitor.PulseAll(this.sync);
                return read;
            }
        }
    }
}
