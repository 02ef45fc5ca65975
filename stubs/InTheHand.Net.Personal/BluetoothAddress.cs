// Stand-in for 32feet.NET's InTheHand.Net.BluetoothAddress: a 48-bit device address.
namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        readonly long address;

        public BluetoothAddress(long address)
        {
            this.address = address & 0xFFFFFFFFFFFFL;
        }

        public override string ToString()
        {
            return address.ToString("X12");
        }
    }
}
