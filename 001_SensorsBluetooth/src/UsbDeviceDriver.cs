/*
 * Wraps the SiUSBXp.dll native USB functions behind IUsbDriver, so callers reach one device
 * through an instance instead of passing a handle on every call. Open stores the handle the native
 * call returns, and each per-device wrapper after it (reset, read, write, flush, queue check, line
 * settings, modem status, product string) passes that stored handle to its native counterpart.
 * Close clears the handle only when the native close returns status 0. Device enumeration and the
 * timeout calls take no handle and so do not depend on Open. Each wrapper returns the native
 * UsbStatus unchanged, leaving error handling to the caller.
 */
namespace Sensors.Bluetooth
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    internal sealed class UsbDeviceDriver : IUsbDriver
    {
        /// <summary>
        /// Every entry point is bound with StdCall and ANSI marshaling, and SetLastError is false,
        /// so Marshal.GetLastWin32Error carries nothing from these calls; failure shows only in the
        /// returned UsbStatus.
        /// </summary>
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        public static extern UsbStatus SI_GetNumDevices(ref uint numDevices);
        /// <summary>
        /// A StringBuilder is marshaled as a writable buffer sized by its Capacity, so a caller
        /// must set enough capacity before the call for the native side to fill it in place.
        /// </summary>
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        public static extern UsbStatus SI_GetProductString(uint deviceNum, StringBuilder productString, ProductStringOption options);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_Open(uint deviceNum, ref IntPtr deviceHandle);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_Close(IntPtr deviceHandle);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_ResetDevice(IntPtr deviceHandle);
        /// <summary>
        /// A byte[] is blittable, so it is pinned and the native read writes straight into the
        /// caller's array; bytesReturned, not bytesToRead, gives the count of valid bytes
        /// afterwards.
        /// </summary>
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_Read(IntPtr deviceHandle, byte[] buffer, uint bytesToRead, ref uint bytesReturned, IntPtr overlapped);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_Write(IntPtr deviceHandle, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_DeviceIOControl(IntPtr deviceHandle, uint ioControlCode, byte[] inBuffer, uint bytesToRead, byte[] outBuffer, uint bytesToWrite, ref uint bytesSucceeded);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_FlushBuffers(IntPtr deviceHandle, byte flushTransmit, byte flushReceive);
        /// <summary>
        /// Neither timeout call takes a device handle, so they do not act through the handle this
        /// instance holds and can be used before Open.
        /// </summary>
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        public static extern UsbStatus SI_SetTimeouts(uint readTimeout, uint writeTimeout);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        public static extern UsbStatus SI_GetTimeouts(ref uint readTimeout, ref uint writeTimeout);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_CheckRXQueue(IntPtr deviceHandle, ref uint numBytesInQueue, ref RxQueueStatus queueStatus);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_SetBaudRate(IntPtr deviceHandle, uint baudRate);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_SetBaudDivisor(IntPtr deviceHandle, ushort baudDivisor);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_SetLineControl(IntPtr deviceHandle, ushort lineControl);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_SetFlowControl(IntPtr deviceHandle, FlowControlSetting ctsMaskCode, FlowControlSetting rtsMaskCode, FlowControlSetting dtrMaskCode, FlowControlSetting dsrMaskCode, FlowControlSetting dcdMaskCode, bool flowXonXoff);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_GetModemStatus(IntPtr deviceHandle, ref byte modemStatus);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_SetBreak(IntPtr deviceHandle, ushort breakState);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_ReadLatch(IntPtr deviceHandle, ref GpioLatch latch);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_WriteLatch(IntPtr deviceHandle, GpioLatch mask, GpioLatch latch);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_GetPartNumber(IntPtr deviceHandle, ref PartNumber partNumber);
        /// <summary>
        /// The length travels as a ref byte, so the size passed in and reported back is limited to
        /// 0 to 255.
        /// </summary>
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_GetDeviceProductString(IntPtr deviceHandle, byte[] product, ref byte length, bool convertToAscii);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_GetDLLVersion(ref uint highVersion, ref uint lowVersion);
        [DllImport("SiUSBXp.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall, SetLastError=false)]
        private static extern UsbStatus SI_GetDriverVersion(ref uint highVersion, ref uint lowVersion);

        /// <summary>
        /// Handle of the device this instance opened: IntPtr.Zero until Open and again after a
        /// Close that returns 0. Per-device wrappers pass it as is, even when it is zero.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// Count and product string are looked up by device index rather than by handle, so they
        /// work with no device open; the same index is what Open takes.
        /// </summary>
        public UsbStatus GetNumDevices(ref uint numDevices) { return SI_GetNumDevices(ref numDevices); }
        public UsbStatus GetProductString(uint deviceNum, StringBuilder productString, ProductStringOption options) { return SI_GetProductString(deviceNum, productString, options); }
        /// <summary>
        /// The returned handle is stored whatever status comes back, so after a failed open the
        /// field holds whatever the native call left in deviceHandle. Calling Open again replaces
        /// the stored handle without closing the earlier one, so later calls and Close act only on
        /// the latest.
        /// </summary>
        public UsbStatus Open(uint deviceNum, ref IntPtr deviceHandle) { UsbStatus status = SI_Open(deviceNum, ref deviceHandle); handle = deviceHandle; return status; }
        /// <summary>
        /// Only status 0 counts as success here; on any other status the handle stays stored, so
        /// the instance still points at the same device.
        /// </summary>
        public UsbStatus Close() { UsbStatus status = SI_Close(handle); if (status == 0) { handle = IntPtr.Zero; } return status; }
        public UsbStatus ResetDevice() { return SI_ResetDevice(handle); }
        /// <summary>
        /// The overlapped pointer is forwarded unchanged; the count of bytes actually moved comes
        /// back through the ref argument.
        /// </summary>
        public UsbStatus Read(byte[] buffer, uint bytesToRead, ref uint bytesReturned, IntPtr overlapped) { return SI_Read(handle, buffer, bytesToRead, ref bytesReturned, overlapped); }
        public UsbStatus Write(byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped) { return SI_Write(handle, buffer, bytesToWrite, ref bytesWritten, overlapped); }
        public UsbStatus FlushBuffers(byte flushTransmit, byte flushReceive) { return SI_FlushBuffers(handle, flushTransmit, flushReceive); }
        public UsbStatus SetTimeouts(uint readTimeout, uint writeTimeout) { return SI_SetTimeouts(readTimeout, writeTimeout); }
        public UsbStatus GetTimeouts(ref uint readTimeout, ref uint writeTimeout) { return SI_GetTimeouts(ref readTimeout, ref writeTimeout); }
        public UsbStatus CheckRxQueue(ref uint numBytesInQueue, ref RxQueueStatus queueStatus) { return SI_CheckRXQueue(handle, ref numBytesInQueue, ref queueStatus); }
        public UsbStatus SetBaudRate(uint baudRate) { return SI_SetBaudRate(handle, baudRate); }
        public UsbStatus SetLineControl(ushort lineControl) { return SI_SetLineControl(handle, lineControl); }
        /// <summary>
        /// The five per-signal settings and the XON/XOFF flag are forwarded in the same order the
        /// native function declares them.
        /// </summary>
        public UsbStatus SetFlowControl(FlowControlSetting ctsMaskCode, FlowControlSetting rtsMaskCode, FlowControlSetting dtrMaskCode, FlowControlSetting dsrMaskCode, FlowControlSetting dcdMaskCode, bool flowXonXoff) { return SI_SetFlowControl(handle, ctsMaskCode, rtsMaskCode, dtrMaskCode, dsrMaskCode, dcdMaskCode, flowXonXoff); }
        public UsbStatus GetModemStatus(ref byte modemStatus) { return SI_GetModemStatus(handle, ref modemStatus); }
        public UsbStatus GetDeviceProductString(byte[] product, ref byte length, bool convertToAscii) { return SI_GetDeviceProductString(handle, product, ref length, convertToAscii); }
    }
}
