/*
 * Manages one serial link to a Bluetooth dongle that carries several sensor links over a single
 * port. Each frame is the byte 191, a link id, a length in the low 10 bits of the next two bytes,
 * the payload, and a trailer equal to the id XOR 255. Start opens the port and hooks
 * OnPortDataReceived, which reassembles frames across reads. It sends id-255 frames to
 * RaiseDataReceived as text lines and routes every other id to a DeviceConnection, creating one
 * the first time that id is seen. RaiseDataReceived drives the connection state, scan results,
 * pairing replies and the link maps, and a 5-second timer sends keep-alive requests, applies idle
 * and enumeration timeouts and removes stale links. TryStartSearch, ScheduleScan and StopScan
 * issue connect, scan and poll commands, and CloseConnection lets one caller at a time tear down
 * the port, raising the disconnected and scan-completed events before the state becomes Closed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using SemParserLibrary;
using L = System.Linq;
using Diagnostics = System.Diagnostics.Trace;

namespace Sensors.Bluetooth
{
    /// <summary>
    /// Used from the port's data callback, the timer callback and outside callers. writeLock guards
    /// writes to the port, receiveLock guards frame parsing and the stale-link sweep, and
    /// connectionsLock guards changes to the connections map. Each event is kept in a plain
    /// delegate field that is updated with compare-exchange loops.
    /// </summary>
    internal sealed class BluetoothConnectionManager
    {
        /// <summary>
        /// Upper bound on bytes carried from one read to the next; an incomplete tail longer than
        /// this keeps only its last 1029 bytes. A frame with the largest 10-bit length, 1023
        /// payload bytes, occupies 1028 bytes and so fits.
        /// </summary>
        private const int MaxPendingLength = 1029;

        /// <summary>
        /// Handle passed to UsbSerialPort.OpenDevice; Start sets it to UInt32.MaxValue as soon as
        /// the port opens, so the handle serves one successful open.
        /// </summary>
        private uint deviceHandle = UInt32.MaxValue;
        private string address;
        private Timer timeoutTimer;
        /// <summary>
        /// Serialises the enquiry text in Start and every frame written by SendToConnection, so two
        /// frames are not written at the same time.
        /// </summary>
        private object writeLock = new object();
        /// <summary>
        /// Held only while adding to or removing from connections; lookups in that map are made
        /// without it.
        /// </summary>
        private object connectionsLock = new object();

        /// <summary>
        /// Source of the log handler, diagnostics entries, device names, descriptors and child
        /// registration used throughout.
        /// </summary>
        private Lanratia.DongleExtension.LanratiaDongleManager dongleManager;
        /// <summary>
        /// Number of bytes at the start of pendingBuffer that belong to an unfinished frame from
        /// the previous read; zero when the last read ended on a frame boundary.
        /// </summary>
        private int pendingLength;
        /// <summary>
        /// Link id mapped to the time before which a frame for that id must not create a new
        /// DeviceConnection. Each removal sets it two seconds ahead, so frames still arriving for a
        /// closing link are dropped instead of reviving it.
        /// </summary>
        private Dictionary<byte, DateTime> blockedConnectionIds = new Dictionary<byte, DateTime>();
        /// <summary>
        /// Working buffer for each read: carried-over bytes are copied to its start and new bytes
        /// appended after them. Data event args point into it, so their contents hold only until
        /// the next read.
        /// </summary>
        private byte[] receiveBuffer = new byte[ushort.MaxValue];

        /// <summary>
        /// Updated on every data callback, even one that yields no frame; the timer measures plain
        /// port silence from it.
        /// </summary>
        private int lastReceiveTick = Environment.TickCount;
        /// <summary>
        /// Updated only when a complete frame with a matching trailer is parsed; the timer uses it
        /// to spot a connected dongle that sends bytes but no valid frames.
        /// </summary>
        private int lastPacketTick = Environment.TickCount;
        /// <summary>
        /// Static, so names learned by any instance are shared with all others; lookups ignore
        /// case.
        /// </summary>
        private static Dictionary<string, string> nameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private byte[] pendingBuffer = new byte[MaxPendingLength];
        /// <summary>
        /// Set when a connect, pairing or removal command is in flight; the next TryStartSearch
        /// only clears it and returns, so one round passes without a new attempt.
        /// </summary>
        private bool pairingInProgress;

        /// <summary>
        /// Serialises the data callback, which owns receiveBuffer, pendingBuffer and pendingLength.
        /// </summary>
        private object receiveLock = new object();

        /// <summary>
        /// Timer ticks left before the next stale-link check; counting down from 4 gives a check
        /// every fifth 5-second tick, about every 25 seconds.
        /// </summary>
        private int staleCheckCountdown = 4;
        private Dictionary<byte, DeviceConnection> connections = new Dictionary<byte, DeviceConnection>();
        /// <summary>
        /// Ids found stale at the previous check, or null when there were none; an id is removed
        /// only if it appears in two checks in a row.
        /// </summary>
        private List<byte> staleConnectionIds;
        private EventHandler disconnected;
        /// <summary>
        /// Bytes read from the port since the last TryStartSearch, which swaps it back to zero.
        /// </summary>
        private long bytesReceived = 0;
        /// <summary>
        /// Null before Start succeeds and after a close; SendToConnection checks it under writeLock
        /// and StopScan works on a local copy.
        /// </summary>
        private UsbSerialPort port;
        private EventHandler<SemIdleConnectionEventArgs> idleConnection;
        /// <summary>
        /// Set to 1 through Interlocked.Exchange while CloseConnection is tearing down, and reset
        /// to 0 when it finishes.
        /// </summary>
        private int disconnecting = 0;
        private EventHandler<SemDataReceivedEventArgs> dataReceived;
        private System.Text.StringBuilder lineBuilder = new System.Text.StringBuilder();
        /// <summary>
        /// Link id mapped to the upper-case address the dongle reported for it; an id can be here
        /// before any frame has created a DeviceConnection for it.
        /// </summary>
        private Dictionary<byte, string> connectionAddresses = new Dictionary<byte, string>();
        private readonly char[] fieldSeparators = new char[] { ' ' };
        /// <summary>
        /// Both CR and LF end a line and empty entries are dropped, so CRLF endings produce no
        /// blank lines.
        /// </summary>
        private readonly char[] lineSeparators = new char[] { '\r', '\n' };
        /// <summary>
        /// Name replies still expected in the current scan, set by a two-field READY line and
        /// decremented as names arrive.
        /// </summary>
        private int pendingDescriptions = 0;
        /// <summary>
        /// Consecutive can't-connect failures while no link exists; reset by a connect reply or on
        /// reaching 10.
        /// </summary>
        private int connectFailureCount = 0;
        /// <summary>
        /// Descriptor of the device TryStartSearch last asked to connect; used to name a BTCLOSED
        /// event whose id has no address yet.
        /// </summary>
        private LanratiaBluetoothSensorInfo pendingSensor;
        /// <summary>
        /// Byte counts of the two previous TryStartSearch windows, so the load test looks at the
        /// largest of the last three windows.
        /// </summary>
        private long previousBytesReceived = 0;
        private long olderBytesReceived = 0;
        /// <summary>
        /// Calls in a row that found moderate traffic; a connect attempt goes ahead only on the
        /// fifth one.
        /// </summary>
        private byte slowPollCount = 0;
        /// <summary>
        /// Connect commands sent since the last connect reply or closed-link event; more than 4
        /// makes TryStartSearch reset the dongle.
        /// </summary>
        private int connectAttemptCount = 0;
        /// <summary>
        /// UTC time by which the running scan must finish, or null when no scan is running; while
        /// set it also stops TryStartSearch from connecting.
        /// </summary>
        private DateTime? scanDeadline;
        private EventHandler<LanratiaBluetoothInfoEventArgs> sensorInfo;
        private EventHandler scanCompleted;
        /// <summary>
        /// Tick of the last actual state change, used by the timer to bound the time spent opening
        /// or connecting.
        /// </summary>
        private int stateChangedTick;
        private SemDeviceConnectionState connectionState;
        private EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> stateChanged;
        private EventHandler<ConnectionStateArgs> deviceStateChanged;

        /// <summary>
        /// No handler can be attached before the constructor returns, so any state events raised
        /// here reach nobody; the timer starts only in Start.
        /// </summary>
        public BluetoothConnectionManager(uint handle, string name, Lanratia.DongleExtension.LanratiaDongleManager manager)
        {
            SetAddress(name);
            deviceHandle = handle;
            SetDongleManager(manager);
            SetDeviceConnectionState(SemDeviceConnectionState.OpeningConnection);
        }

        public string GetAddress()
        {
            return address;
        }

        public void SetAddress(string value)
        {
            address = value;
        }

        internal Lanratia.DongleExtension.LanratiaDongleManager GetDongleManager()
        {
            return dongleManager;
        }

        private void SetDongleManager(Lanratia.DongleExtension.LanratiaDongleManager value)
        {
            dongleManager = value;
        }

        /// <summary>
        /// Keys are stored in lower case here, and scan replies store names under the address
        /// exactly as the dongle sends it; the cache ignores case, so either finds the other.
        /// </summary>
        internal static void CopyNamesToCache(Dictionary<string, string> descriptors)
        {
            foreach (KeyValuePair<string, string> entry in descriptors)
                nameCache[entry.Key.ToLowerInvariant()] = entry.Value;
        }

        /// <summary>
        /// Adds a handler without a lock: it combines the handler with the current value and
        /// publishes the result only if the field still holds that value, retrying if another
        /// thread changed it in between. The other add and remove methods below use the same loop.
        /// </summary>
        public void AddDisconnectedHandler(EventHandler value)
        {
            EventHandler handler = disconnected;
            EventHandler oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler newHandler = (EventHandler)Delegate.Combine(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler>(ref disconnected, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        /// <summary>
        /// Uses the same compare-exchange loop with Delegate.Remove; removing a handler that was
        /// never added leaves the field's list unchanged.
        /// </summary>
        public void RemoveDisconnectedHandler(EventHandler value)
        {
            EventHandler handler = disconnected;
            EventHandler oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler newHandler = (EventHandler)Delegate.Remove(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler>(ref disconnected, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        /// <summary>
        /// Counts DeviceConnection objects, not addresses; an id known only from a connect reply is
        /// not counted.
        /// </summary>
        public int GetConnectionCount()
        {
            return connections.Count;
        }

        /// <summary>
        /// Runs on the port's data callback. Under receiveLock it puts the carried-over tail first,
        /// reads what is available, scans for frames, dispatches each complete one and saves any
        /// incomplete end for the next call.
        /// </summary>
        private void OnPortDataReceived(object sender, EventArgs e)
        {
            int streamHead, i;
            byte semSpecial;
            byte[] buffer;
            int offset;
            lastReceiveTick = Environment.TickCount;

            lock (receiveLock)
            {
                buffer = receiveBuffer;
                offset = 0;
                streamHead = 0;
                try
                {
                    // A count below 1 means nothing to read, and the carried tail stays in
                    // pendingBuffer for the next call.
                    streamHead = port.GetBytesAvailable();
                    if (streamHead < 1)
                        return;
                    // The tail goes to the front of receiveBuffer so a frame split across reads is
                    // parsed as one block.
                    if (pendingLength > 0)
                        Buffer.BlockCopy(pendingBuffer, 0, buffer, 0, pendingLength);
                    streamHead = port.ReadBytes(buffer, pendingLength, Math.Max(streamHead, 1));

                    try
                    {
                        Interlocked.Add(ref bytesReceived, streamHead);
                    }
                    catch (OverflowException)
                    {
                        Interlocked.Exchange(ref bytesReceived, 0);
                    }
                    // From here streamHead is the number of valid bytes in buffer. The tail has
                    // been consumed, so pendingLength is cleared before parsing may set it again.
                    streamHead += pendingLength;
                    pendingLength = 0;
                    Diagnostics.WriteLineIf(DebugOutputFilter.IWrapDeviceConnectionRawData, GetAddress() + " [DataReceived] (length = " + streamHead + ") " + Encoding.ASCII.GetString(buffer, offset, streamHead) + " [End DataReceived]");
                }
                catch (TimeoutException)
                {
                    // A read timeout returns before pendingLength is cleared, so the same tail is
                    // put in front again on the next call.
                    Diagnostics.WriteLineIf(DebugOutputFilter.IWrapDeviceConnectionRawData, GetAddress() + " [DataReceived] no data");
                    return;
                }
                catch
                {
                    // Any other read failure closes the port without first removing the child
                    // links.
                    CloseConnection(false);
                    return;
                }

                int remaining;
                // Scanning stops two bytes before the end; the code after the loop carries those
                // bytes over.
                int end = offset + streamHead - 2;
                i = offset;
                while (i < end)
                {
                    // A frame start is byte 191 whose next-but-one byte has its upper six bits
                    // clear (mask 252), matching the 10-bit length read next. A 191 that fails
                    // these checks is passed over one byte at a time, which lets parsing find the
                    // next real start after stray bytes.
                    if (buffer[i] == 191 && (buffer[i + 2] & 252) == 0)
                    {
                        semSpecial = buffer[i + 1];

                        int noInBytes;
                        int dataSize;

                        // The length is the low two bits of byte i+2 times 256, plus byte i+3;
                        // bytes 0x01 and 0x05 give 261 payload bytes.
                        noInBytes = ((buffer[i + 2] & 3) << 8) + buffer[i + 3];
                        // dataSize is the index of the trailer: a 4-byte header, then the payload.
                        // For i = 10 and length 261 the trailer is at 275.
                        dataSize = i + 4 + noInBytes;
                        // The trailer must lie inside the valid data; otherwise the frame is
                        // incomplete and goes to the carry-over branch below.
                        if (dataSize < offset + streamHead)
                        {
                            // The trailer must equal the id with all bits flipped, as
                            // SendToConnection writes it; id 3 needs trailer 252. On a mismatch
                            // this 191 was not a frame start, and the scan moves on by one byte.
                            if (buffer[dataSize] == (byte)(semSpecial ^ 255))
                            {
                                lastPacketTick = Environment.TickCount;
                                // Id 255 is the one SendCommand uses, so these frames are the
                                // dongle's own text replies and go to the line parser; other ids
                                // belong to sensor links.
                                if (semSpecial == 255)
                                {
                                    // The args reference receiveBuffer itself; handlers run
                                    // synchronously under receiveLock and must copy whatever they
                                    // keep.
                                    RaiseDataReceived(new SemDataReceivedEventArgs()
                                    {
                                        Data = buffer,
                                        Offset = i + 4,
                                        Count = noInBytes
                                    });
                                }
                                else
                                {
                                    DeviceConnection child;
                                    if (!connections.TryGetValue(semSpecial, out child))
                                    {
                                        Diagnostics.WriteLineIf(DebugOutputFilter.IWrapDeviceConnection, "No child dongle for 0x" + semSpecial + " [DataReceived]");

                                        DateTime deadline;
                                        // A new child is created for an unknown id unless that id
                                        // was removed less than two seconds ago. When the id has
                                        // no entry, deadline stays DateTime.MinValue, which also
                                        // decides the Remove below.
                                        if (!blockedConnectionIds.TryGetValue(semSpecial, out deadline) || deadline < DateTime.Now)
                                        {
                                            child = new DeviceConnection(this);
                                            child.ConnectionClosed += OnConnectionClosed;
                                            // The map is checked again under connectionsLock; if
                                            // an entry appeared in the meantime, the new child is
                                            // closed and the existing one is used.
                                            lock (connectionsLock)
                                            {
                                                if (connections.ContainsKey(semSpecial))
                                                {
                                                    ISemCoreDecoderOutputLogging logHandler = GetDongleManager().LogHandler;
                                                    if (logHandler != null)
                                                        logHandler.Log("The connection id was already created, but we were in the middle of creating a new connection attempt.  Ignoring our attempt, and using what we already have.");
                                                    child.Close();
                                                    child = null;
                                                    connections.TryGetValue(semSpecial, out child);
                                                }
                                                else
                                                    connections.Add(semSpecial, child);
                                            }
                                            // Only an id that had an expired block entry has it
                                            // cleared; a fresh id never had one.
                                            if (deadline > DateTime.MinValue)
                                                blockedConnectionIds.Remove(semSpecial);
                                            // The child is registered with the manager. If a
                                            // connect reply or link event already supplied an
                                            // address, a success entry is logged under the
                                            // device's name.
                                            GetDongleManager().AddDevice(child);
                                            string serial;
                                            if (connectionAddresses.TryGetValue(semSpecial, out serial))
                                            {
                                                GetDongleManager().CreateConnectionDiagnosticsEntry(GetDongleDescriptor(serial), SemConnectionDiagnosticsStatus.Success, "Connected to Lanratia Device", GetAddress());
                                            }
                                        }
                                    }
                                    // child stays null while the id is blocked, so the frame is
                                    // dropped; otherwise the payload is handed over as an offset
                                    // and length into the shared buffer.
                                    if (child != null)
                                        child.mBluetoothAtDataDone(buffer, i + 4, noInBytes);
                                }
                                // Parsing resumes right after the trailer.
                                i = dataSize + 1;
                            }
                            else
                                i++;
                        }
                        else
                        {
                            // For an incomplete frame, everything from its start to the end of the
                            // data is saved, up to the cap. A longer tail has its start moved
                            // forward so only the last 1029 bytes are kept: 1500 bytes from i =
                            // 200 keeps bytes 671 to 1699.
                            pendingLength = streamHead - i;
                            if (pendingLength >= MaxPendingLength)
                            {
                                i += pendingLength - MaxPendingLength;
                                pendingLength = MaxPendingLength;
                            }
                            Buffer.BlockCopy(buffer, i, pendingBuffer, 0, pendingLength);
                            // Setting i to the end stops the loop and leaves nothing for the code
                            // after it.
                            i = streamHead;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }


                // At most the last two bytes remain here, because the loop runs until i reaches
                // streamHead - 2. They become the start of the next read's data, since a 191 there
                // may begin a frame.
                remaining = streamHead - i;
                if (remaining > 0)
                {
                    pendingLength = remaining;
                    if (pendingLength >= MaxPendingLength)
                    {
                        i += pendingLength - MaxPendingLength;
                        pendingLength = MaxPendingLength;
                    }
                    Buffer.BlockCopy(buffer, i, pendingBuffer, 0, pendingLength);
                    i = streamHead;
                }
            }
        }

        /// <summary>
        /// Runs when a child raises ConnectionClosed. It unhooks itself and, if the child is still
        /// mapped, removes it through RemoveConnection, which also tells the dongle to release the
        /// id. FirstOrDefault yields a pair with a null Value when the child is absent.
        /// </summary>
        private void OnConnectionClosed(object sender, EventArgs e)
        {
            DeviceConnection child = sender as DeviceConnection;
            child.ConnectionClosed -= OnConnectionClosed;
            var m = L.Enumerable.FirstOrDefault(connections, x => x.Value == child);
            if (m.Value != null)
                RemoveConnection(m.Value);
        }

        /// <summary>
        /// Opens the port, hooks the data callback, sends the enquiry and a data request, then
        /// starts the timer. Returns false if the port cannot be opened or any step throws.
        /// </summary>
        public bool Start()
        {
            SetDeviceConnectionState(SemDeviceConnectionState.OpeningConnection);
            try
            {
                UsbSerialPort wrapper = UsbSerialPort.OpenDevice(deviceHandle, GetAddress());

                if (wrapper == null)
                {
                    port = null;
                    return false;
                }

                // The handle is used up once the port exists.
                deviceHandle = UInt32.MaxValue;

                port = wrapper;

                // The handler is attached before the first write, so a reply to that write can be
                // received.
                port.AddDataReceivedHandler(OnPortDataReceived);

                lock (writeLock)
                {
                    port.WriteText("<Enquiry required>");
                }
                SendDataRequest();

                // All three clocks restart here, so the timer does not count time spent before the
                // port opened.
                lastPacketTick = lastReceiveTick = Environment.TickCount;
                stateChangedTick = Environment.TickCount;

                // First tick after 5 seconds, then every 5 seconds, each on a thread-pool thread.
                timeoutTimer = new Timer(Timeout_Callback, null, 5000, 5000);
                return true;
            }
            catch
            {
                try
                {
                    // A close is tried only if the reader is still running; any exception from
                    // this check or from the close is ignored and false is returned.
                    if (port.IsReaderAlive())
                        CloseConnection(false);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Timer tick that returns at once when the state is Closed. Differences of
        /// Environment.TickCount values stay correct across its wrap-around because int subtraction
        /// is unchecked by default.
        /// </summary>
        private void Timeout_Callback(object state)
        {
            if (GetState() == SemDeviceConnectionState.Closed)
                return;
            int now;
            try
            {
                now = Environment.TickCount;
                int idleTime = now - lastReceiveTick;
                // Port silence of 20 s or more asks the idle handlers whether to disconnect; 5 to
                // 20 s only sends a keep-alive data request. For example, 7 000 ms of silence
                // sends one request and nothing else.
                if (idleTime >= 20000)
                {
                    if (RaiseIdleConnection(SemIdleConnectionEventArgs.SemIdleReason.None, idleTime))
                    {
                        Disconnect(true);
                    }
                }
                else if (idleTime >= 5000)
                {
                    SendDataRequest();
                }

                // Time since the last state change. Connecting or opening for more than 15 s is an
                // enumeration timeout, and opening for more than 10 s sends another data request.
                // Both cases end the tick early, skipping the frame check, the stale sweep and the
                // scan deadline.
                int enumerationMaxTime = now - stateChangedTick;
                SemDeviceConnectionState currentState = GetState();
                if (currentState == SemDeviceConnectionState.Connecting && enumerationMaxTime > 15000)
                {
                    if (RaiseIdleConnection(SemIdleConnectionEventArgs.SemIdleReason.OpenToEnumerationTimeout, enumerationMaxTime))
                        Disconnect(true);
                    return;
                }

                else if (currentState == SemDeviceConnectionState.OpeningConnection)
                {
                    if (enumerationMaxTime > 15000)
                    {
                        if (RaiseIdleConnection(SemIdleConnectionEventArgs.SemIdleReason.OpenToEnumerationTimeout, enumerationMaxTime))
                            Disconnect(true);
                        return;
                    }
                    else if (enumerationMaxTime > 10000)
                    {
                        SendDataRequest();
                        return;
                    }
                }
                // While Connected, 20 s without a valid frame counts as a pairing failure even if
                // raw bytes keep arriving. A last frame 22 000 ms ago triggers this even when
                // bytes came 1 s ago.
                int diff = now - lastPacketTick;
                if (diff >= 20000 && GetState() == SemDeviceConnectionState.Connected)
                {
                    if (RaiseIdleConnection(SemIdleConnectionEventArgs.SemIdleReason.PairingFailure, diff))
                    {
                        GetDongleManager().CreateConnectionDiagnosticsEntry(GetAddress() + " [Connection]", SemConnectionDiagnosticsStatus.All, "Failed to pair device during connection attempt");
                        Disconnect(true);
                    }
                }
            }
            catch
            {
            }
            if (GetState() == SemDeviceConnectionState.Connected)
            {
                // Under the receive lock, so frames and events being handled meanwhile do not
                // change the link maps while stale links are removed.
                lock (receiveLock)
                {
                    // Every fifth tick, ids that have an address but no DeviceConnection are
                    // compared with the last check's list. An id listed at one check and still
                    // listed 25 s later is removed, and the dongle is told to release it; an id
                    // that gained a child in between drops off the list.
                    if (staleCheckCountdown <= 0)
                    {
                        staleCheckCountdown = 4;
                        IEnumerable<byte> children = L.Enumerable.Except(connectionAddresses.Keys, connections.Keys);
                        // When no such ids remain, the list is cleared, so a later single sighting
                        // starts afresh.
                        if (L.Enumerable.Count(children) == 0)
                            staleConnectionIds = null;
                        else if (staleConnectionIds == null)
                            staleConnectionIds = L.Enumerable.ToList(children);
                        else
                        {
                            foreach (byte child in L.Enumerable.Intersect(staleConnectionIds, children))
                                RemoveConnection(child, true);
                            staleConnectionIds = L.Enumerable.ToList(children);
                        }
                    }
                    else
                        staleCheckCountdown--;
                }
            }
            try
            {
                // Once the scan deadline has passed, the scan is ended as if complete, which also
                // clears the deadline.
                DateTime? pinTimeout = scanDeadline;
                if (pinTimeout.HasValue && pinTimeout.Value < DateTime.UtcNow)
                    RaiseScanCompleted();
            }
            catch
            {
            }
        }

        public void AddIdleConnectionHandler(EventHandler<SemIdleConnectionEventArgs> value)
        {
            EventHandler<SemIdleConnectionEventArgs> handler = idleConnection;
            EventHandler<SemIdleConnectionEventArgs> oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler<SemIdleConnectionEventArgs> newHandler = (EventHandler<SemIdleConnectionEventArgs>)Delegate.Combine(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler<SemIdleConnectionEventArgs>>(ref idleConnection, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        public void RemoveIdleConnectionHandler(EventHandler<SemIdleConnectionEventArgs> value)
        {
            EventHandler<SemIdleConnectionEventArgs> handler = idleConnection;
            EventHandler<SemIdleConnectionEventArgs> oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler<SemIdleConnectionEventArgs> newHandler = (EventHandler<SemIdleConnectionEventArgs>)Delegate.Remove(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler<SemIdleConnectionEventArgs>>(ref idleConnection, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        /// <summary>
        /// Returns true, meaning disconnect, when no handler is attached. Handlers get args with
        /// DisconnectDevice preset to true and can set it to false to keep the link; the value left
        /// after all handlers have run is used.
        /// </summary>
        private bool RaiseIdleConnection(SemIdleConnectionEventArgs.SemIdleReason reason, long idle)
        {
            bool retVal = true;
            EventHandler<SemIdleConnectionEventArgs> handler = idleConnection;
            if (handler != null)
            {
                SemIdleConnectionEventArgs args = new SemIdleConnectionEventArgs();
                args.DisconnectDevice = true;
                args.Reason = reason;
                args.TimeIdle = idle;

                handler(this, args);

                retVal = args.DisconnectDevice;
            }
            Diagnostics.WriteLineIf(DebugOutputFilter.IWrapDeviceConnection, GetAddress() + " IdleConnection: reason = " + reason.ToString() + ", idle = " + idle.ToString() + "ms -> close = " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Sent as an id-255 frame; it serves as the keep-alive and as a retry while opening.
        /// </summary>
        private void SendDataRequest()
        {
            SendCommand("<Data request>");
        }

        public void Disconnect(bool fixDisconnection)
        {
            CloseConnection(fixDisconnection);
        }

        private void CloseConnection(bool fixDisconnection)
        {
            // The exchange lets only one caller into teardown at a time, and the flag is cleared
            // again in finally. Calls made while the state is Closed return at once, leaving the
            // flag as it was.
            if (GetState() == SemDeviceConnectionState.Closed || Interlocked.Exchange(ref disconnecting, 1) > 0)
                return;

            // When the argument is true, each child link is first removed and the dongle is told
            // to release its id. This works on a copy of the keys because RemoveConnection edits
            // the map, and port is still set, so those RE commands can be written.
            if (fixDisconnection)
            {
                try
                {
                    foreach (byte child in L.Enumerable.ToList(connections.Keys))
                    {
                        RemoveConnection(child, true);
                    }
                    StopScan(false);
                }
                catch { }
            }
            // Taking the port out atomically makes any SendToConnection that starts after this
            // point find null and skip writing.
            UsbSerialPort outerWrapper = Interlocked.Exchange(ref port, null);
            try
            {
                bool wrapperChanged;
                try
                {
                    wrapperChanged = false;
                    if (outerWrapper != null)
                    {
                        Diagnostics.WriteLineIf(DebugOutputFilter.IWrapDeviceConnection, "[OpenDataRequest]: Close COM port " + GetAddress());

                        // The timer is disposed before the port is released, so no further ticks
                        // are scheduled.
                        if (timeoutTimer != null)
                        {
                            timeoutTimer.Dispose();
                            timeoutTimer = null;
                        }
                        outerWrapper.RemoveDataReceivedHandler(OnPortDataReceived);
                        if (outerWrapper.IsReaderAlive())
                        {
                            outerWrapper.ReleaseResources(GetState() == SemDeviceConnectionState.Connected);
                        }

                        outerWrapper = null;
                        wrapperChanged = true;
                    }

                    GetDongleManager().CreateConnectionDiagnosticsEntry(GetAddress() + " [Connection]", SemConnectionDiagnosticsStatus.All, "Opening Dongle Connection");

                    // Only a call that actually released a port raises the scan-completed and
                    // disconnected handlers and moves to Closed.
                    if (wrapperChanged)
                    {
                        EventHandler onConnectionClosed = scanCompleted;
                        if (onConnectionClosed != null)
                            onConnectionClosed(this, EventArgs.Empty);
                        EventHandler toClose = disconnected;
                        if (toClose != null)
                            toClose(this, new EventArgs());

                        SetDeviceConnectionState(SemDeviceConnectionState.Closed);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged, and the finally block then puts back the port if it had
                    // not yet been released, so port is non-null again.
                    ISemCoreDecoderOutputLogging logHandler = GetDongleManager().LogHandler;
                    if (logHandler != null)
                        logHandler.Log("Could not close COM port for " + GetAddress() + ": " + ex.Message);
                }
                return;
            }
            finally
            {
                disconnecting = 0;
                // After a successful release outerWrapper is null here, so port stays null.
                port = outerWrapper;
            }
        }

        /// <summary>
        /// Sends text for a child: it looks up the child's id in the map and returns false if the
        /// child is not registered.
        /// </summary>
        public bool SendToConnection(string data, DeviceConnection requestor)
        {
            var f = L.Enumerable.FirstOrDefault(connections, x => x.Value == requestor);
            if (f.Value == null)
            {
                return false;
            }
            else
                return SendToConnection(data, f.Key);
        }

        /// <summary>
        /// Id 255 addresses the dongle itself rather than a sensor link.
        /// </summary>
        protected bool SendCommand(string data)
        {
            return SendToConnection(data, 0xFF);
        }

        /// <summary>
        /// Builds one frame: 191, the id, a two-byte big-endian length, the ASCII payload and the
        /// id XOR 255. Empty text counts as sent, and text of 99 characters or more is cut to 99.
        /// "SS,5" to id 255 becomes 9 bytes: 191, 255, 0, 4, 'S', 'S', ',', '5', 0.
        /// </summary>
        private bool SendToConnection(string data, byte childId)
        {
            int counter;
            byte[] buffer, commandbuffer;
            const int maxDataGrams = 99;
            int bytebufferlenght;
            bool retVal = false;

            counter = data.Length;
            if (counter == 0)
                return true;
            if (counter >= maxDataGrams)
            {
                data = data.Remove(maxDataGrams);
                counter = maxDataGrams;
            }

            commandbuffer = null;
            try
            {
                commandbuffer = Encoding.ASCII.GetBytes(data);
            }
            catch (Exception ex)
            {
                Diagnostics.WriteLineIf(DebugOutputFilter.IWrapDeviceConnection, "Error with command string encoding: " + ex.Message + ": " + data);
            }
            // A failed encoding returns false without writing anything.
            if (commandbuffer == null || commandbuffer.Length == 0)
                return false;

            // Four header bytes plus one trailer, hence counter + 5; ASCII encoding gives one byte
            // per character, so the payload length equals counter.
            bytebufferlenght = counter + 5;
            buffer = new byte[bytebufferlenght];
            buffer[0] = 191;
            buffer[1] = childId;
            buffer[2] = (byte)(counter >> 8);
            buffer[3] = (byte)(counter & 0xFF);
            Buffer.BlockCopy(commandbuffer, 0, buffer, 4, counter);
            buffer[bytebufferlenght - 1] = (byte)(childId ^ 0xFF);

            try
            {
                // The frame is written only while the port exists and its reader is running;
                // otherwise false is returned and nothing is kept for later.
                lock (writeLock)
                {
                    if (port != null && port.IsReaderAlive())
                    {
                        port.WriteBytes(buffer, (uint)bytebufferlenght);
                        retVal = true;
                    }
                }

            }
            catch (Exception ex)
            {
                Diagnostics.WriteLineIf(DebugOutputFilter.IWrapDeviceConnection, "Error in sending data: " + ex.Message + " Data: " + data);
            }

            return retVal;
        }

        /// <summary>
        /// Removes a child found by its object: it logs a disconnect when an address is known,
        /// tells the dongle to release the id, blocks the id for two seconds and drops it from both
        /// maps. The child object itself is not closed here.
        /// </summary>
        internal void RemoveConnection(DeviceConnection child)
        {
            var f = L.Enumerable.FirstOrDefault(connections, x => x.Value == child);
            if (f.Value == null)
                return;

            string serial;
            if (connectionAddresses.TryGetValue(f.Key, out serial) && !string.IsNullOrEmpty(serial.Trim()))
                GetDongleManager().CreateConnectionDiagnosticsEntry(GetDongleDescriptor(serial), SemConnectionDiagnosticsStatus.All, "Disconnect from E4 device", GetAddress());
            // Marks a command in flight, so the next TryStartSearch call only clears the flag.
            pairingInProgress = true;
            SendCommand("RE," + f.Key);
            blockedConnectionIds.Add(f.Key, DateTime.Now.AddSeconds(2));

            lock (connectionsLock)
                connections.Remove(f.Key);

            connectionAddresses.Remove(f.Key);
        }

        internal void RemoveConnection(LanratiaBluetoothSensorInfo info)
        {
            RemoveConnection(info.AddressNoBrackets, info.Name);
        }

        /// <summary>
        /// Removes a link by address. If no id maps to the address, only a diagnostics entry is
        /// written. Otherwise the id is released on the dongle, blocked for two seconds and dropped
        /// from both maps, and its child is closed, with any exception from Close ignored.
        /// </summary>
        internal void RemoveConnection(string macAddress, string serial)
        {
            var f = L.Enumerable.FirstOrDefault(connectionAddresses, x => x.Value == macAddress);
            if (f.Value == null)
            {
                // A null serial falls back to the manager's name for the address.
                GetDongleManager().CreateConnectionDiagnosticsEntry(serial ?? GetDongleDescriptor(macAddress), SemConnectionDiagnosticsStatus.All, "Disconnect from E4 device", GetAddress());
                return;
            }

            pairingInProgress = true;
            SendCommand("RE," + f.Key);
            blockedConnectionIds[f.Key] = DateTime.Now.AddSeconds(2);

            DeviceConnection child;
            // The child is fetched before its map entry goes, so it can still be closed
            // afterwards.
            connections.TryGetValue(f.Key, out child);
            lock (connectionsLock)
                connections.Remove(f.Key);
            connectionAddresses.Remove(f.Key);
            try
            {
                if (child != null)
                    child.Close();
            }
            catch { }

            GetDongleManager().CreateConnectionDiagnosticsEntry(serial ?? GetDongleDescriptor(macAddress), SemConnectionDiagnosticsStatus.All, "Disconnect from E4 device", GetAddress());
        }

        /// <summary>
        /// Removes a link by id; a false second argument skips the RE command, as when the dongle
        /// reports the device busy. The block entry is set through the indexer, so an existing
        /// entry is overwritten.
        /// </summary>
        private void RemoveConnection(byte child, bool notifyDongle)
        {
            string serial;
            if (connectionAddresses.TryGetValue(child, out serial) && !string.IsNullOrEmpty(serial.Trim()))
                GetDongleManager().CreateConnectionDiagnosticsEntry(GetDongleDescriptor(serial), SemConnectionDiagnosticsStatus.All, "Disconnect from E4 device", GetAddress());
            connectionAddresses.Remove(child);

            pairingInProgress = true;
            if (notifyDongle)
                SendCommand("RE," + child);
            blockedConnectionIds[child] = DateTime.Now.AddSeconds(2);

            DeviceConnection childObject;
            connections.TryGetValue(child, out childObject);
            lock (connectionsLock)
                connections.Remove(child);

            try
            {
                if (childObject != null)
                    childObject.Close();
            }
            catch { }
        }

        protected void AddDataReceivedHandler(EventHandler<SemDataReceivedEventArgs> handler)
        {
            EventHandler<SemDataReceivedEventArgs> handler1 = dataReceived;
            EventHandler<SemDataReceivedEventArgs> handler2;
            do
            {
                handler2 = handler1;
                EventHandler<SemDataReceivedEventArgs> newhandler = (EventHandler<SemDataReceivedEventArgs>)Delegate.Combine(handler2, handler);
                handler1 = Interlocked.CompareExchange(ref dataReceived, newhandler, handler2);
            } while (handler1 != handler2);
        }

        protected void RemoveDataReceivedHandler(EventHandler<SemDataReceivedEventArgs> handler)
        {
            EventHandler<SemDataReceivedEventArgs> handler1 = dataReceived;
            EventHandler<SemDataReceivedEventArgs> handler2;
            do
            {
                handler2 = handler1;
                EventHandler<SemDataReceivedEventArgs> newhandler = (EventHandler<SemDataReceivedEventArgs>)Delegate.Remove(handler2, handler);
                handler1 = Interlocked.CompareExchange(ref dataReceived, newhandler, handler2);
            } while (handler1 != handler2);
        }

        /// <summary>
        /// Parses the dongle's own text frames line by line, updating the state, the scan and the
        /// link maps. It then passes the whole frame to the dataReceived handlers once, including
        /// lines it already handled.
        /// </summary>
        protected void RaiseDataReceived(SemDataReceivedEventArgs e)
        {
            // Raise message received event
            EventHandler<SemDataReceivedEventArgs> handler = dataReceived;
            string line;

            foreach (string responseline in System.Text.Encoding.ASCII.GetString(e.Data, e.Offset, e.Count).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                line = responseline;

                // Only while opening, a CONNECTED reply sends the four setup commands, stops any
                // scan and marks the link Connected; that line is not matched against the other
                // prefixes.
                if (GetState() == SemDeviceConnectionState.OpeningConnection)
                {
                    if (line.StartsWith(@"OK:,CONNECTED"))
                    {
                        SendCommand("<Setup command 1>");
                        SendCommand("<Setup command 2>");
                        SendCommand("<Setup command 3>");
                        SendCommand("<Setup command 4>");
                        StopScan(false);
                        SetDeviceConnectionState(SemDeviceConnectionState.Connected);
                        GetDongleManager().CreateConnectionDiagnosticsEntry(GetAddress() + " [Connection]", SemConnectionDiagnosticsStatus.Success, "Connected to Device");
                        continue;
                    }
                }

                if (line.StartsWith(@"RD:,DONE"))
                {
                    // The line is split into at most three fields on spaces, so the third field
                    // keeps any spaces in the name. A line with fewer fields caches nothing but
                    // still counts toward the pending total.
                    string[] lineData = line.Split(fieldSeparators, 3);
                    if (lineData.Length == 3)
                    {
                        // The name prefix is stripped before caching, and only names that start
                        // with the sensor prefix, ignoring case, are reported as sensors.
                        string name = lineData[2].Replace("EquiSense_", string.Empty);
                        nameCache[lineData[1]] = name;
                        if (name.ToUpperInvariant().StartsWith("LANRATIA"))
                        {
                            ProcessResponse(new LanratiaBluetoothSensorInfo(lineData[1]) { Name = name });
                        }
                    }
                    // Each name reply lowers the expected count, and zero or below finishes the
                    // scan; otherwise the deadline moves 6 s later. With three replies expected,
                    // the first two each extend the deadline and the third completes the scan.
                    if (Interlocked.Decrement(ref pendingDescriptions) <= 0)
                    {
                        RaiseScanCompleted();
                    }
                    else
                    {
                        try
                        {
                            DateTime? timeoutReload = scanDeadline;
                            if (timeoutReload.HasValue)
                                scanDeadline = timeoutReload.Value.AddSeconds(6);
                        }
                        catch
                        {
                        }
                    }
                    if (GetDongleManager().LogHandler != null)
                    {
                        GetDongleManager().LogHandler.Log(@"Received OK from device: " + line + @" (" + pendingDescriptions.ToString());
                    }
                }
                else if (line.StartsWith(@"ABORT:,RD:,DONE,"))
                {
                    // The line is split on every space; a name is cached only when there are more
                    // than four fields and the fourth is not the can't-get-name marker.
                    string[] lineData = line.Split(fieldSeparators);
                    if (lineData.Length > 4 && lineData[3] != @"COULDN'T_GET_NAME")
                    {
                        string macAddress = lineData[1];
                        nameCache[macAddress] = lineData[3].Replace("EquiSense_", string.Empty);
                    }
                }
                else if (line.StartsWith(@"READY:,"))
                {
                    // READY with two fields carries the number of names to expect. With three
                    // fields it carries an address: the name is reported from the cache, or, if
                    // unknown, requested with RD, whose reply arrives later as an RD:,DONE line.
                    string[] packetArray = line.Split(fieldSeparators, 3);
                    int length = packetArray.Length;
                    if (length == 2)
                    {
                        // A count that is not a number parses as 0 and ends the scan at once.
                        int.TryParse(packetArray[1], out pendingDescriptions);
                        if (pendingDescriptions <= 0)
                            RaiseScanCompleted();
                        if (GetDongleManager().LogHandler != null)
                        {
                            GetDongleManager().LogHandler.Log("Received READY response. Waiting for " + pendingDescriptions.ToString());
                        }
                    }
                    else if (length == 3)
                    {
                        string macAddress = packetArray[1];
                        string name;
                        if (nameCache.TryGetValue(macAddress, out name) && !string.IsNullOrEmpty(name))
                        {
                            if (name.ToUpperInvariant().StartsWith("LANRATIA"))
                            {
                                ProcessResponse(new LanratiaBluetoothSensorInfo(macAddress) { Name = name });
                            }
                            if (Interlocked.Decrement(ref pendingDescriptions) <= 0)
                            {
                                RaiseScanCompleted();
                            }
                            if (GetDongleManager().LogHandler != null)
                            {
                                GetDongleManager().LogHandler.Log(@"Received OK from device: " + line + @" (" + pendingDescriptions.ToString());
                            }
                        }
                        else
                        {
                            SendCommand(@"RD," + macAddress);
                        }
                    }
                }
                else if (line.StartsWith(@"OK:,AT+BTCONNECT="))
                {
                    // A connect reply ends the in-flight attempt and resets both the attempt and
                    // failure counters.
                    pairingInProgress = false;
                    Interlocked.Exchange(ref connectAttemptCount, 0);
                    Interlocked.Exchange(ref connectFailureCount, 0);

                    // With five fields, the second is the link id and the fifth the address,
                    // stored in upper case. Any other field count with a parseable id is treated
                    // as a failed open: setup command 2 is sent again and that id is released.
                    string[] lineData = line.Split(fieldSeparators, 5);
                    if (lineData.Length == 5)
                    {
                        byte child;
                        if (byte.TryParse(lineData[1], out child))
                        {
                            string connectionAddress = lineData[4].ToUpper();
                            connectionAddresses[child] = connectionAddress;
                            GetDongleManager().CreateConnectionDiagnosticsEntry(GetDongleDescriptor(connectionAddress), SemConnectionDiagnosticsStatus.Failure, "Attempting to connect to E4 device", GetAddress());
                        }
                    }
                    else
                    {
                        byte child;
                        if (lineData.Length > 1 && byte.TryParse(lineData[1], out child))
                        {
                            SendCommand("<Setup command 2>");
                            GetDongleManager().CreateConnectionDiagnosticsEntry(GetAddress() + " [Connection]", SemConnectionDiagnosticsStatus.Success, "Failed to open all Sync connections");
                            RemoveConnection(child, true);
                        }
                    }
                }
                else if (line.StartsWith(@"OK:,TO:,"))
                {
                    // The dongle asks for a PIN; the reply echoes the address with the stored PIN,
                    // or with '?' when the manager has no descriptor for it.
                    pairingInProgress = true;
                    // The address follows "OK:,TO:," and ends before the '?'.
                    string macAddress = line.Substring(8).TrimEnd('?');
                    LanratiaBluetoothSensorInfo descriptor = GetDongleManager().GetDescriptor(macAddress);
                    if (descriptor != null)
                    {
                        SendCommand(@"OK:,TO:," + macAddress + @":" + descriptor.PinCode);
                        GetDongleManager().CreateConnectionDiagnosticsEntry(descriptor.Name, SemConnectionDiagnosticsStatus.Failure, "Attempting to pair with device", GetAddress());
                    }
                    else
                    {
                        SendCommand(@"OK:,TO:," + macAddress + @":?");
                        GetDongleManager().CreateConnectionDiagnosticsEntry(macAddress, SemConnectionDiagnosticsStatus.Failure, "Attempting to pair with device", GetAddress());
                    }
                }
                else if (line.StartsWith(@"EV:,BTCLOSED,"))
                {
                    // A closed-link event: the third field is the id and the fifth the reason. The
                    // device name comes from the address map, else from the pending connect
                    // attempt; with neither, the event is ignored.
                    Interlocked.Exchange(ref connectAttemptCount, 0);
                    string[] lineData = line.Split(fieldSeparators);

                    if (lineData.Length >= 5)
                    {
                        byte child;
                        if (byte.TryParse(lineData[2], out child))
                        {
                            string name = null;
                            string macAddress;
                            if (connectionAddresses.TryGetValue(child, out macAddress))
                                name = GetDongleDescriptor(macAddress);
                            else if (pendingSensor != null)
                            {
                                name = pendingSensor.Name;
                                macAddress = pendingSensor.AddressNoBrackets;
                            }

                            if (name != null)
                            {
                                string reason = lineData[4];
                                // A timeout clears the in-flight flag, so the next TryStartSearch
                                // can try again at once.
                                if (reason == "ERROR_TIMEOUT")
                                    pairingInProgress = false;

                                else if (reason == "ERROR_LINK_DISCONNECT" || reason == "ERROR_NOT_PAIRED_WITH_THIS_DEVICE")
                                    GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, "The device has disconnected", GetAddress());

                                else if (reason == "ERROR_CANT_CONNECT" || reason == "ERROR_CONNECTION_FAILED")
                                {
                                    // Failures are counted only while no link exists. From the 4th
                                    // failure in a row a poll is sent, and on the 10th the counter
                                    // resets and the dongle is reset through StopScan(true);
                                    // failures 4 to 9 each send a poll.
                                    if (GetConnectionCount() == 0)
                                    {
                                        int connectionCount = Interlocked.Increment(ref connectFailureCount);

                                        if (connectionCount >= 4)
                                        {
                                            if (connectionCount >= 10)
                                            {
                                                Interlocked.Exchange(ref connectFailureCount, 0);
                                                GetDongleManager().CreateConnectionDiagnosticsEntry(GetAddress() + " [Connection]", SemConnectionDiagnosticsStatus.All, "Repeated connection failure to available device - cycling RFCOMM and trying again");

                                                if (!StopScan(true))
                                                    Disconnect(true);
                                            }
                                            else
                                                StopScan(false);
                                        }
                                    }
                                    // The pending device is forgotten whether or not the failure
                                    // was counted.
                                    pendingSensor = null;
                                    GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, "Repeated connection failure to available device - retry", GetAddress());
                                }
                                else if (reason == "ERROR_MOBILE_IN_USE")
                                {
                                    // The dongle reported the device busy, so the id is dropped
                                    // without sending RE.
                                    RemoveConnection(child, false);
                                    GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.All, "Device busy", GetAddress());
                                }
                                else if (reason == "ERROR_INSUFFICIENT_HANDSHAKE_STATE")
                                    GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, "Pairing occurrence possible", GetAddress());

                                else if (reason == "<Other reason>")
                                {
                                    GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, "<Other notice>", GetAddress());
                                    SendCommand("<Other command>");
                                }

                                else if (reason == "ERROR_PIN_MISSING_OR_INVALID")
                                {
                                    pairingInProgress = true;
                                    GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, "Pairing failed - will retry", GetAddress());
                                }

                                else if (lineData.Length == 6)
                                {
                                    // Six fields carry a detail code in the sixth. For an RF
                                    // connection failure, or a code containing the in-use marker,
                                    // an unpair command is sent when an address is known.
                                    if (lineData[5] == @"ERR_RF_TIMEOUT")
                                        GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, "Failed to connect - out of range?", GetAddress());
                                    else if (lineData[5].EndsWith("ERR_RF_CONNECTION_FAILED"))
                                    {
                                        GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, "Failed to connect to device - already paired?", GetAddress());
                                        if (!string.IsNullOrWhiteSpace(macAddress))
                                            SendCommand(@"OK:,UT:," + macAddress);
                                    }
                                    else
                                    {
                                        GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, @"Device reported reason " + lineData[5], GetAddress());
                                        if (lineData[5].Contains("ERR_CSR_IN_USE"))
                                        {
                                            GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, @"ERROR_CSR_IN_USE detected - trying to unpair", GetAddress());
                                            if (!string.IsNullOrWhiteSpace(macAddress))
                                                SendCommand(@"OK:,UT:," + macAddress);
                                        }
                                    }
                                }
                                else
                                    GetDongleManager().CreateConnectionDiagnosticsEntry(name, SemConnectionDiagnosticsStatus.Information, "[FRM-UI Event] failure reason: " + reason, GetAddress());
                            }
                        }
                    }
                }
                else if (line.StartsWith(@"EV:,ACLCONNECTED,"))
                {
                    // The twelfth field is the link id and the eleventh the address; an id that is
                    // already mapped keeps its existing address.
                    string[] lineData = line.Split(fieldSeparators);
                    if (lineData.Length > 11)
                    {
                        byte child;
                        if (byte.TryParse(lineData[11], out child))
                        {
                            if (!connectionAddresses.ContainsKey(child))
                            {
                                string serial = lineData[10].ToUpperInvariant();
                                connectionAddresses[child] = serial;
                                GetDongleManager().CreateConnectionDiagnosticsEntry(GetDongleDescriptor(serial), SemConnectionDiagnosticsStatus.Success, "Connected to E4 device, waiting for handshake", GetAddress());
                            }
                        }
                    }
                }
            }
            // The handler was read before parsing, so a handler added while the lines were being
            // handled does not get this frame.
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Naming comes from the manager and is used for every diagnostics entry keyed by an
        /// address.
        /// </summary>
        private string GetDongleDescriptor(string macAddress)
        {
            return GetDongleManager().GetDeviceName(macAddress);
        }

        /// <summary>
        /// Sends a poll command and, when forced, resets the device through a local copy of port,
        /// so a close that clears the field cannot null it between the check and the call. Returns
        /// true in every case.
        /// </summary>
        internal bool StopScan(bool forceBluetoothCycling)
        {
            SendCommand(@"Polling for device connection");

            if (forceBluetoothCycling)
            {
                UsbSerialPort to = port;
                if (to != null)
                    to.ResetDevice();
            }
            return true;
        }

        /// <summary>
        /// Decides whether to start a connect attempt. When a command is in flight it returns true
        /// at once without trying. Otherwise its result tells whether recent traffic was light, and
        /// it may send one connect command.
        /// </summary>
        internal bool TryStartSearch()
        {
            if (pairingInProgress)
            {
                pairingInProgress = false;
                return true;
            }

            pendingSensor = null;
            // Reading and zeroing the byte count in one step starts a new window, and the largest
            // of this window and the two before it is used. Windows of 12 000, 20 000 and 8 000
            // give 20 000.
            long newValue = Interlocked.Exchange(ref bytesReceived, 0);
            long minCOM = Math.Max(newValue, Math.Max(previousBytesReceived, olderBytesReceived));
            olderBytesReceived = previousBytesReceived;
            previousBytesReceived = newValue;

            // No attempt while a scan is running.
            if (scanDeadline.HasValue)
                return false;

            // None either when any of the three windows went over 29 000 bytes.
            if (minCOM > 29000)
                return false;

            // Below 15 000 bytes a connect may go ahead at once. From 15 000 to 29 000 only every
            // fifth such call goes ahead; at 20 000 the first four calls return false and the
            // fifth continues.
            bool minPair = minCOM < 15000;

            if (!minPair)
            {
                slowPollCount++;
                if (slowPollCount <= 4)
                    return false;
            }

            slowPollCount = 0;

            // No new connect once seven addresses are mapped.
            if (connectionAddresses.Count == 7)
                return false;

            pendingSensor = GetDongleManager().GetNextDeviceDescriptor();
            if (pendingSensor != null)
            {
                // More than four attempts without a connect reply or closed-link event reset the
                // dongle, and this round sends no connect.
                if (Interlocked.Increment(ref connectAttemptCount) > 4)
                {
                    pendingSensor = null;
                    connectAttemptCount = 0;
                    GetDongleManager().CreateConnectionDiagnosticsEntry(GetAddress() + " [Connection]", SemConnectionDiagnosticsStatus.All, "Connecting soon to preconfigured first pairing response");
                    if (!StopScan(true))
                        Disconnect(true);
                    return minPair;
                }
                pairingInProgress = true;
                // The connect command uses the address without brackets; its reply or a BTCLOSED
                // event resets the attempt counter.
                SendCommand(@"AT+BTCONNECT=" + pendingSensor.AddressNoBrackets + @",0001,1101,0,0,BASIC");
                GetDongleManager().CreateConnectionDiagnosticsEntry(pendingSensor.Name, SemConnectionDiagnosticsStatus.Failure, "Will attempt to connect to last known device", GetAddress());
            }
            return minPair;
        }

        /// <summary>
        /// Returns a snapshot of the mapped addresses in upper case, not device names.
        /// </summary>
        internal List<string> GetSensorNames()
        {
            return L.Enumerable.ToList(connectionAddresses.Values);
        }

        internal void ScheduleScan(byte count)
        {
            // count is capped at 48, and the deadline is twice the count plus 30 seconds from now
            // in UTC: 10 gives 50 s, and 200 is capped to 48, giving 126 s. If no completion
            // arrives by then, the timer ends the scan.
            if (count > 48)
                count = 48;
            scanDeadline = new DateTime?(DateTime.UtcNow.AddSeconds(count * 2 + 30));
            SendCommand(@"SS," + count.ToString());
        }

        /// <summary>
        /// Raises sensorInfo with a new args object for each device found.
        /// </summary>
        private void ProcessResponse(LanratiaBluetoothSensorInfo descriptor)
        {
            EventHandler<LanratiaBluetoothInfoEventArgs> handler = sensorInfo;
            if (handler != null)
            {
                LanratiaBluetoothInfoEventArgs args = new LanratiaBluetoothInfoEventArgs(descriptor);

                handler(this, args);
            }
        }

        /// <summary>
        /// The deadline is cleared before raising, which lifts the block on TryStartSearch and
        /// stops the timer from raising it again.
        /// </summary>
        private void RaiseScanCompleted()
        {
            scanDeadline = null;
            EventHandler handler = scanCompleted;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public void AddSensorInfoHandler(EventHandler<LanratiaBluetoothInfoEventArgs> value)
        {
            EventHandler<LanratiaBluetoothInfoEventArgs> handler = sensorInfo;
            EventHandler<LanratiaBluetoothInfoEventArgs> oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler<LanratiaBluetoothInfoEventArgs> newHandler = (EventHandler<LanratiaBluetoothInfoEventArgs>)Delegate.Combine(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler<LanratiaBluetoothInfoEventArgs>>(ref sensorInfo, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        public void RemoveSensorInfoHandler(EventHandler<LanratiaBluetoothInfoEventArgs> value)
        {
            EventHandler<LanratiaBluetoothInfoEventArgs> handler = sensorInfo;
            EventHandler<LanratiaBluetoothInfoEventArgs> oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler<LanratiaBluetoothInfoEventArgs> newHandler = (EventHandler<LanratiaBluetoothInfoEventArgs>)Delegate.Remove(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler<LanratiaBluetoothInfoEventArgs>>(ref sensorInfo, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        public void AddScanCompletedHandler(EventHandler value)
        {
            EventHandler handler = scanCompleted;
            EventHandler oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler newHandler = (EventHandler)Delegate.Combine(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler>(ref scanCompleted, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        public void RemoveScanCompletedHandler(EventHandler value)
        {
            EventHandler handler = scanCompleted;
            EventHandler oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler newHandler = (EventHandler)Delegate.Remove(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler>(ref scanCompleted, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        /// <summary>
        /// Both events fire only on a real change, which also restarts the timer's enumeration
        /// clock. The previous state is read before the field is written. The second event is not
        /// raised if a deviceStateChanged handler marks the args pending.
        /// </summary>
        private void SetDeviceConnectionState(SemDeviceConnectionState value)
        {
            SemDeviceConnectionState oldState;
            ConnectionStateArgs args;
            bool stateChangedNow = GetState() != value;

            oldState = GetState();
            args = new ConnectionStateArgs();
            args.SetPreviousState(oldState);
            args.SetCurrentState(value);
            args.SetIsPending(false);
            SetConnectionState(value);
            if (stateChangedNow)
            {
                stateChangedTick = Environment.TickCount;
                EventHandler<ConnectionStateArgs> handler = deviceStateChanged;
                if (handler != null)
                    handler(this, args);
                EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> handler2 = stateChanged;
                if (handler2 != null && !args.GetIsPending())
                    handler2(this, new Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs() { PreviousState = oldState, State = value });
                if (value == SemDeviceConnectionState.Closed)
                    Disconnect(false);
            }
        }

        public SemDeviceConnectionState GetState()
        {
            return connectionState;
        }

        private void SetConnectionState(SemDeviceConnectionState value)
        {
            connectionState = value;
        }

        /// <summary>
        /// Subscribers here get the previous and new state only for changes not marked pending.
        /// </summary>
        public void AddStateChangedHandler(EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> value)
        {
            EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> handler = stateChanged;
            EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> newHandler = (EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs>)Delegate.Combine(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs>>(ref stateChanged, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        public void RemoveStateChangedHandler(EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> value)
        {
            EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> handler = stateChanged;
            EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs> newHandler = (EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs>)Delegate.Remove(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler<Lanratia.DongleExtension.WrapDeviceConnectionStateChangedEventArgs>>(ref stateChanged, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        internal void AddDeviceStateHandler(EventHandler<ConnectionStateArgs> value)
        {
            EventHandler<ConnectionStateArgs> handler = deviceStateChanged;
            EventHandler<ConnectionStateArgs> oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler<ConnectionStateArgs> newHandler = (EventHandler<ConnectionStateArgs>)Delegate.Combine(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler<ConnectionStateArgs>>(ref deviceStateChanged, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        internal void RemoveDeviceStateHandler(EventHandler<ConnectionStateArgs> value)
        {
            EventHandler<ConnectionStateArgs> handler = deviceStateChanged;
            EventHandler<ConnectionStateArgs> oldHandler;
            do
            {
                oldHandler = handler;
                EventHandler<ConnectionStateArgs> newHandler = (EventHandler<ConnectionStateArgs>)Delegate.Remove(oldHandler, value);
                handler = Interlocked.CompareExchange<EventHandler<ConnectionStateArgs>>(ref deviceStateChanged, newHandler, oldHandler);
            } while (handler != oldHandler);
        }

        /// <summary>
        /// Holds the device chosen by the last TryStartSearch until the next call or a
        /// connect-failure event clears it.
        /// </summary>
        internal LanratiaBluetoothSensorInfo GetPendingSensor()
        {
            return pendingSensor;
        }
    }
}
