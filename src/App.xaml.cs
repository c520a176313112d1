/*
 * Builds the root shell page, holds an externally supplied service provider, and relays app resume
 * to static subscribers.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CYMEVIK;

public partial class App : Application
{
    /// <summary>
    /// Stays null until ConfigureServices is called.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }
    public static event Action? AppResumed;

    public App()
    {
        InitializeComponent();
        MainPage = new AppShell();
    }

    internal static void ConfigureServices(IServiceProvider services)
    {
        Services = services;
    }

    protected override void OnResume()
    {
        base.OnResume();
        AppResumed?.Invoke();
    }
}
