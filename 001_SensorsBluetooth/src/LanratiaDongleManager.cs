/*
 * Keeps the known sensors and one BluetoothConnectionManager per attached device name, and passes
 * the dongles' events on to this class's own handlers. Start builds the dongle list and starts a
 * two-second timer that asks each connected dongle to try a search. During that search, dongles
 * call back in through GetNextDeviceDescriptor, GetDescriptor, AddDevice and
 * CreateConnectionDiagnosticsEntry. The known-sensor list and the dongle list are shared by
 * caller, timer and dongle threads, so each is guarded by a lock on the list itself. The dongle
 * list is copied before any walk over it.
 */
namespace Lanratia.DongleExtension
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using SemParserLibrary;
    using Sensors.Bluetooth;

    /// <summary>
    /// Owns the attached dongles: opens one BluetoothConnectionManager per dongle, runs their
    /// scans, pairs the known sensors from a periodic search and hands each new sensor link on.
    /// </summary>
    public sealed class LanratiaDongleManager : IDisposable
    {
        /// <summary>
        /// First delay and period, in milliseconds, of the search timer.
        /// </summary>
        private const int SearchIntervalMs = 2000;

        private readonly List<LanratiaBluetoothSensorInfo> knownSensors;
        private readonly List<BluetoothConnectionManager> dongles = new List<BluetoothConnectionManager>();
        private Timer searchTimer;
        /// <summary>
        /// Where the next round-robin pick in GetNextDeviceDescriptor starts; kept below the
        /// known-sensor count.
        /// </summary>
        private int nextSensor;
        /// <summary>
        /// Zero means a dongle that reaches Connected gets no scan scheduled.
        /// </summary>
        private byte scanCount;
        private Action<ISemConnection> deviceAdded;
        private EventHandler scanCompleted;

        public LanratiaDongleManager(IEnumerable<LanratiaBluetoothSensorInfo> knownSensors)
        {
            // A copy, so later changes to the caller's sequence have no effect here; the list also
            // serves as the lock for sensor lookups.
            this.knownSensors = new List<LanratiaBluetoothSensorInfo>(knownSensors);
        }

        /// <summary>
        /// While null, diagnostics entries are dropped.
        /// </summary>
        public ISemCoreDecoderOutputLogging LogHandler { get; set; }

        /// <summary>
        /// The handler gets each new sensor link, on the thread that read the link's first frame.
        /// </summary>
        public void AddDeviceAddedHandler(Action<ISemConnection> value)
        {
            Action<ISemConnection> handler = this.deviceAdded;
            Action<ISemConnection> oldHandler;
            do
            {
                oldHandler = handler;
                Action<ISemConnection> newHandler = (Action<ISemConnection>)Delegate.Combine(oldHandler, value);
                // Compare-and-swap retry: if another thread replaced the delegate since it was
                // read, the combine is redone on the new value, so concurrent adds are not lost.
                handler = Interlocked.CompareExchange<Action<ISemConnection>>(ref this.deviceAdded, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        public void AddScanCompletedHandler(EventHandler value)
        {
            EventHandler handler = this.scanCompleted;
            EventHandler oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler newHandler = (EventHandler)Delegate.Combine(oldHandler, value);
                // Same lock-free add as for the device-added handler.
                handler = Interlocked.CompareExchange<EventHandler>(ref this.scanCompleted, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        /// <summary>Opens every attached dongle and starts the periodic search for known sensors.</summary>
        public void Start()
        {
            // A null list gives no dongles. A null entry is skipped but still uses up its index,
            // so dongle numbers can have gaps.
            List<string> names = UsbSerialPort.GetDeviceNames();
            for (int i = 0; names != null && i < names.Count; i++)
            {
                if (names[i] != null)
                {
                    BluetoothConnectionManager dongle = new BluetoothConnectionManager((uint)i, names[i], this);
                    // Handlers are attached before the dongle starts, so events raised from its
                    // start reach this manager.
                    dongle.AddSensorInfoHandler(this.OnSensorInfo);
                    dongle.AddScanCompletedHandler(this.OnScanCompleted);
                    dongle.AddStateChangedHandler(this.OnDongleStateChanged);
                    // Locked because the timer and the callbacks read the list through GetDongles.
                    lock (this.dongles)
                    {
                        this.dongles.Add(dongle);
                    }
                    dongle.Start();
                }
            }
            // Created after every dongle has started; the callback runs on thread-pool threads.
            this.searchTimer = new Timer(this.OnSearchTimer, null, SearchIntervalMs, SearchIntervalMs);
        }

        /// <summary>Scans on every dongle, now or as soon as its handshake is done.</summary>
        public void Scan(byte count)
        {
            // Stored so that a dongle connecting later still scans, through OnDongleStateChanged.
            this.scanCount = count;
            foreach (BluetoothConnectionManager dongle in this.GetDongles())
            {
                if (dongle.GetState() == SemDeviceConnectionState.Connected)
                {
                    dongle.ScheduleScan(count);
                }
            }
        }

        /// <summary>Forgets a known sensor and releases its link on every dongle.</summary>
        public void RemoveSensor(LanratiaBluetoothSensorInfo sensor)
        {
            lock (this.knownSensors)
            {
                // LanratiaBluetoothSensorInfo does not override Equals, so only this very object
                // is removed, not another one with the same address.
                this.knownSensors.Remove(sensor);
            }
            foreach (BluetoothConnectionManager dongle in this.GetDongles())
            {
                // Every dongle is asked, whether or not it holds a link to this sensor.
                dongle.RemoveConnection(sensor);
            }
        }

        /// <summary>Stops the search and disconnects every dongle.</summary>
        public void Dispose()
        {
            // Null when Start never ran.
            if (this.searchTimer != null)
            {
                this.searchTimer.Dispose();
            }
            foreach (BluetoothConnectionManager dongle in this.GetDongles())
            {
                dongle.Disconnect(true);
            }
        }

        internal void AddDevice(DeviceConnection connection)
        {
            // Read once into a local, so a concurrent add cannot change the delegate between the
            // null check and the call.
            Action<ISemConnection> handler = this.deviceAdded;
            if (handler != null)
            {
                handler(connection);
            }
        }

        internal void CreateConnectionDiagnosticsEntry(string name, SemConnectionDiagnosticsStatus status, string message, string dongle = null)
        {
            ISemCoreDecoderOutputLogging log = this.LogHandler;
            if (log != null)
            {
                // With name "S1", message "link lost" and dongle "2", the log line is "<status>:
                // S1: link lost (2)"; without a dongle, the bracketed part is left off.
                log.Log(status + ": " + name + ": " + message + (dongle == null ? string.Empty : " (" + dongle + ")"));
            }
        }

        internal string GetDeviceName(string address)
        {
            LanratiaBluetoothSensorInfo descriptor = this.GetDescriptor(address);
            // An address no known sensor has is returned as its own name.
            return descriptor == null ? address : descriptor.Name;
        }

        internal LanratiaBluetoothSensorInfo GetDescriptor(string address)
        {
            lock (this.knownSensors)
            {
                // The stored address is compared without brackets and ignoring case; the argument
                // is used as given. OnSensorInfo calls this while already holding the same lock,
                // which is allowed because Monitor locks are reentrant.
                return this.knownSensors.Find(s => string.Equals(s.AddressNoBrackets, address, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The next known sensor, in turn, that no dongle has linked or is pairing; null when there
        /// is none.
        /// </summary>
        internal LanratiaBluetoothSensorInfo GetNextDeviceDescriptor()
        {
            // Uses the same case-insensitive comparison as GetDescriptor, over what each dongle
            // reports as linked plus its pending sensor's address.
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BluetoothConnectionManager dongle in this.GetDongles())
            {
                taken.UnionWith(dongle.GetSensorNames());
                if (dongle.GetPendingSensor() != null)
                {
                    taken.Add(dongle.GetPendingSensor().AddressNoBrackets);
                }
            }
            lock (this.knownSensors)
            {
                // Walks every known sensor once, starting at the cursor. For example, with 3
                // sensors, cursor 1, and index 1 taken but index 2 free, index 2 is returned and
                // the cursor becomes (1+1+1)%3 = 0. An empty list skips the loop, so there is no
                // modulo by zero.
                for (int i = 0; i < this.knownSensors.Count; i++)
                {
                    LanratiaBluetoothSensorInfo sensor = this.knownSensors[(this.nextSensor + i) % this.knownSensors.Count];
                    if (!taken.Contains(sensor.AddressNoBrackets))
                    {
                        this.nextSensor = (this.nextSensor + i + 1) % this.knownSensors.Count;
                        return sensor;
                    }
                }
            }
            return null;
        }

        private List<BluetoothConnectionManager> GetDongles()
        {
            lock (this.dongles)
            {
                // Callers walk this copy without holding the lock, so dongle callbacks made during
                // the walk cannot block on it.
                return new List<BluetoothConnectionManager>(this.dongles);
            }
        }

        private void OnSearchTimer(object state)
        {
            // Only dongles in the Connected state are asked to search.
            foreach (BluetoothConnectionManager dongle in this.GetDongles())
            {
                if (dongle.GetState() == SemDeviceConnectionState.Connected)
                {
                    dongle.TryStartSearch();
                }
            }
        }

        private void OnDongleStateChanged(object sender, WrapDeviceConnectionStateChangedEventArgs e)
        {
            // The sender is a dongle, because this handler is only attached in Start.
            if (e.State == SemDeviceConnectionState.Connected && this.scanCount > 0)
            {
                ((BluetoothConnectionManager)sender).ScheduleScan(this.scanCount);
            }
        }

        /// <summary>A sensor a scan named joins the known sensors, or names the known one.</summary>
        private void OnSensorInfo(object sender, LanratiaBluetoothInfoEventArgs e)
        {
            // A newly named sensor joins the list with whatever PinCode the scan's descriptor
            // carries.
            lock (this.knownSensors)
            {
                LanratiaBluetoothSensorInfo known = this.GetDescriptor(e.Descriptor.AddressNoBrackets);
                if (known == null)
                {
                    this.knownSensors.Add(e.Descriptor);
                }
                else
                {
                    // Only the name is taken from the scan; the known sensor keeps its PIN.
                    known.Name = e.Descriptor.Name;
                }
            }
        }

        private void OnScanCompleted(object sender, EventArgs e)
        {
            // Raised with this manager as sender, once for each dongle that completes a scan.
            EventHandler handler = this.scanCompleted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
