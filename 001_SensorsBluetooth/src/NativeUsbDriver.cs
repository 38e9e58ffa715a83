/*
 * Exposes part of a native USB-to-serial library through IUsbDriver by P/Invoke. Each public
 * method forwards to one imported function and returns its UsbStatus unchanged, so failures show
 * up only as status values, not exceptions. Open keeps the handle the native call returns, and the
 * per-device methods that follow pass that stored handle, so Open has to succeed before them.
 * Close clears the handle only when the native close reports success. Counting devices, reading a
 * product string by index and the timeout calls take no handle and can run before Open.
 * UsbSerialPort's reader thread opens this driver when UsbDeviceDriver fails to open the device.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Sensors.Bluetooth
{
	internal sealed class NativeUsbDriver : IUsbDriver
	{
		/// <summary>
		/// Each import binds to the export named in EntryPoint and returns the library's status
		/// code as UsbStatus; ref parameters are filled in by the native side.
		/// </summary>
		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_GetNumDevices")]
		private static extern UsbStatus SI_GetNumDevices(ref uint numDevices);

		/// <summary>
		/// The StringBuilder is marshalled as a writable buffer, so its capacity bounds the text
		/// that can come back; GetDeviceNames supplies 256.
		/// </summary>
		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_GetProductString")]
		private static extern UsbStatus SI_GetProductString(uint deviceIndex, StringBuilder productString, ProductStringOption options);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_Open")]
		private static extern UsbStatus SI_Open(uint deviceIndex, ref IntPtr handle);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_Close")]
		private static extern UsbStatus SI_Close(IntPtr handle);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_ResetDevice")]
		private static extern UsbStatus SI_ResetDevice(IntPtr handle);

		/// <summary>
		/// The overlapped argument is passed through, and the callers pass IntPtr.Zero.
		/// bytesReturned carries the count actually read, which the caller must use instead of
		/// bytesToRead.
		/// </summary>
		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_Read")]
		private static extern UsbStatus SI_Read(IntPtr handle, byte[] buffer, uint bytesToRead, ref uint bytesReturned, IntPtr overlapped);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_Write")]
		private static extern UsbStatus SI_Write(IntPtr handle, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_DeviceIOControl")]
		private static extern UsbStatus SI_DeviceIOControl(IntPtr handle, uint ioControlCode, byte[] inBuffer, uint bytesToRead, byte[] outBuffer, uint bytesToWrite, ref uint bytesSucceeded);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_FlushBuffers")]
		private static extern UsbStatus SI_FlushBuffers(IntPtr handle, byte flushTransmit, byte flushReceive);

		/// <summary>
		/// Timeouts take no handle, so they are not tied to one opened device and can be set before
		/// any Open.
		/// </summary>
		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_SetTimeouts")]
		private static extern UsbStatus SI_SetTimeouts(uint readTimeout, uint writeTimeout);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_GetTimeouts")]
		private static extern UsbStatus SI_GetTimeouts(ref uint readTimeout, ref uint writeTimeout);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_CheckRXQueue")]
		private static extern UsbStatus SI_CheckRXQueue(IntPtr handle, ref uint numBytesInQueue, ref RxQueueStatus queueStatus);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_SetBaudRate")]
		private static extern UsbStatus SI_SetBaudRate(IntPtr handle, uint baudRate);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_SetBaudDivisor")]
		private static extern UsbStatus SI_SetBaudDivisor(IntPtr handle, ushort baudDivisor);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_SetLineControl")]
		private static extern UsbStatus SI_SetLineControl(IntPtr handle, ushort lineControl);

		/// <summary>
		/// Takes one FlowControlSetting per line plus a flag for XON/XOFF software flow control;
		/// the values are passed through as given.
		/// </summary>
		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_SetFlowControl")]
		private static extern UsbStatus SI_SetFlowControl(IntPtr handle, FlowControlSetting cts, FlowControlSetting rts, FlowControlSetting dtr, FlowControlSetting dsr, FlowControlSetting dcd, bool xonXoff);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_GetModemStatus")]
		private static extern UsbStatus SI_GetModemStatus(IntPtr handle, ref byte modemStatus);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_SetBreak")]
		private static extern UsbStatus SI_SetBreak(IntPtr handle, ushort breakState);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_ReadLatch")]
		private static extern UsbStatus SI_ReadLatch(IntPtr handle, ref GpioLatch latch);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_WriteLatch")]
		private static extern UsbStatus SI_WriteLatch(IntPtr handle, GpioLatch mask, GpioLatch latch);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_GetPartNumber")]
		private static extern UsbStatus SI_GetPartNumber(IntPtr handle, ref PartNumber partNumber);

		/// <summary>
		/// length travels as a byte by reference, so the count it carries fits in 0 to 255;
		/// UsbSerialPort passes a 256-byte array.
		/// </summary>
		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_GetDeviceProductString")]
		private static extern UsbStatus SI_GetDeviceProductString(IntPtr handle, byte[] productString, ref byte length, bool convertToAscii);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_GetDLLVersion")]
		private static extern UsbStatus SI_GetDLLVersion(ref uint highVersion, ref uint lowVersion);

		[DllImport("SiUSBXp3.dll", EntryPoint = "SI_GetDriverVersion")]
		private static extern UsbStatus SI_GetDriverVersion(ref uint highVersion, ref uint lowVersion);

		public UsbStatus GetNumDevices(ref uint numDevices)
		{
			return NativeUsbDriver.SI_GetNumDevices(ref numDevices);
		}

		public UsbStatus GetProductString(uint deviceIndex, StringBuilder productString, ProductStringOption options)
		{
			return NativeUsbDriver.SI_GetProductString(deviceIndex, productString, options);
		}

		/// <summary>
		/// The handle is written to both the caller's ref argument and the field even when the
		/// status is a failure, so a failed Open can leave a non-zero stored handle. ReadLoop
		/// checks both status and handle, and closes a non-zero handle after a failed open.
		/// </summary>
		public UsbStatus Open(uint deviceIndex, ref IntPtr handle)
		{
			UsbStatus status = NativeUsbDriver.SI_Open(deviceIndex, ref handle);
			this.handle = handle;
			return status;
		}

		/// <summary>
		/// The field is cleared only on success, so after a failed close the handle is kept and a
		/// second Close retries it, which ReadLoop does once.
		/// </summary>
		public UsbStatus Close()
		{
			UsbStatus status = NativeUsbDriver.SI_Close(this.handle);
			if (status == UsbStatus.TORSANO_SUCCESS)
			{
				this.handle = IntPtr.Zero;
			}
			return status;
		}

		public UsbStatus ResetDevice()
		{
			return NativeUsbDriver.SI_ResetDevice(this.handle);
		}

		public UsbStatus Read(byte[] buffer, uint bytesToRead, ref uint bytesReturned, IntPtr overlapped)
		{
			return NativeUsbDriver.SI_Read(this.handle, buffer, bytesToRead, ref bytesReturned, overlapped);
		}

		public UsbStatus Write(byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped)
		{
			return NativeUsbDriver.SI_Write(this.handle, buffer, bytesToWrite, ref bytesWritten, overlapped);
		}

		public UsbStatus FlushBuffers(byte flushTransmit, byte flushReceive)
		{
			return NativeUsbDriver.SI_FlushBuffers(this.handle, flushTransmit, flushReceive);
		}

		public UsbStatus SetTimeouts(uint readTimeout, uint writeTimeout)
		{
			return NativeUsbDriver.SI_SetTimeouts(readTimeout, writeTimeout);
		}

		public UsbStatus GetTimeouts(ref uint readTimeout, ref uint writeTimeout)
		{
			return NativeUsbDriver.SI_GetTimeouts(ref readTimeout, ref writeTimeout);
		}

		public UsbStatus CheckRxQueue(ref uint numBytesInQueue, ref RxQueueStatus queueStatus)
		{
			return NativeUsbDriver.SI_CheckRXQueue(this.handle, ref numBytesInQueue, ref queueStatus);
		}

		public UsbStatus SetBaudRate(uint baudRate)
		{
			return NativeUsbDriver.SI_SetBaudRate(this.handle, baudRate);
		}

		public UsbStatus SetLineControl(ushort lineControl)
		{
			return NativeUsbDriver.SI_SetLineControl(this.handle, lineControl);
		}

		public UsbStatus SetFlowControl(FlowControlSetting cts, FlowControlSetting rts, FlowControlSetting dtr, FlowControlSetting dsr, FlowControlSetting dcd, bool xonXoff)
		{
			return NativeUsbDriver.SI_SetFlowControl(this.handle, cts, rts, dtr, dsr, dcd, xonXoff);
		}

		public UsbStatus GetModemStatus(ref byte modemStatus)
		{
			return NativeUsbDriver.SI_GetModemStatus(this.handle, ref modemStatus);
		}

		public UsbStatus GetDeviceProductString(byte[] productString, ref byte length, bool convertToAscii)
		{
			return NativeUsbDriver.SI_GetDeviceProductString(this.handle, productString, ref length, convertToAscii);
		}

		/// <summary>
		/// Zero until Open runs and again after a successful Close; methods called in those states
		/// pass a zero handle to the native library.
		/// </summary>
		private IntPtr handle = IntPtr.Zero;
	}
}
