// Stand-in for the USB Bluetooth dongle and its sensors (a device: not rebuilt), see the README. It
// listens on a loopback port for the SiUSBXp stand-in, answers the dongle protocol that
// BluetoothConnectionManager speaks, and streams the README's stand-in sensor format with generated
// values on each open link.
// Usage: DongleStandIn <port> <address>[:<pin>] ...
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class DongleStandIn : IDisposable
{
    private readonly TcpListener listener;
    private readonly List<string> addresses = new List<string>();
    private readonly Dictionary<string, string> pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each sensor is an address, with a PIN after a sixth colon; none means any PIN.</summary>
    public DongleStandIn(int port, IEnumerable<string> sensors)
    {
        foreach (string sensor in sensors)
        {
            string[] parts = sensor.Split(':');
            string address = parts.Length == 7 ? sensor.Substring(0, sensor.LastIndexOf(':')) : sensor;
            this.addresses.Add(address);
            this.pins[address] = parts.Length == 7 ? parts[6] : null;
        }
        this.listener = new TcpListener(IPAddress.Loopback, port);
        this.listener.Start();
        new Thread(this.AcceptLoop) { IsBackground = true }.Start();
    }

    public int Port
    {
        get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
    }

    public static int Main(string[] args)
    {
        int port;
        if (args.Length < 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: DongleStandIn <port> <address>[:<pin>] ...");
            return 2;
        }
        using (DongleStandIn standIn = new DongleStandIn(port, new ArraySegment<string>(args, 1, args.Length - 1)))
        {
            Console.WriteLine("Dongle stand-in on 127.0.0.1:" + standIn.Port + " with " + standIn.addresses.Count + " sensor(s)");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    }

    public void Dispose()
    {
        this.listener.Stop();
    }

    /// <summary>A frame of the dongle protocol: 191, id, 2 length bytes, payload, id with every bit flipped.</summary>
    public static byte[] Frame(byte id, string text)
    {
        byte[] payload = Encoding.ASCII.GetBytes(text);
        byte[] frame = new byte[payload.Length + 5];
        frame[0] = 191;
        frame[1] = id;
        frame[2] = (byte)(payload.Length >> 8);
        frame[3] = (byte)payload.Length;
        payload.CopyTo(frame, 4);
        frame[frame.Length - 1] = (byte)(id ^ 255);
        return frame;
    }

    private void AcceptLoop()
    {
        try
        {
            while (true)
            {
                Session session = new Session(this, this.listener.AcceptSocket());
                new Thread(session.Serve) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>One host connection: its command channel and its open sensor links.</summary>
    private sealed class Session
    {
        private readonly DongleStandIn dongle;
        private readonly Socket socket;
        private readonly Dictionary<byte, SensorLink> links = new Dictionary<byte, SensorLink>();
        private byte nextId = 1;

        public Session(DongleStandIn dongle, Socket socket)
        {
            this.dongle = dongle;
            this.socket = socket;
        }

        public void Serve()
        {
            Timer streamer = new Timer(this.Stream, null, 100, 100);
            List<byte> received = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                int read;
                while ((read = this.socket.Receive(chunk)) > 0)
                {
                    received.AddRange(new ArraySegment<byte>(chunk, 0, read));
                    this.TakeFrames(received);
                }
            }
            catch (SocketException)
            {
            }
            finally
            {
                streamer.Dispose();
                this.socket.Close();
            }
        }

        /// <summary>Handles every whole frame at the front; bytes outside frames are passed over.</summary>
        private void TakeFrames(List<byte> received)
        {
            while (true)
            {
                int start = received.IndexOf(191);
                if (start < 0)
                {
                    received.Clear();
                    return;
                }
                received.RemoveRange(0, start);
                if (received.Count < 4)
                {
                    return;
                }
                int length = ((received[2] & 3) << 8) + received[3];
                if (received.Count < length + 5)
                {
                    return;
                }
                if (received[length + 4] != (byte)(received[1] ^ 255))
                {
                    received.RemoveAt(0);
                    continue;
                }
                string text = Encoding.ASCII.GetString(received.GetRange(4, length).ToArray());
                bool command = received[1] == 255;
                received.RemoveRange(0, length + 5);
                if (command)
                {
                    foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        this.Command(line);
                    }
                }
            }
        }

        private void Command(string line)
        {
            if (line == "<Data request>")
            {
                this.Send(255, "OK:,CONNECTED");
            }
            else if (line.StartsWith("SS,"))
            {
                this.Send(255, "READY:, " + this.dongle.addresses.Count);
                foreach (string address in this.dongle.addresses)
                {
                    this.Send(255, "READY:, " + address + " 0");
                }
            }
            else if (line.StartsWith("RD,"))
            {
                string address = line.Substring(3);
                this.Send(255, "RD:,DONE " + address + " LANRATIA-" + (this.dongle.addresses.IndexOf(address) + 1));
            }
            else if (line.StartsWith("AT+BTCONNECT="))
            {
                string address = line.Substring(13).Split(',')[0];
                this.Send(255, this.dongle.pins.ContainsKey(address) ? "OK:,TO:," + address + "?" : "EV:,BTCLOSED, 0 0 0 ERROR_CANT_CONNECT");
            }
            else if (line.StartsWith("OK:,TO:,"))
            {
                string reply = line.Substring(8);
                string address = reply.Substring(0, Math.Max(reply.LastIndexOf(':'), 0));
                string pin;
                if (this.dongle.pins.TryGetValue(address, out pin) && (pin == null || pin == reply.Substring(address.Length + 1)))
                {
                    lock (this.links)
                    {
                        byte id = this.nextId++;
                        this.Send(255, "OK:,AT+BTCONNECT= " + id + " 0 0 " + address);
                        this.links[id] = new SensorLink(address.Replace(":", string.Empty));
                    }
                }
                else
                {
                    this.Send(255, "EV:,BTCLOSED, 0 0 0 ERROR_PIN_MISSING_OR_INVALID");
                }
            }
            else if (line.StartsWith("RE,"))
            {
                byte id;
                if (byte.TryParse(line.Substring(3), out id))
                {
                    lock (this.links)
                    {
                        this.links.Remove(id);
                    }
                }
            }
        }

        private void Stream(object state)
        {
            try
            {
                lock (this.links)
                {
                    foreach (KeyValuePair<byte, SensorLink> link in this.links)
                    {
                        string text = link.Value.TakeLines();
                        for (int start = 0; start < text.Length; start += 1000)
                        {
                            this.Send(link.Key, text.Substring(start, Math.Min(1000, text.Length - start)));
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Send(byte id, string text)
        {
            lock (this.socket)
            {
                this.socket.Send(Frame(id, text));
            }
        }
    }

    /// <summary>One sensor's generated stream: every message that fell due since the last call.</summary>
    private sealed class SensorLink
    {
        private readonly string serial;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly long[] sent = new long[8];

        public SensorLink(string serial)
        {
            this.serial = serial;
        }

        public string TakeLines()
        {
            long ms = this.clock.ElapsedMilliseconds;
            StringBuilder lines = new StringBuilder();
            this.Due(lines, 0, 1, ms, (n, t) => "ID," + this.serial);
            long firstEcg = this.sent[1];
            StringBuilder pairs = new StringBuilder();
            this.Due(pairs, 1, 256, ms, (n, t) => null);
            for (long n = firstEcg; n < this.sent[1]; n++)
            {
                pairs.Append(',').Append((int)(1000 * Math.Sin(n * Math.PI / 128))).Append(',').Append(n % 200 - 100);
            }
            if (pairs.Length > 0)
            {
                lines.Append("ECG,").Append(Time(firstEcg, 256)).Append(pairs).Append('\n');
            }
            this.Due(lines, 2, 25.6, ms, (n, t) => "ACC," + t + "," + (n % 100) + "," + (-n % 100) + ",1000");
            this.Due(lines, 3, 25.6, ms, (n, t) => "BELT," + t + "," + (n % 50));
            this.Due(lines, 4, 16, ms, (n, t) => "GSR," + t + "," + (100 + n % 10));
            this.Due(lines, 5, 1, ms, (n, t) => "SPO2," + t + ",97");
            this.Due(lines, 6, 75, ms, (n, t) => "PLETH," + t + "," + (n % 75));
            this.Due(lines, 7, 1, ms, (n, t) => "SUM," + t + ",36.5,37.1,,80,120,93,98," + (90 - n % 10));
            return lines.ToString();
        }

        private static string Time(long n, double rate)
        {
            return ((long)(n * 1000 / rate)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Adds the line of each sample of the stream whose time has come (null: no line).</summary>
        private void Due(StringBuilder lines, int stream, double rate, long ms, Func<long, string, string> line)
        {
            for (; this.sent[stream] * 1000 / rate <= ms; this.sent[stream]++)
            {
                string text = line(this.sent[stream], Time(this.sent[stream], rate));
                if (text != null)
                {
                    lines.Append(text).Append('\n');
                }
            }
        }
    }
}
