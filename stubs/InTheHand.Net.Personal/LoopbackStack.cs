// Stand-in for the Bluetooth stack under 32feet.NET: not a type of that library, but the stand-in's own
// loopback "radio". RFCOMM is carried over TCP on 127.0.0.1, and the remote device (stubs/ua767Monitor)
// reaches the host's pairing handlers and service records through this class.
using System;
using System.Collections.Generic;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public static class LoopbackStack
    {
        public const string PortVariable = "BLUETOOTH_STUB_PORT";
        public const string RadiosVariable = "BLUETOOTH_STUB_RADIOS";
        public const int DefaultPort = 47670;

        static EventHandler<BluetoothWin32AuthenticationEventArgs> pairingHandler;
        static readonly List<ServiceRecord> records = new List<ServiceRecord>();

        // The TCP port that stands for the RFCOMM channel.
        public static int Port
        {
            get
            {
                int port;
                return int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out port) ? port : DefaultPort;
            }
        }

        // The software stack of each radio present, in order; one Microsoft radio when unset, none when "none".
        public static string[] RadioStacks
        {
            get
            {
                string stacks = Environment.GetEnvironmentVariable(RadiosVariable);
                if (stacks == "none") return new string[0];
                return (string.IsNullOrEmpty(stacks) ? "Microsoft" : stacks).Split(',');
            }
        }

        // The handler registered last answers the pairing requests.
        internal static void SetPairingHandler(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
            pairingHandler = handler;
        }

        // A remote device asks to pair, and reads back the Pin or Confirm that the handler set.
        public static BluetoothWin32AuthenticationEventArgs RequestPairing(BluetoothDeviceInfo device, BluetoothAuthenticationMethod method)
        {
            BluetoothWin32AuthenticationEventArgs args = new BluetoothWin32AuthenticationEventArgs(device, method);
            EventHandler<BluetoothWin32AuthenticationEventArgs> handler = pairingHandler;
            if (handler != null) handler(null, args);
            return args;
        }

        internal static void Publish(ServiceRecord record, bool on)
        {
            lock (records)
            {
                if (on) records.Add(record);
                else records.Remove(record);
            }
        }

        // The service classes that the started listeners advertise, as an SDP search would find them.
        public static List<Guid> AdvertisedServiceClasses()
        {
            List<Guid> classes = new List<Guid>();
            lock (records)
            {
                foreach (ServiceRecord record in records) classes.AddRange(record.ServiceClasses);
            }
            return classes;
        }
    }
}
