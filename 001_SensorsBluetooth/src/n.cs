/*
 * Declares the contracts the Bluetooth sensor code works against. IUsbDriver lists USB operations
 * with the device handle kept inside the implementation. The session interfaces let a provider
 * hand out a session that reports whether it is active, yields a value and can be released;
 * IValueSource adds status notification and a typed value.
 */
namespace Sensors.Bluetooth
{
    using System;
    using System.Text;

    /// <summary>
    /// Methods acting on an open device take no handle, so an implementation must hold it between
    /// Open and Close.
    /// </summary>
    internal interface IUsbDriver
    {
        UsbStatus GetNumDevices(ref uint numDevices);
        UsbStatus GetProductString(uint deviceNum, StringBuilder productString, ProductStringOption options);
        UsbStatus Open(uint deviceNum, ref IntPtr deviceHandle);
        UsbStatus Close();
        UsbStatus ResetDevice();
        UsbStatus Read(byte[] buffer, uint bytesToRead, ref uint bytesReturned, IntPtr overlapped);
        UsbStatus Write(byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);
        UsbStatus FlushBuffers(byte flushTransmit, byte flushReceive);
        UsbStatus SetTimeouts(uint readTimeout, uint writeTimeout);
        UsbStatus GetTimeouts(ref uint readTimeout, ref uint writeTimeout);
        UsbStatus CheckRxQueue(ref uint numBytesInQueue, ref RxQueueStatus queueStatus);
        UsbStatus SetBaudRate(uint baudRate);
        UsbStatus SetLineControl(ushort lineControl);
        UsbStatus SetFlowControl(FlowControlSetting ctsMaskCode, FlowControlSetting rtsMaskCode, FlowControlSetting dtrMaskCode, FlowControlSetting dsrMaskCode, FlowControlSetting dcdMaskCode, bool flowXonXoff);
        UsbStatus GetModemStatus(ref byte modemStatus);
        UsbStatus GetDeviceProductString(byte[] product, ref byte length, bool convertToAscii);
    }
    internal interface IDeviceSession
    {
        bool IsActive();
        object GetValueObject();
        void Release();
    }
    internal interface IStatusSink
    {
        void Notify();
    }
    internal interface ISessionProvider
    {
        IDeviceSession GetSession();
    }
    internal interface ITypedSessionProvider<T0> : ISessionProvider
    {
        /// <summary>
        /// Hides the untyped GetSession with one returning the typed session; since
        /// IValueSource&lt;T0&gt; extends IDeviceSession, the same object can serve both.
        /// </summary>
        new IValueSource<T0> GetSession();
    }
}
