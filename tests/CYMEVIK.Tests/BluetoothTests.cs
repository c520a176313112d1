/*
 * Checks the Bluetooth path end to end. Harness pairs "CYMEVIK" with a loopback listener it
 * accepts on and "Никто" with a port nothing listens on. Tests pick a device on BluetoothConnect,
 * write packets built by Telemetry.Packet from the device's end of the link, and wait for
 * MainPage's text and DataBank to follow. Framing, top-bit unpacking, the idle timeout, a link
 * closed by the device and IBluetoothService's own calls each get a test.
 */
using Android.Content;
using CYMEVIK.back;
using Xunit;

namespace CYMEVIK.Tests;

public class BluetoothTests
{
    [Fact]
    public void ConnectPageListsThePairedDevicesReloadsOnResumeAndOpensTheSystemSettings()
    {
        using var app = new Harness();
        app.Phone.Tap("ПОДКЛЮЧИТЬСЯ");
        Assert.Contains("CYMEVIK", app.Screen);
        Assert.Contains("Никто", app.Screen);

        // A new ANDROID_BT_PAIRED and the window's Resumed make the page reload its list, so
        // "Новое" appears and "Никто" is gone.
        Environment.SetEnvironmentVariable("ANDROID_BT_PAIRED", "Новое=127.0.0.1:1");
        app.Phone.Run(() => ((IWindow)app.Phone.Window).Resumed());
        app.WaitFor("Новое");
        Assert.DoesNotContain("Никто", app.Screen);

        app.Phone.Tap("Настройки Bluetooth");
        // Context.StartedActivities keeps each started intent; the last is the Bluetooth settings
        // screen.
        Assert.Equal("android.settings.BLUETOOTH_SETTINGS", Context.StartedActivities[^1].Action);
    }

    [Fact]
    public void AdapterOffListsNoDevices()
    {
        using var app = new Harness(adapterOff: true);
        app.Phone.Tap("ПОДКЛЮЧИТЬСЯ");
        Assert.DoesNotContain("CYMEVIK", app.Screen);
    }

    [Fact]
    public void ConnectingHidesTheConnectFrameAndAfterTheSweepTheLamps()
    {
        using var app = new Harness();
        app.Connect();
        Assert.IsType<MainPage>(app.CurrentPage);
        Assert.DoesNotContain("ПОДКЛЮЧИТЬСЯ", app.Screen);
        // check.png images are the lamps; they outlast the connect until the sweep ends, hence the
        // 10-second wait.
        Harness.WaitUntil(() => !app.Screen.Contains("check.png"), 10, "the lamps to hide");
    }

    [Fact]
    public void RefusedConnectionShowsTheErrorAndStaysForAnotherPick()
    {
        using var app = new Harness();
        app.Phone.Tap("ПОДКЛЮЧИТЬСЯ");
        // Nothing listens on Никто's port, so the connect fails, the alert shows, and after OK the
        // picker is still open.
        app.Phone.Pick("Никто");
        app.WaitFor("Не удалось подключиться");
        app.Phone.Tap("OK");
        Assert.IsType<ModelPage.BluetoothConnect>(app.CurrentPage);
        Assert.DoesNotContain("Не удалось", app.Screen);
    }

    [Fact]
    public void PacketFromTheDeviceShowsSpeedAndOdometerAndReachesDataBank()
    {
        using var app = new Harness();
        var device = app.Connect();
        device.Write(Telemetry.Packet(63.5f, 12345f));
        app.WaitFor(Harness.Speed(63.5f));
        // The odometer 12345 shows as 12.345 км, and DataBank gets the same value.
        Assert.Contains($"{12.345f:F3} км", app.Screen);
        Assert.Equal(63.5f, DataBank.CurrentSpeed);
        Assert.Equal(12.345f, DataBank.CurrentOdom, 0.0001f);
    }

    [Fact]
    public void FramingDropsStrayBytesJoinsSplitPacketsReadsTwoInOneAndSkipsShortOnes()
    {
        using var app = new Harness();
        var device = app.Connect();

        // Stray bytes, then a packet split across two reads.
        var packet = Telemetry.Packet(11f, 0f);
        // 0x01 and 0x7F have the top bit clear, so neither is a header; then the first 10 bytes of
        // the packet, with a pause so the rest arrives in a second read.
        device.Write([0x01, 0x7F, .. packet[..10]]);
        Thread.Sleep(1000);
        device.Write(packet[10..]);
        app.WaitFor(Harness.Speed(11f));

        // Two packets in one read: the second one stands.
        device.Write([.. Telemetry.Packet(22f, 0f), .. Telemetry.Packet(33f, 0f)]);
        app.WaitFor(Harness.Speed(33f));

        // A payload shorter than 30 bytes is read past and ignored; the packet after it counts.
        var shortPacket = new byte[1 + 29];
        // 0x80 | 29 is 0x9D, a header announcing 29 payload bytes, which are read past before the
        // 44 packet.
        shortPacket[0] = 0x80 | 29;
        device.Write([.. shortPacket, .. Telemetry.Packet(44f, 0f)]);
        app.WaitFor(Harness.Speed(44f));
    }

    [Fact]
    public void UnpackingRestoresTheTopBitOfEachByte()
    {
        using var app = new Harness();
        var device = app.Connect();
        // -1.5f is BF C0 00 00 in memory order 00 00 C0 BF: its top two bytes have the top bit set.
        device.Write(Telemetry.Packet(-1.5f, -2000f));
        app.WaitFor(Harness.Speed(-1.5f));
        // -2000f is C4 FA 00 00, packed as 00 00 7A 44 with fifth byte 0x0C; the restored bits
        // must give -2.000 км.
        Assert.Contains($"{-2f:F3} км", app.Screen);
    }

    [Fact]
    public void FiveIdleSecondsShowZeroSpeed()
    {
        using var app = new Harness();
        var device = app.Connect();
        device.Write(Telemetry.Packet(63.5f, 1000f));
        app.WaitFor(Harness.Speed(63.5f));
        // After 3 seconds the speed still shows; up to 5 more seconds cover the idle limit, after
        // which the screen shows 0.0 and DataBank.CurrentSpeed is 0.
        Thread.Sleep(3000);
        Assert.Contains(Harness.Speed(63.5f), app.Screen);
        app.WaitFor(Harness.Speed(0f), 5);
        Assert.Equal(0f, DataBank.CurrentSpeed);
    }

    [Fact]
    public void DeviceClosingTheLinkBringsBackReconnectAndTheLamps()
    {
        using var app = new Harness();
        var device = app.Connect();
        Harness.WaitUntil(() => !app.Screen.Contains("check.png"), 10, "the lamps to hide");
        // Closing the device's end brings back the frame as "Переподключиться" and the lamps with
        // it.
        device.Close();
        app.WaitFor("Переподключиться");
        Assert.Contains("(check.png)", app.Screen);

        // Connected again, the page reads each arrival once: a packet split across two reads comes whole.
        device = app.Connect("Переподключиться");
        var packet = Telemetry.Packet(11f, 0f);
        device.Write(packet[..10]);
        Thread.Sleep(1000);
        device.Write(packet[10..]);
        app.WaitFor(Harness.Speed(11f));
    }

    [Fact]
    public async Task ServiceSendsReceivesAndDisconnects()
    {
        using var app = new Harness();
        var device = app.Connect();
        // The service from App.Services is the one the connect went through, as IsConnected shows.
        var service = App.Services!.GetRequiredService<IBluetoothService>();
        Assert.True(service.IsConnected);

        await service.SendDataAsync([1, 2, 3]);
        var sent = new byte[3];
        // ReadExactly waits for the three bytes, bounded by the 10-second ReceiveTimeout Harness
        // sets.
        device.ReadExactly(sent);
        Assert.Equal([1, 2, 3], sent);

        // The page's reader takes what arrives too, so the device sends until this read has it.
        var received = service.ReceiveDataAsync();
        // Up to five writes, each followed by at most 500 ms of waiting.
        for (var i = 0; i < 5 && !received.IsCompleted; i++)
        {
            device.Write([7, 7, 7]);
            await Task.WhenAny(received, Task.Delay(500));
        }
        Assert.Equal([7, 7, 7], await received);

        await service.DisconnectAsync();
        Assert.False(service.IsConnected);
        // After DisconnectAsync the device reads 0 bytes, the end of the stream, and MainPage
        // offers "Переподключиться" as when the device closes.
        Assert.Equal(0, device.Read(new byte[1]));
        app.WaitFor("Переподключиться");
    }
}
