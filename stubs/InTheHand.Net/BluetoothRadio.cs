/*
 * Stand-in for the Bluetooth radio: there is one when the environment variable BLUETOOTH_DEVICES
 * names a device file (see BluetoothClient). It starts switched off.
 */
using System;

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        PowerOff,
        Connectable
    }

    public class BluetoothRadio
    {
        internal const string DeviceFile = "BLUETOOTH_DEVICES";
        static BluetoothRadio primary = new BluetoothRadio();

        public static bool IsSupported
        {
            get { return Environment.GetEnvironmentVariable(DeviceFile) != null; }
        }

        public static BluetoothRadio PrimaryRadio
        {
            get { return IsSupported ? primary : null; }
        }

        public RadioMode Mode { get; set; }
    }
}
