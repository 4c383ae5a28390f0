/*
 * Stand-in for the Bluetooth radio: the devices in range are the lines of the text file that the
 * environment variable BLUETOOTH_DEVICES names, read afresh at each search, one device a line:
 * its address, a space, then its name. A radio that is switched off finds none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient
    {
        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return DiscoverDevices(int.MaxValue, true, true, true);
        }

        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
            if (!BluetoothRadio.IsSupported || BluetoothRadio.PrimaryRadio.Mode == RadioMode.PowerOff)
            {
                return devices.ToArray();
            }
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable(BluetoothRadio.DeviceFile)))
            {
                string[] parts = line.Trim().Split(new char[] { ' ' }, 2);
                if (devices.Count == maxDevices || parts[0].Length == 0)
                {
                    continue;
                }
                devices.Add(new BluetoothDeviceInfo(new BluetoothAddress(parts[0]), parts.Length > 1 ? parts[1] : ""));
            }
            return devices.ToArray();
        }

        // The stand-in holds no connection, so closing has nothing to release.
        public void Close()
        {
        }
    }
}
