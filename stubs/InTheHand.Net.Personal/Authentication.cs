// Stand-in for 32feet.NET's pairing types (InTheHand.Net.Bluetooth): a registered handler hears the
// pairing requests that remote devices make through LoopbackStack.RequestPairing.
using System;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public enum BluetoothAuthenticationMethod
    {
        Legacy,
        NumericComparison
    }

    public class BluetoothWin32Authentication
    {
        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
            LoopbackStack.SetPairingHandler(handler);
        }
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        internal BluetoothWin32AuthenticationEventArgs(BluetoothDeviceInfo device, BluetoothAuthenticationMethod method)
        {
            Device = device;
            AuthenticationMethod = method;
        }

        public BluetoothDeviceInfo Device { get; private set; }
        public BluetoothAuthenticationMethod AuthenticationMethod { get; private set; }
        public string Pin { get; set; }
        public bool Confirm { get; set; }
    }

    // Only the type of a field in the library.
    public class BluetoothWin32Events
    {
    }
}
