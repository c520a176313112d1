/*
 * Holds a Bluetooth device's display name and address as settable strings.
 */
namespace CYMEVIK.back
{
    public class BluetoothDeviceModel
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
