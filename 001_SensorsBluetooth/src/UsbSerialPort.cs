/*
 * Presents a USB-to-serial device as a serial port, with all device access done on one dedicated
 * reader thread. The constructor queues the line settings and starts that thread. The thread opens
 * the device, then alternates between short-timeout reads and running the driver actions that
 * other threads have queued. Received bytes go into a cyclic buffer that callers drain with
 * ReadBytes, and a data-received callback is posted to the creating thread's context. Stopping is
 * a flag: the loop exits, runs what is still queued, closes the handle and posts the closed
 * callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using SemParserLibrary;
using Sensors.Bluetooth;

namespace Sensors.Bluetooth
{
	internal sealed class UsbSerialPort : IDisposable
	{
		private string portName;

		private uint deviceIndex;

		private Thread readerThread;

		private AsyncOperation asyncOperation;

		private SendOrPostCallback dataReceivedCallback;

		private SendOrPostCallback closedCallback;

		private uint baudRate = 9600U;

		/// <summary>
		/// Packs line settings as stop bits in bits 0-3, parity in bits 4-7 and data bits in bits
		/// 8-15; it changes only when SetLineControl succeeds.
		/// </summary>
		private ushort lineControl;

		/// <summary>
		/// Filled by caller threads and drained by the reader thread between reads; the concurrent
		/// queue keeps enqueues from several threads and the dequeue loop apart.
		/// </summary>
		private ConcurrentQueue<Action<IUsbDriver>> pendingActions = new ConcurrentQueue<Action<IUsbDriver>>();

		private volatile bool stopRequested;

		private EventHandler dataReceived;

		private EventHandler closed;

		private CyclicBuffer receiveBuffer = new CyclicBuffer(65536U);

		/// <summary>
		/// Every setter called here only enqueues, so the settings reach the device in this order
		/// once ReadLoop has opened it. SetTimeouts is the exception: it calls the static driver at
		/// once.
		/// </summary>
		private UsbSerialPort(uint deviceIndex, string portName, uint baudRate, StopBits stopBits, Parity parity, byte dataBits)
		{
			bool flag = false;
			this.deviceIndex = deviceIndex;
			this.SetPortName(portName);
			this.SetBaudRate(baudRate);
			this.SetStopBits(stopBits);
			this.SetParity(parity);
			this.SetDataBits(dataBits);
			this.SetFlowControl(default(FlowControl));
			UsbSerialPort.Timeouts timeouts = default(UsbSerialPort.Timeouts);
			timeouts.ReadTimeout = 500U;
			timeouts.WriteTimeout = 500U;
			this.SetTimeouts(timeouts);
			this.dataReceivedCallback = delegate(object state)
			{
				EventHandler eventHandler = this.dataReceived;
				if (eventHandler != null)
				{
					eventHandler(this, new EventArgs());
				}
			};
			this.closedCallback = delegate(object state)
			{
				EventHandler eventHandler = this.closed;
				if (eventHandler != null)
				{
					eventHandler(this, new EventArgs());
				}
			};
			// Created on the constructing thread, so PostToContext later runs the callbacks
			// through that thread's synchronization context, or on the thread pool if there is
			// none.
			this.asyncOperation = AsyncOperationManager.CreateOperation(this);
			this.readerThread = new Thread(new ThreadStart(this.ReadLoop));
			// flag is false, so the reader is a foreground thread and the process stays alive
			// until ReadLoop returns after a stop, a failed read or a failed open.
			this.readerThread.IsBackground = flag;
			this.readerThread.Start();
		}

		/// <summary>
		/// Returns one entry per reported device, with null for an index whose product string could
		/// not be read, so list positions stay equal to device indexes. Returns null when the count
		/// call fails or anything throws.
		/// </summary>
		public static List<string> GetDeviceNames()
		{
			try
			{
				uint num = 0U;
				if (UsbDeviceDriver.SI_GetNumDevices(ref num) == UsbStatus.TORSANO_SUCCESS)
				{
					StringBuilder stringBuilder = new StringBuilder(256);
					List<string> list = new List<string>((int)num);
					for (uint num2 = 0U; num2 < num; num2 += 1U)
					{
						if (UsbDeviceDriver.SI_GetProductString(num2, stringBuilder, default(ProductStringOption)) == UsbStatus.TORSANO_SUCCESS)
						{
							list.Add(stringBuilder.ToString());
							stringBuilder.Clear();
						}
						else
						{
							list.Add(null);
						}
					}
					return list;
				}
			}
			catch
			{
			}
			return null;
		}

		public static UsbSerialPort OpenDevice(uint deviceIndex, string portName)
		{
			return new UsbSerialPort(deviceIndex, portName, 115200U, default(StopBits), default(Parity), 8);
		}

		public string GetPortName()
		{
			return this.portName;
		}

		private void SetPortName(string portName)
		{
			this.portName = portName;
		}

		public void Dispose()
		{
			this.ReleaseResources(false);
		}

		/// <summary>
		/// Only signals the reader thread; the handle is closed by ReadLoop once it notices
		/// stopRequested, after it has run what is still queued, such as the reset.
		/// </summary>
		public void ReleaseResources(bool reset)
		{
			if (reset)
			{
				this.ResetDevice();
			}
			this.stopRequested = true;
			GC.SuppressFinalize(this);
		}

		public uint GetBaudRate()
		{
			return this.baudRate;
		}

		public void SetBaudRate(uint baudRate)
		{
			// The field is updated inside the action and only on success, so GetBaudRate never
			// reports a rate the device rejected; until the action runs it still reads 9600.
			this.pendingActions.Enqueue(new Action<IUsbDriver>(delegate(IUsbDriver driver)
			{
				if (driver.SetBaudRate(baudRate) == UsbStatus.TORSANO_SUCCESS)
				{
					this.baudRate = baudRate;
				}
			}));
		}

		public StopBits GetStopBits()
		{
			return (StopBits)(this.lineControl & 15);
		}

		public void SetStopBits(StopBits stopBits)
		{
			// newLineControl is computed when the action runs, so back-to-back setters queued
			// before any runs each keep the fields the earlier ones set.
			this.pendingActions.Enqueue(new Action<IUsbDriver>(delegate(IUsbDriver driver)
			{
				ushort newLineControl = (ushort)((int)this.lineControl & 65520 | (int)((byte)stopBits));
				if (driver.SetLineControl(newLineControl) == UsbStatus.TORSANO_SUCCESS)
				{
					this.lineControl = newLineControl;
				}
			}));
		}

		public Parity GetParity()
		{
			return (Parity)((this.lineControl & 240) >> 4);
		}

		public void SetParity(Parity parity)
		{
			this.pendingActions.Enqueue(new Action<IUsbDriver>(delegate(IUsbDriver driver)
			{
				// 65295 is 0xFF0F, so only bits 4-7 are replaced. For example, from 0x0800, parity
				// 2 gives 0x0800 | 0x20 = 0x0820, and GetParity returns (0x0820 & 0xF0) >> 4 = 2.
				ushort newLineControl = (ushort)((int)this.lineControl & 65295 | (int)((byte)parity) << 4);
				if (driver.SetLineControl(newLineControl) == UsbStatus.TORSANO_SUCCESS)
				{
					this.lineControl = newLineControl;
				}
			}));
		}

		public byte GetDataBits()
		{
			return (byte)((this.lineControl & 65280) >> 8);
		}

		public void SetDataBits(byte dataBits)
		{
			this.pendingActions.Enqueue(new Action<IUsbDriver>(delegate(IUsbDriver driver)
			{
				// 255 keeps the low byte, so stop bits and parity survive. 8 data bits shifted
				// left by 8 put 0x08 in the high byte, turning 0x0000 into 0x0800.
				ushort newLineControl = (ushort)((int)this.lineControl & 255 | (int)dataBits << 8);
				if (driver.SetLineControl(newLineControl) == UsbStatus.TORSANO_SUCCESS)
				{
					this.lineControl = newLineControl;
				}
			}));
		}

		public FlowControl GetFlowControl()
		{
			return default(FlowControl);
		}

		public void SetFlowControl(FlowControl flowControl)
		{
			this.pendingActions.Enqueue(delegate(IUsbDriver driver)
			{
				driver.SetFlowControl(FlowControlSetting.I_FLOW_CTS, FlowControlSetting.O_FLOW_RTS, FlowControlSetting.RTS_FLOW_CTL_HS, FlowControlSetting.DSR_FLOW_NONE, FlowControlSetting.DTR_FLOW_NONE, false);
			});
		}

		/// <summary>
		/// Asks the static driver directly rather than through the queue; on failure the result is
		/// the zero value, not the seeded 1000s.
		/// </summary>
		public UsbSerialPort.Timeouts GetTimeouts()
		{
			uint read = 1000U;
			uint write = 1000U;
			if (UsbDeviceDriver.SI_GetTimeouts(ref read, ref write) == UsbStatus.TORSANO_SUCCESS)
			{
				return new UsbSerialPort.Timeouts
				{
					ReadTimeout = read,
					WriteTimeout = write
				};
			}
			return default(UsbSerialPort.Timeouts);
		}

		public void SetTimeouts(UsbSerialPort.Timeouts timeouts)
		{
			UsbDeviceDriver.SI_SetTimeouts(timeouts.ReadTimeout, timeouts.WriteTimeout);
		}

		/// <summary>
		/// A length of zero queues nothing. The array is captured, not copied, so any changes the
		/// caller makes before the reader thread runs the action are what gets sent.
		/// </summary>
		public void WriteBytes(byte[] data, uint length)
		{
			if (length != 0U)
			{
				this.pendingActions.Enqueue(delegate(IUsbDriver driver)
				{
					uint offset = 0U;
					// Writes over 4096 bytes are copied out in 4096-byte chunks. The offset
					// advances by the bytes actually written, so a short write resends the rest. A
					// write that fails or reports 0 bytes ends it.
					if (length > 4096U)
					{
						byte[] chunk = new byte[4096];
						uint remaining = length;
						uint written = 0U;
						while (remaining > 0U)
						{
							// For example, 10000 bytes go out as 4096, 4096 and 1808. If a write
							// reports only 1000 of the first 4096, the next chunk starts at offset
							// 1000 with 9000 remaining.
							uint count = Math.Min(remaining, 4096U);
							Buffer.BlockCopy(data, (int)offset, chunk, 0, (int)count);
							if (driver.Write(chunk, count, ref written, IntPtr.Zero) != UsbStatus.TORSANO_SUCCESS || written == 0U)
							{
								return;
							}
							remaining -= written;
							offset += written;
						}
						return;
					}
					// Up to 4096 bytes go out straight from data in one call; offset only receives
					// the written count, and this path does not resend after a short write.
					driver.Write(data, length, ref offset, IntPtr.Zero);
				});
			}
		}

		/// <summary>
		/// Owns the driver for its whole life, so every device call after the open happens on this
		/// thread.
		/// </summary>
		private void ReadLoop()
		{
			IntPtr handle = IntPtr.Zero;
			IUsbDriver driver = new UsbDeviceDriver();
			UsbStatus status = driver.Open(this.deviceIndex, ref handle);
			// If UsbDeviceDriver fails or yields a zero handle, a half-open handle is closed and
			// NativeUsbDriver gets one try. If that also fails, the thread ends without running
			// the queue or posting the closed callback.
			if (status != UsbStatus.TORSANO_SUCCESS || handle == IntPtr.Zero)
			{
				if (handle != IntPtr.Zero)
				{
					driver.Close();
				}
				driver = new NativeUsbDriver();
				status = driver.Open(this.deviceIndex, ref handle);
				if (status != UsbStatus.TORSANO_SUCCESS || handle == IntPtr.Zero)
				{
					if (handle != IntPtr.Zero)
					{
						driver.Close();
					}
					return;
				}
			}
			byte[] array = new byte[256];
			byte length = 0;
			string expectedPortName = this.GetPortName();
			driver.GetDeviceProductString(array, ref length, true);
			if (this.GetPortName() != null && expectedPortName != this.GetPortName())
			{
				driver.Close();
				return;
			}
			driver.FlushBuffers(1, 1);
			array = new byte[8192];
			uint bytesRead = 0U;
			// With short timeouts an idle read ends with TORSANO_READ_TIMED_OUT, which the loop
			// treats like success, so it keeps reaching the queued actions and stopRequested
			// instead of blocking.
			driver.SetTimeouts(100U, 100U);
			while (!this.stopRequested)
			{
				try
				{
					status = driver.Read(array, 8192U, ref bytesRead, IntPtr.Zero);
					if (status == UsbStatus.TORSANO_SUCCESS || status == UsbStatus.TORSANO_READ_TIMED_OUT)
					{
						// Bytes read while no data-received handler is attached are dropped, not
						// buffered. An ArgumentException from the buffer write skips that chunk
						// and its notification.
						if (bytesRead > 0U && this.dataReceived != null)
						{
							try
							{
								this.receiveBuffer.WaitWrite(array, 0, bytesRead, 200);
								this.PostToContext(this.dataReceivedCallback);
							}
							catch (ArgumentException)
							{
							}
						}
					}
					else
					{
						// Any other status ends the loop, so a device error leads to the same
						// drain, close and closed callback as ReleaseResources.
						this.stopRequested = true;
					}
				}
				catch
				{
				}
				try
				{
					Action<IUsbDriver> action;
					// The stop check ends this drain early once a stop is seen; whatever is left
					// runs in the final drain after the loop.
					while (!this.stopRequested && this.pendingActions.TryDequeue(out action))
					{
						action(driver);
					}
				}
				catch
				{
				}
			}
			// What is still queued, such as the reset that ReleaseResources queues, runs before the
			// handle closes.
			try
			{
				Action<IUsbDriver> action;
				while (this.pendingActions.TryDequeue(out action))
				{
					action(driver);
				}
			}
			catch
			{
			}
			// For NativeUsbDriver a failed Close keeps the handle, so this second call retries it.
			if (driver.Close() != UsbStatus.TORSANO_SUCCESS)
			{
				driver.Close();
			}
			this.PostToContext(this.closedCallback);
		}

		private void PostToContext(SendOrPostCallback callback)
		{
			if (this.asyncOperation != null)
			{
				this.asyncOperation.Post(callback, null);
			}
		}

		public void AddDataReceivedHandler(EventHandler handler)
		{
			// Lock-free add: combine with the value read, then CompareExchange. If another thread
			// changed the field in the meantime, the returned value differs from previous and the
			// loop retries with it. The other three handler methods follow the same pattern.
			EventHandler current = this.dataReceived;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler updated = (EventHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.dataReceived, updated, previous);
			}
			while ((object)current != (object)previous);
		}

		public void RemoveDataReceivedHandler(EventHandler handler)
		{
			EventHandler current = this.dataReceived;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler updated = (EventHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.dataReceived, updated, previous);
			}
			while ((object)current != (object)previous);
		}

		public void AddClosedHandler(EventHandler handler)
		{
			EventHandler current = this.closed;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler updated = (EventHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.closed, updated, previous);
			}
			while ((object)current != (object)previous);
		}

		public void RemoveClosedHandler(EventHandler handler)
		{
			EventHandler current = this.closed;
			EventHandler previous;
			do
			{
				previous = current;
				EventHandler updated = (EventHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange<EventHandler>(ref this.closed, updated, previous);
			}
			while ((object)current != (object)previous);
		}

		public int ReadBytes(byte[] buffer, int offset, int count)
		{
			if (count > 0)
			{
				// A count of zero or less returns 0 without touching the buffer; otherwise the
				// result depends on what the reader thread has stored.
				return this.receiveBuffer.Read(buffer, offset, (uint)count);
			}
			return 0;
		}

		internal void WriteText(string text)
		{
			if (text == null)
			{
				throw new ArgumentNullException(StringLookup.fo(-1288552700));
			}
			int length = text.Length;
			if (length != 0)
			{
				byte[] bytes = Encoding.ASCII.GetBytes(text);
				this.WriteBytes(bytes, (uint)bytes.Length);
			}
		}

		public int GetBytesAvailable()
		{
			return this.receiveBuffer.BytesAvailable;
		}

		public bool IsReaderAlive()
		{
			return this.readerThread.IsAlive;
		}

		internal void ResetDevice()
		{
			this.pendingActions.Enqueue(delegate(IUsbDriver driver)
			{
				driver.ResetDevice();
			});
		}

		public struct Timeouts
		{
			public uint ReadTimeout;

			public uint WriteTimeout;
		}
	}
}
