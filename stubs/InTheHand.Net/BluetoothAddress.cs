/*
 * Stand-in for the Bluetooth radio: a device's address, as the device file writes it.
 */
namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        string address;

        internal BluetoothAddress(string address)
        {
            this.address = address;
        }

        public override string ToString()
        {
            return address;
        }
    }
}
