// Stand-in for 32feet.NET's radio types (InTheHand.Net.Bluetooth): the radios present are those that
// LoopbackStack.RadioStacks lists, and their listeners serve on the loopback port.
using System;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        Connectable,
        Discoverable
    }

    public class BluetoothRadio
    {
        BluetoothRadio(string softwareManufacturer)
        {
            SoftwareManufacturer = softwareManufacturer;
            // Setting Mode here only stores the value; in 32feet it switches the radio's scan
            // mode.
            Mode = RadioMode.Connectable;
            StackFactory = new BluetoothFactory();
        }

        public string SoftwareManufacturer { get; private set; }
        public RadioMode Mode { get; set; }
        public BluetoothFactory StackFactory { get; private set; }

        public static BluetoothRadio[] GetAllRadios()
        {
            string[] stacks = LoopbackStack.RadioStacks;
            BluetoothRadio[] radios = new BluetoothRadio[stacks.Length];
            for (int i = 0; i < stacks.Length; i++)
            {
                radios[i] = new BluetoothRadio(stacks[i].Trim());
            }
            return radios;
        }

        public static BluetoothRadio GetPrimaryRadio()
        {
            BluetoothRadio[] radios = GetAllRadios();
            return radios.Length > 0 ? radios[0] : null;
        }
    }

    public class BluetoothFactory
    {
        public BluetoothListener CreateBluetoothListener(Guid service)
        {
            ServiceRecordBuilder builder = new ServiceRecordBuilder();
            builder.AddServiceClass(service);
            return new BluetoothListener(service, builder.ServiceRecord);
        }
    }
}
