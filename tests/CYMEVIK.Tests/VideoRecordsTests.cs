/*
 * Checks the video list: files under Movies/CYMEVIK in the harness storage show newest first by
 * write time, other folders stay out, a pick opens a media content URI, a refused query on pull is
 * reported, and back.png returns to MainPage.
 */
using Android.Content;
using Xunit;

namespace CYMEVIK.Tests;

public class VideoRecordsTests
{
    [Fact]
    public void ListsTheCymevikVideosNewestFirstAndOpensThem()
    {
        using var app = new Harness();
        // Put writes a one-byte file and backdates it by hoursAgo hours, so the order on screen
        // follows write time, not name.
        void Put(string folder, string name, int hoursAgo)
        {
            var path = Path.Combine(app.Storage, "Movies", folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, [0]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursAgo));
        }
        Put("CYMEVIK", "старое.mp4", 2);
        Put("CYMEVIK", "новое.mp4", 1);
        Put("Other", "чужое.mp4", 0);

        app.Phone.Menu("Записи видео");
        app.WaitFor("старое.mp4");
        var screen = app.Screen;
        Assert.True(screen.IndexOf("новое.mp4") < screen.IndexOf("старое.mp4"), screen);
        Assert.DoesNotContain("чужое.mp4", screen);

        app.Phone.Pick("старое.mp4");
        Assert.Equal(Intent.ActionView, Context.StartedActivities[^1].Action);
        Assert.StartsWith("content://media/external/video/media/", Context.StartedActivities[^1].Data?.ToString());

        // A refused query is reported and ends the pull.
        Environment.SetEnvironmentVariable("ANDROID_STORAGE_DENIED", "1");
        // With ANDROID_STORAGE_DENIED set the pull's query fails; after OK the refresher must have
        // stopped.
        app.Phone.Pull();
        app.WaitFor("Не удалось загрузить");
        app.Phone.Tap("OK");
        Assert.False(app.Phone.Run(() => app.Phone.Shell.CurrentPage.FindByName<RefreshView>("Refresher").IsRefreshing));

        app.Phone.Tap("back.png");
        Assert.IsType<MainPage>(app.CurrentPage);
    }
}
