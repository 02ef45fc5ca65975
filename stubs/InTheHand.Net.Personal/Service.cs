// Stand-in for 32feet.NET's service types (InTheHand.Net.Bluetooth): the standard UUIDs and an SDP
// record that holds its service classes.
using System;
using System.Collections.Generic;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
        public static readonly Guid HealthDeviceSink = new Guid("00001402-0000-1000-8000-00805F9B34FB");
    }

    public class ServiceRecord
    {
        internal ServiceRecord(IEnumerable<Guid> serviceClasses)
        {
            ServiceClasses = new List<Guid>(serviceClasses);
        }

        public IList<Guid> ServiceClasses { get; private set; }
    }

    public class ServiceRecordBuilder
    {
        readonly List<Guid> serviceClasses = new List<Guid>();

        public void AddServiceClass(Guid uuid)
        {
            serviceClasses.Add(uuid);
        }

        public ServiceRecord ServiceRecord
        {
            // This record holds only the service classes; 32feet's builder also writes protocol
            // attributes.
            get { return new ServiceRecord(serviceClasses); }
        }
    }
}
