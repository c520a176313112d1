// Stand-in for Android's Bluetooth classic API over loopback TCP. The paired devices come from the
// setting ANDROID_BT_PAIRED ("Name=127.0.0.1:PORT;Name2=127.0.0.1:PORT2", the address part is the
// device's Address); the adapter is off while ANDROID_BT_OFF=1.
using System.Net.Sockets;

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
        public static BluetoothAdapter? DefaultAdapter { get; } = new();

        public bool IsEnabled => System.Environment.GetEnvironmentVariable("ANDROID_BT_OFF") != "1";

        public ICollection<BluetoothDevice>? BondedDevices =>
            (System.Environment.GetEnvironmentVariable("ANDROID_BT_PAIRED") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry => entry.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .Select(pair => new BluetoothDevice(pair[0], pair[1]))
                .ToList();

        public BluetoothDevice GetRemoteDevice(string address) =>
            BondedDevices?.FirstOrDefault(device => device.Address == address) ?? new BluetoothDevice(null, address);
    }

    public class BluetoothDevice(string? name, string address)
    {
        public string? Name { get; } = name;
        public string Address { get; } = address;

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new(Address);
    }

    // The link is a TCP connection to the device's address; its streams are the TCP stream.
    public class BluetoothSocket(string address)
    {
        TcpClient? client;

        // Holds from Connect until Close, or until the peer closes the link.
        public bool IsConnected
        {
            get
            {
                try
                {
                    var socket = client?.Client;
                    return socket is { Connected: true } && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        public Stream? InputStream => client?.GetStream();
        public Stream? OutputStream => client?.GetStream();

        // Throws when nothing listens at the address, as a refused RFCOMM connect does.
        public void Connect()
        {
            var separator = address.LastIndexOf(':');
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(address[..separator], int.Parse(address[(separator + 1)..]));
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
            client = tcp;
        }

        public void Close() => client?.Close();
    }
}

namespace Java.Util
{
    public sealed class UUID
    {
        readonly Guid value;

        UUID(Guid value) => this.value = value;

        public static UUID FromString(string name) => new(Guid.Parse(name));

        public override string ToString() => value.ToString();
    }
}
