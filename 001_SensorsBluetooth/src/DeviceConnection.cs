namespace Sensors.Bluetooth
{
    using System;
    using System.Threading;
    using SemParserLibrary;

    /// <summary>
    /// One sensor link relayed by a dongle: the manager puts each frame's payload in, the decoder
    /// reads it out, and what the decoder sends goes back framed on the link.
    /// </summary>
    internal sealed class DeviceConnection : ISemConnection
    {
        private readonly BluetoothConnectionManager manager;
        private readonly CyclicBuffer received = new CyclicBuffer(65536U);
        private readonly object sync = new object();
        private volatile bool closed;

        public event EventHandler ConnectionClosed;

        public DeviceConnection(BluetoothConnectionManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Takes the payload of one frame on this link; a payload that finds the buffer full is
        /// dropped rather than holding up the dongle's other links.
        /// </summary>
        public void mBluetoothAtDataDone(byte[] data, int offset, int count)
        {
            try
            {
                this.received.WaitWrite(data, offset, (uint)count, 0);
            }
            catch (ArgumentException)
            {
            }
            lock (this.sync)
            {
                Monitor.PulseAll(this.sync);
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (this.sync)
            {
                if (this.received.BytesAvailable == 0 && !this.closed)
                {
                    Monitor.Wait(this.sync, 100);
                }
            }
            int read = this.received.Read(buffer, offset, (uint)count);
            return read == 0 && this.closed ? -1 : read;
        }

        public bool Send(string text)
        {
            return this.manager.SendToConnection(text, this);
        }

        public void Close()
        {
            lock (this.sync)
            {
                if (this.closed)
                {
                    return;
                }
                this.closed = true;
                Monitor.PulseAll(this.sync);
            }
            EventHandler handler = this.ConnectionClosed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
