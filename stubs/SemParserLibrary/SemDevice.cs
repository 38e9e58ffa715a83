// Stand-in for the sensor maker's decoder SDK (SemParserLibrary), see the README: decodes the
// stand-in sensor format of the README (one ASCII line per message) from an ISemConnection
// and raises an event per message; each setting call sends one text line to the sensor.
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace SemParserLibrary
{
    public sealed class SemDevice
    {
        public enum DisclosureMode
        {
            Full
        }

        public event EventHandler<ECGSemMessageEventArgs> ECGDataReceived;
        public event EventHandler<AccelerometerSemMessageEventArgs> AccelerometerDataReceived;
        public event EventHandler<BeltSensorEventArgs> BeltSensorDataReceived;
        public event EventHandler<GalvanicSkinResistanceEventArgs> GalvanicSkinResistanceDataReceived;
        public event EventHandler<SemSummaryDataEventArgs> SummaryDataUpdated;
        public event EventHandler<SemDeviceConnectionStateChangedEventArgs> ConnectionStateChanged;
        public event EventHandler<SemIdleConnectionEventArgs> ConnectionIdle;
        public event EventHandler<SpO2EventArgs> SpO2DataReceived;
        public event EventHandler<SemPlethEventArgs> PlethDataReceived;
        public event EventHandler<SensorIdEventArgs> SensorIdDataReceived;

        private ISemConnection connection;
        private Thread reader;
        private volatile bool stopping;
        private SemDeviceConnectionState state = SemDeviceConnectionState.Disconnected;
        private DateTime sessionStart;
        private double sessionMilliseconds;

        public SemSessionInformation SessionInformation
        {
            get { return new SemSessionInformation { CurrentTime = this.sessionStart.AddMilliseconds(this.sessionMilliseconds), SessionMilliseconds = this.sessionMilliseconds }; }
        }

        public bool EnableDataSubscription { set { this.SendSetting("SUBSCRIBE", value); } }

        public bool EnableSummaryData { set { this.SendSetting("SUMMARY", value); } }

        public SemSummaryReportingMode SummaryReportingMode { set { this.SendSetting("SUMMARYMODE", value); } }

        public void SetDisclosureMode(DisclosureMode mode)
        {
            this.SendSetting("DISCLOSURE", mode);
        }

        public void SetOperatingMode(SemOperatingModeType mode)
        {
            this.SendSetting("MODE", mode);
        }

        public void EnableBeltRespiration(bool enable)
        {
            this.SendSetting("BELT", enable);
        }

        /// <summary>Decodes on a reader thread of its own.</summary>
        public void Start(ISemConnection connection)
        {
            this.Begin(connection);
            this.reader = new Thread(() => this.Run(connection)) { IsBackground = true };
            this.reader.Start();
        }

        /// <summary>Decodes on the calling thread until the connection ends or Stop is called.</summary>
        public void StartAndWait(ISemConnection connection)
        {
            this.Begin(connection);
            this.Run(connection);
        }

        /// <summary>Stops decoding and leaves the connection open.</summary>
        public void Stop()
        {
            this.Stop(false);
        }

        public void Stop(bool closeConnection)
        {
            this.stopping = true;
            Thread thread = this.reader;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
            this.reader = null;
            this.state = SemDeviceConnectionState.Disconnected;
            ISemConnection stopped = this.connection;
            this.connection = null;
            if (closeConnection && stopped != null)
            {
                stopped.Close();
            }
        }

        private void Begin(ISemConnection connection)
        {
            this.Stop(false);
            this.stopping = false;
            this.connection = connection;
            this.sessionStart = DateTime.Now;
            this.sessionMilliseconds = 0;
            this.SetState(SemDeviceConnectionState.Connecting);
        }

        private void Run(ISemConnection connection)
        {
            byte[] buffer = new byte[4096];
            StringBuilder line = new StringBuilder();
            while (!this.stopping)
            {
                int read = connection.Read(buffer, 0, buffer.Length);
                if (read < 0)
                {
                    if (!this.stopping)
                    {
                        this.SetState(SemDeviceConnectionState.Disconnected);
                    }
                    return;
                }
                if (read > 0 && this.state == SemDeviceConnectionState.Connecting)
                {
                    this.SetState(SemDeviceConnectionState.Connected);
                }
                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] == '\n')
                    {
                        this.Decode(line.ToString().TrimEnd('\r').Split(','));
                        line.Clear();
                    }
                    else
                    {
                        line.Append((char)buffer[i]);
                    }
                }
            }
        }

        private void SetState(SemDeviceConnectionState value)
        {
            SemDeviceConnectionState previous = this.state;
            this.state = value;
            this.Raise(this.ConnectionStateChanged, new SemDeviceConnectionStateChangedEventArgs { PreviousState = previous, State = value });
        }

        private void SendSetting(string name, object value)
        {
            ISemConnection current = this.connection;
            if (current != null)
            {
                current.Send(name + "," + value + "\n");
            }
        }

        /// <summary>A line with an unknown tag, a wrong field count or a bad number is skipped.</summary>
        private void Decode(string[] fields)
        {
            try
            {
                switch (fields[0])
                {
                    case "ID":
                        Expect(fields, 2);
                        this.Raise(this.SensorIdDataReceived, new SensorIdEventArgs { SensorId = fields[1] });
                        break;
                    case "ECG":
                        int pairs = (fields.Length - 2) / 2;
                        if (pairs == 0 || fields.Length % 2 != 0)
                        {
                            throw new FormatException();
                        }
                        ECGSemMessageEventArgs ecg = new ECGSemMessageEventArgs { Lead1 = new int[pairs], Lead2 = new int[pairs], SessionTime = this.Time(fields[1]) };
                        for (int i = 0; i < pairs; i++)
                        {
                            ecg.Lead1[i] = Int(fields[2 + 2 * i]);
                            ecg.Lead2[i] = Int(fields[3 + 2 * i]);
                        }
                        this.Raise(this.ECGDataReceived, ecg);
                        break;
                    case "ACC":
                        Expect(fields, 5);
                        this.Raise(this.AccelerometerDataReceived, new AccelerometerSemMessageEventArgs { SessionTime = this.Time(fields[1]), Lateral_mG = Double(fields[2]), Longitudinal_mG = Double(fields[3]), Vertical_mG = Double(fields[4]) });
                        break;
                    case "BELT":
                        Expect(fields, 3);
                        this.Raise(this.BeltSensorDataReceived, new BeltSensorEventArgs { SessionTime = this.Time(fields[1]), BeltSensor = Int(fields[2]) });
                        break;
                    case "GSR":
                        Expect(fields, 3);
                        this.Raise(this.GalvanicSkinResistanceDataReceived, new GalvanicSkinResistanceEventArgs { SessionTime = this.Time(fields[1]), Reading100MicroSiemens = Double(fields[2]) });
                        break;
                    case "SPO2":
                        Expect(fields, 3);
                        this.Raise(this.SpO2DataReceived, new SpO2EventArgs { SessionTime = this.Time(fields[1]), SpO2 = Int(fields[2]) });
                        break;
                    case "PLETH":
                        Expect(fields, 3);
                        this.Raise(this.PlethDataReceived, new SemPlethEventArgs { SessionTime = this.Time(fields[1]), PPG = Int(fields[2]) });
                        break;
                    case "SUM":
                        Expect(fields, 10);
                        this.DecodeSummary(fields);
                        break;
                }
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
        }

        private void DecodeSummary(string[] fields)
        {
            SemSummaryInfo summary = new SemSummaryInfo { SessionTime = this.Time(fields[1]), BatteryLevel = OptionalInt(fields[9]) };
            summary.Temperature = new SemTemperatureInfo { Skin = fields[2].Length == 0 ? 0 : Double(fields[2]), LatestCorePill = Temperature(fields[3]), LatestDermalPatch = Temperature(fields[4]) };
            SemBloodPressureReading pressure = new SemBloodPressureReading { Diastolic = OptionalInt(fields[5]), Systolic = OptionalInt(fields[6]), MAP = OptionalInt(fields[7]) };
            if (pressure.Diastolic.HasValue || pressure.Systolic.HasValue || pressure.MAP.HasValue)
            {
                summary.LatestAHDPBloodPressureReading = pressure;
            }
            int? saturation = OptionalInt(fields[8]);
            if (saturation.HasValue)
            {
                summary.LatestAHDPOxygenSaturationReading = new SemOxygenSaturationReading { Saturation = saturation };
            }
            this.Raise(this.SummaryDataUpdated, new SemSummaryDataEventArgs { Summary = summary });
        }

        private DateTime Time(string milliseconds)
        {
            this.sessionMilliseconds = Double(milliseconds);
            return this.sessionStart.AddMilliseconds(this.sessionMilliseconds);
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private static void Expect(string[] fields, int count)
        {
            if (fields.Length != count)
            {
                throw new FormatException();
            }
        }

        private static int Int(string text)
        {
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static int? OptionalInt(string text)
        {
            return text.Length == 0 ? (int?)null : Int(text);
        }

        private static double Double(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static SemTemperatureReading Temperature(string text)
        {
            return text.Length == 0 ? null : new SemTemperatureReading { Temperature = Double(text) };
        }
    }
}
