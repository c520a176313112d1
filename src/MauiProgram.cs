using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using CYMEVIK.back;
using CYMEVIK.ModelPage;
using CYMEVIK.Controls;
using CYMEVIK.Platforms.Android;

namespace CYMEVIK
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();

            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .ConfigureMauiHandlers(handlers =>
                {
                    // Maps the CameraPreview control to its Android handler; without it the
                    // control has no native view.
#if ANDROID
                    handlers.AddHandler<CameraPreview, CameraPreviewHandler>();
#endif
                })
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                    fonts.AddFont("PixelizerBold.ttf", "PixelizerBold");
                });

            // One shared Bluetooth service, so every page sees the same socket and connection
            // events.
            builder.Services.AddSingleton<IBluetoothService, BluetoothService>();
            // Transient, so each resolve gets a fresh BluetoothConnect page state.
            builder.Services.AddTransient<BluetoothConnect>();

            var app = builder.Build();
            // App.ConfigureServices runs only after Build, because the service provider does not
            // exist until then.
            App.ConfigureServices(app.Services); // Позже App возьмет IBluetoothService отсюда
            return app;
        }
    }
}
