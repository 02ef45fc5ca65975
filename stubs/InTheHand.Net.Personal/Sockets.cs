// Stand-in for 32feet.NET's socket types (InTheHand.Net.Sockets): an RFCOMM listener and connection
// carried over TCP on the loopback address, at LoopbackStack.Port.
using System;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; private set; }
    }

    public class BluetoothListener
    {
        /// <summary>
        /// Every listener binds the one loopback port, so only one can be started at a time; 32feet
        /// gives each its own RFCOMM channel.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, LoopbackStack.Port);
        readonly ServiceRecord record;

        public BluetoothListener(Guid service, ServiceRecord sdpRecord)
        {
            record = sdpRecord;
        }

        /// <summary>
        /// Authenticate is only stored here; in 32feet setting it requires an authenticated link.
        /// </summary>
        public bool Authenticate { get; set; }

        public void Start()
        {
            listener.Start();
            LoopbackStack.Publish(record, true);
        }

        public void Stop()
        {
            LoopbackStack.Publish(record, false);
            listener.Stop();
        }

        public bool Pending()
        {
            return listener.Pending();
        }

        public BluetoothClient AcceptBluetoothClient()
        {
            return new BluetoothClient(listener.AcceptTcpClient());
        }

        // The callback's IAsyncResult carries the caller's state as its AsyncState.
        public IAsyncResult BeginAcceptBluetoothClient(AsyncCallback callback, object state)
        {
            return listener.BeginAcceptTcpClient(callback, state);
        }

        public BluetoothClient EndAcceptBluetoothClient(IAsyncResult asyncResult)
        {
            return new BluetoothClient(listener.EndAcceptTcpClient(asyncResult));
        }
    }

    public class BluetoothClient
    {
        readonly TcpClient client;

        internal BluetoothClient(TcpClient client)
        {
            this.client = client;
        }

        public bool Connected
        {
            get { return client.Connected; }
        }

        public int Available
        {
            get { return client.Available; }
        }

        public NetworkStream GetStream()
        {
            return client.GetStream();
        }

        public void Close()
        {
            client.Close();
        }
    }
}
