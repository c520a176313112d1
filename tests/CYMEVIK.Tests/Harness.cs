using System.Net;
using System.Net.Sockets;
using Android.Content;
using Android.Headless;
using Android.Provider;
using CYMEVIK.Controls;
using CYMEVIK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYMEVIK.Tests;

// Starts the app through MauiProgram.CreateMauiApp on stubs/Android, as the headless host does,
// with its own storage folder and a paired device "CYMEVIK" that this harness listens for.
// "Никто" is paired too, and nothing listens there.
public sealed class Harness : IDisposable
{
    readonly TcpListener device = new(IPAddress.Loopback, 0);
    TcpClient? link;

    public Phone Phone { get; }
    public string Storage { get; }

    public Harness(bool adapterOff = false, string? storage = null)
    {
        Storage = storage ?? Directory.CreateTempSubdirectory("android-storage-").FullName;
        device.Start();
        var nobody = new TcpListener(IPAddress.Loopback, 0);
        nobody.Start();
        var nobodyPort = ((IPEndPoint)nobody.LocalEndpoint).Port;
        nobody.Stop();
        Environment.SetEnvironmentVariable("ANDROID_STORAGE", Storage);
        Environment.SetEnvironmentVariable("ANDROID_BT_OFF", adapterOff ? "1" : null);
        Environment.SetEnvironmentVariable("ANDROID_STORAGE_DENIED", null);
        Environment.SetEnvironmentVariable("ANDROID_BT_PAIRED",
            $"CYMEVIK=127.0.0.1:{((IPEndPoint)device.LocalEndpoint).Port};Никто=127.0.0.1:{nobodyPort}");
        Phone = Phone.Start(MauiProgram.CreateMauiApp);
    }

    public string Screen => Phone.Screen();

    public Page? CurrentPage => Phone.Run(() => Phone.Shell.CurrentPage);

    // RecordPage's camera view; its events stand for the camera handler's reports.
    public CameraPreview Camera => Phone.Run(() => Phone.Shell.CurrentPage.FindByName<CameraPreview>("cameraPreview"));

    // Connects through the main screen's connect frame as the user does, and returns the device's
    // end of the link.
    public NetworkStream Connect(string frame = "ПОДКЛЮЧИТЬСЯ")
    {
        Phone.Tap(frame);
        Phone.Pick("CYMEVIK");
        link = device.AcceptTcpClient();
        link.ReceiveTimeout = 10000;
        WaitFor("Успешно подключено");
        Phone.Tap("OK");
        return link.GetStream();
    }

    // On RecordPage: a finished recording, filed as the camera handler files it and reported
    // through CameraPreview's saved event.
    public string SaveRecording()
    {
        var values = new ContentValues();
        values.Put(MediaStore.IMediaColumns.DisplayName, "CYMEVIK_20260101_120000");
        values.Put(MediaStore.IMediaColumns.MimeType, "video/mp4");
        values.Put(MediaStore.IMediaColumns.RelativePath, "Movies/CYMEVIK");
        var uri = Android.App.Application.Context.ContentResolver!.Insert(MediaStore.Video.Media.ExternalContentUri, values)!.ToString();
        Camera.RaiseSaved(uri);
        Phone.Settle();
        return uri;
    }

    public void WaitFor(string text, double seconds = 10) =>
        WaitUntil(() => Screen.Contains(text), seconds, "the screen to show " + text + "\n" + Screen);

    public static void WaitUntil(Func<bool> condition, double seconds = 10, string what = "the condition")
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                Assert.Fail("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public static string Speed(float speed) => $"{speed:F1} км/ч";

    public void Dispose()
    {
        link?.Dispose();
        device.Stop();
        Phone.Dispose();
    }
}
