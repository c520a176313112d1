// Stand-in for the CYMEVIK device: listens on 127.0.0.1:PORT, the address that ANDROID_BT_PAIRED
// gives the paired device, and for each line "<speed km/h> <odometer>" on standard input sends one
// telemetry packet to the connected app. The end of input closes the link.
using System.Globalization;
using System.Net;
using System.Net.Sockets;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"device: listening on 127.0.0.1:{args[0]}");
TcpClient? link = null;
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        Interlocked.Exchange(ref link, client)?.Dispose();
        Console.WriteLine("device: connected");
    }
});

while (Console.ReadLine() is { } line)
{
    var values = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (values.Length != 2 || !float.TryParse(values[0], CultureInfo.InvariantCulture, out var speed) ||
        !float.TryParse(values[1], CultureInfo.InvariantCulture, out var odometer))
    {
        Console.WriteLine("device: expected \"<speed km/h> <odometer>\"");
        continue;
    }
    try
    {
        Volatile.Read(ref link)?.GetStream().Write(Telemetry.Packet(speed, odometer));
        Console.WriteLine(link == null ? "device: no app connected" : "device: sent");
    }
    catch (IOException e)
    {
        Console.WriteLine("device: " + e.Message);
    }
}
link?.Dispose();
listener.Stop();
