/*
 * Drives RecordPage through Harness: the record button and DataBank's speed shot, recordings filed
 * under Movies/CYMEVIK in the harness storage and renamed through the naming dialog, the gallery
 * and share buttons that start intents, and a failed recording reported by CameraPreview.
 */
using Android.Content;
using Xunit;

namespace CYMEVIK.Tests;

public class RecordTests
{
    /// <summary>
    /// The folder where SaveRecording's insert with RelativePath Movies/CYMEVIK ends up as a file.
    /// </summary>
    static string Movies(Harness app) => Path.Combine(app.Storage, "Movies", "CYMEVIK");

    [Fact]
    public void RecordButtonTogglesAndTheSpeedShotFiresOncePerRecording()
    {
        using var app = new Harness();
        var shots = 0;
        Action count = () => shots++;
        DataBank.SpeedShotTriggered += count;
        try
        {
            app.Phone.Tap("ЗАПИСЬ ВИДЕО");
            // A speed before recording fires no shot; during recording 0 fires none, 50 fires one
            // and 60 none, so the count stays at one per recording.
            DataBank.PushSpeed(50f, 0f);
            app.Phone.Tap("Запись");
            Assert.Contains("[■ Стоп]", app.Screen);
            Assert.Contains("REC", app.Screen);
            DataBank.PushSpeed(0f, 0f);
            Assert.Equal(0, shots);
            DataBank.PushSpeed(50f, 0f);
            DataBank.PushSpeed(60f, 0f);
            Assert.Equal(1, shots);

            app.Phone.Tap("Стоп");
            Assert.Contains("[● Запись]", app.Screen);
            Assert.DoesNotContain("REC", app.Screen);
            // Stopping clears DataBank.RecordStartTime.
            Assert.Null(DataBank.RecordStartTime);

            app.Phone.Tap("Запись");
            DataBank.PushSpeed(50f, 0f);
            Assert.Equal(2, shots);
            app.Phone.Tap("Стоп");
        }
        finally
        {
            // SpeedShotTriggered is static, so the handler is removed even when an assert fails.
            DataBank.SpeedShotTriggered -= count;
        }
    }

    [Fact]
    public void SavedRecordingIsRenamedThroughTheResolverAndOpensFromTheGallery()
    {
        using var app = new Harness();
        app.Phone.Tap("ЗАПИСЬ ВИДЕО");
        var uri = app.SaveRecording();
        Assert.Contains("Видео сохранено", app.Screen);
        app.Phone.Type("NameEntry", "Поездка");
        app.Phone.Tap("OK");
        // The typed name plus .mp4 becomes the only file in the folder.
        Assert.Equal(["Поездка.mp4"], Directory.GetFiles(Movies(app)).Select(Path.GetFileName));

        app.Phone.Tap("🖼");
        Assert.Equal(Intent.ActionView, Context.StartedActivities[^1].Action);
        Assert.Equal(uri, Context.StartedActivities[^1].Data?.ToString());
    }

    [Fact]
    public void BlankNameFallsBackToTheDefaultNameAndShareSendsTheVideo()
    {
        // DeviceSerial is static, so it is cleared first; with no serial the default name has
        // ----- and today's date as dd.MM.yy.
        DataBank.DeviceSerial = "";
        using var app = new Harness();
        app.Phone.Tap("ЗАПИСЬ ВИДЕО");
        var uri = app.SaveRecording();
        app.Phone.Type("NameEntry", "   ");
        app.Phone.Tap("OK");
        Assert.Equal([$"CYMEVIK № -----_{DateTime.Now:dd.MM.yy}.mp4"], Directory.GetFiles(Movies(app)).Select(Path.GetFileName));

        app.SaveRecording();
        // Share closes the dialog; the last started intent's Target carries ActionSend.
        app.Phone.Tap("Поделиться");
        Assert.DoesNotContain("Видео сохранено", app.Screen);
        Assert.Equal(Intent.ActionSend, Context.StartedActivities[^1].Target?.Action);
    }

    [Fact]
    public void FailedRecordingShowsAnAlertAndResetsTheButton()
    {
        using var app = new Harness();
        app.Phone.Tap("ЗАПИСЬ ВИДЕО");
        app.Phone.Tap("Запись");
        // Settle lets the page show the alert with the camera's message before the screen is read.
        app.Camera.RaiseFailed("нет места");
        app.Phone.Settle();
        Assert.Contains("Ошибка записи", app.Screen);
        Assert.Contains("нет места", app.Screen);
        app.Phone.Tap("OK");
        Assert.Contains("[● Запись]", app.Screen);
    }
}
