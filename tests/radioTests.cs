using System;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using Xunit;

namespace veltaria.tests
{
    public class radioTests
    {
        [Theory]
        [InlineData(null, "Microsoft", RadioMode.Discoverable)]
        [InlineData("Widcomm,Microsoft", "Widcomm", RadioMode.Connectable)]
        [InlineData("Microsoft,Broadcom", "Broadcom", RadioMode.Connectable)]
        [InlineData("none", null, null)]
        public void initialiseChoosesTheRadioInAllThree(string stacks, string chosen, RadioMode? mode)
        {
            // Null leaves the variable unset, which gives a single Microsoft radio.
            Environment.SetEnvironmentVariable(LoopbackStack.RadiosVariable, stacks);
            try
            {
                foreach (Func<BluetoothRadio> initialise in new Func<BluetoothRadio>[] { new ua767BluetoothServer().initialise, new bluetoothServerSPP().initialise, new asyncBluetoothServer().initialise })
                {
                    BluetoothRadio radio = initialise();
                    Assert.Equal(chosen, radio?.SoftwareManufacturer);
                    Assert.Equal(mode, radio?.Mode);
                }
            }
            finally
            {
                // Clearing the variable restores the default single Microsoft radio for the tests
                // that follow.
                Environment.SetEnvironmentVariable(LoopbackStack.RadiosVariable, null);
            }
        }
    }
}
