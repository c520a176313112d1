/*
 * Drives the app through Harness's Phone to check the shell: the titles of its four flyout items,
 * that MainPage with its connect frame comes first, how flyout items and Back move between pages,
 * and what the about page shows.
 */
using Xunit;

namespace CYMEVIK.Tests;

public class AppTests
{
    [Fact]
    public void StartShowsTheMainPageWithTheFourFlyoutItems()
    {
        using var app = new Harness();
        // Shell is read inside Phone.Run, as every read of Shell in these tests is.
        Assert.Equal(["Главная", "Настройки", "Записи видео", "О приложении"],
            app.Phone.Run(() => app.Phone.Shell.Items.Select(item => item.Title).ToArray()));
        Assert.IsType<MainPage>(app.CurrentPage);
        Assert.Contains("ПОДКЛЮЧИТЬСЯ", app.Screen);
    }

    [Fact]
    public void FlyoutItemOpensItsPageAndBackLeavesAPushedPage()
    {
        using var app = new Harness();
        // Tapping the image pushes BluetoothConnect onto the main item's stack; going to Настройки
        // and back to Главная keeps that pushed page, so one Back returns to MainPage.
        app.Phone.Tap("bluetooth.png");
        Assert.IsType<ModelPage.BluetoothConnect>(app.CurrentPage);
        app.Phone.Menu("Настройки");
        Assert.IsType<ModelPage.SettingPage>(app.CurrentPage);
        app.Phone.Menu("Главная");
        Assert.IsType<ModelPage.BluetoothConnect>(app.CurrentPage);
        Assert.True(app.Phone.Back());
        Assert.IsType<MainPage>(app.CurrentPage);
    }

    [Fact]
    public void BackClosesAnOpenFlyoutFirstAndLeavesTheAppFromTheMainPage()
    {
        using var app = new Harness();
        // menu.png opens the flyout; the first Back only closes it, and a second Back on MainPage
        // returns false.
        app.Phone.Tap("menu.png");
        Assert.True(app.Phone.Run(() => app.Phone.Shell.FlyoutIsPresented));
        Assert.True(app.Phone.Back());
        Assert.False(app.Phone.Run(() => app.Phone.Shell.FlyoutIsPresented));
        Assert.IsType<MainPage>(app.CurrentPage);
        Assert.False(app.Phone.Back());
    }

    [Fact]
    public void InformPageShowsTheAppAndItsVersion()
    {
        using var app = new Harness();
        app.Phone.Menu("О приложении");
        Assert.Contains("CYMEVIK", app.Screen);
        Assert.Contains("Версия 2.0", app.Screen);
    }
}
