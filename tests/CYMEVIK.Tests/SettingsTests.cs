/*
 * Checks that Настройки's readout switch and serial entry reach MainPage and the recording name,
 * and last through a restart on the same storage folder.
 */
using Xunit;

namespace CYMEVIK.Tests;

public class SettingsTests
{
    [Fact]
    public void ReadoutSwitchHidesItOnTheMainPageAndIsKeptAndTheSerialNamesRecordings()
    {
        string storage;
        using (var app = new Harness())
        {
            storage = app.Storage;
            Assert.Contains("Скор:", app.Screen);
            app.Phone.Menu("Настройки");
            app.Phone.Toggle("Цифровой спидометр");
            app.Phone.Type("SerialEntry", "123");
            app.Phone.Menu("Главная");
            Assert.DoesNotContain("Скор:", app.Screen);
            // With the readout off, "Скор:" is gone and only "0.000км" shows.
            Assert.Contains("0.000км", app.Screen);
        }

        // A restart on the same storage keeps both.
        DataBank.DeviceSerial = "";
        // With DeviceSerial cleared, the serial in the recording name can only come from what the
        // storage kept.
        using var restarted = new Harness(storage: storage);
        Assert.DoesNotContain("Скор:", restarted.Screen);
        restarted.Phone.Tap("ЗАПИСЬ ВИДЕО");
        restarted.SaveRecording();
        Assert.Contains($"(CYMEVIK № 123_{DateTime.Now:dd.MM.yy})", restarted.Screen);
    }
}
