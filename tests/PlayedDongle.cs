using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lanratia.DongleExtension;
using SemParserLibrary;
using Sensors.Bluetooth;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test's side of a dongle: a loopback listener named in SIUSBXP_DEVICES that reads and
/// writes the dongle's frames.
/// </summary>
internal sealed class PlayedDongle : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly List<byte> received = new List<byte>();
    private Socket peer;
    private LanratiaDongleManager manager;

    /// <summary>The last sensor link the manager handed on; LinkAdded is set then.</summary>
    public ISemConnection Link;
    public readonly ManualResetEventSlim LinkAdded = new ManualResetEventSlim();

    public PlayedDongle()
    {
        // UsbSerialPort posts its events to the creating thread's context and never completes that
        // operation, which xunit's test context would wait for: the thread pool serves them instead.
        System.Threading.SynchronizationContext.SetSynchronizationContext(null);
        this.listener.Start();
        Environment.SetEnvironmentVariable("SIUSBXP_DEVICES", this.Name);
    }

    public string Name
    {
        get { return "127.0.0.1:" + ((IPEndPoint)this.listener.LocalEndpoint).Port; }
    }

    public Socket Peer
    {
        get
        {
            if (this.peer == null)
            {
                this.peer = this.listener.AcceptSocket();
                this.peer.ReceiveTimeout = 10000;
            }
            return this.peer;
        }
    }

    /// <summary>Starts a manager on this dongle, which the dongle disposes.</summary>
    public LanratiaDongleManager StartManager(params LanratiaBluetoothSensorInfo[] sensors)
    {
        this.manager = new LanratiaDongleManager(sensors);
        this.manager.AddDeviceAddedHandler(delegate(ISemConnection link)
        {
            this.Link = link;
            this.LinkAdded.Set();
        });
        this.manager.Start();
        return this.manager;
    }

    /// <summary>Starts a manager and answers its handshake up to the last setup command.</summary>
    public LanratiaDongleManager StartConnected(params LanratiaBluetoothSensorInfo[] sensors)
    {
        this.StartManager(sensors);
        this.Expect(255, "<Data request>");
        this.Send(255, "OK:,CONNECTED");
        for (int i = 1; i <= 4; i++)
        {
            this.Expect(255, "<Setup command " + i + ">");
        }
        return this.manager;
    }

    /// <summary>Reads the link until it has the length asked for, closes, or 5 s pass.</summary>
    public static string ReadText(ISemConnection link, int length)
    {
        StringBuilder text = new StringBuilder();
        byte[] chunk = new byte[256];
        int deadline = Environment.TickCount + 5000;
        while (text.Length < length && Environment.TickCount < deadline)
        {
            int read = link.Read(chunk, 0, chunk.Length);
            if (read < 0)
            {
                break;
            }
            text.Append(Encoding.ASCII.GetString(chunk, 0, read));
        }
        return text.ToString();
    }

    public void Send(byte id, string text)
    {
        this.Peer.Send(DongleStandIn.Frame(id, text));
    }

    /// <summary>Reads frames until one on the id starts with the text; returns that frame's text.</summary>
    public string Expect(byte id, string prefix)
    {
        while (true)
        {
            int start = this.received.IndexOf(191);
            if (start >= 0 && this.received.Count >= start + 4)
            {
                int length = (this.received[start + 2] << 8) + this.received[start + 3];
                if (this.received.Count >= start + length + 5)
                {
                    byte frameId = this.received[start + 1];
                    string text = Encoding.ASCII.GetString(this.received.GetRange(start + 4, length).ToArray());
                    this.received.RemoveRange(0, start + length + 5);
                    if (frameId == id && text.StartsWith(prefix))
                    {
                        return text;
                    }
                    continue;
                }
            }
            byte[] chunk = new byte[4096];
            int read = this.Peer.Receive(chunk);
            if (read == 0)
            {
                throw new InvalidOperationException("The port closed before " + prefix + " came.");
            }
            this.received.AddRange(new ArraySegment<byte>(chunk, 0, read));
        }
    }

    public void Dispose()
    {
        if (this.manager != null)
        {
            this.manager.Dispose();
        }
        if (this.peer != null)
        {
            this.peer.Close();
        }
        this.listener.Stop();
    }
}
