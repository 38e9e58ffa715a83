/*
 * Carries a connection-state change as event data: the current and previous device state plus a
 * pending flag, each kept in a private field behind a get/set method pair that stores any value
 * without checks.
 */
namespace Sensors.Bluetooth
{
    using System;
    using SemParserLibrary;

    internal sealed class ConnectionStateArgs : EventArgs
    {
        private SemDeviceConnectionState currentState;
        private SemDeviceConnectionState previousState;
        private bool isPending;

        public SemDeviceConnectionState GetCurrentState() { return currentState; }
        public void SetCurrentState(SemDeviceConnectionState value) { currentState = value; }

        public SemDeviceConnectionState GetPreviousState() { return previousState; }
        public void SetPreviousState(SemDeviceConnectionState value) { previousState = value; }

        public bool GetIsPending() { return isPending; }
        public void SetIsPending(bool value) { isPending = value; }
    }
}
