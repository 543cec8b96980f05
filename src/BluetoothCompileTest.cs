/*
 * Returns the Windows device-query selector string that matches Bluetooth LE devices.
 */
using Windows.Devices.Bluetooth;

namespace ForceView
{
    internal static class BluetoothCompileTest
    {
        public static string GetBleSelector()
        {
            return BluetoothLEDevice.GetDeviceSelector();
        }
    }
}
