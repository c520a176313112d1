/*
 * Asks the user for Bluetooth and location runtime permissions when the app's launcher activity is
 * created, choosing which permissions to ask for by Android version.
 */
using Android;
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;

namespace CYMEVIK;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        // Runs after base.OnCreate on every creation of the activity; the request does not block
        // startup and no result is awaited here.
        RequestBluetoothPermissions();
    }

    private void RequestBluetoothPermissions()
    {
        // Android 12 split Bluetooth access into the Scan and Connect permissions; older versions
        // use Bluetooth and BluetoothAdmin instead.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.S) // Android 12+
        {
            string[] permissions = new string[]
            {
                Manifest.Permission.BluetoothScan,
                Manifest.Permission.BluetoothConnect,
                Manifest.Permission.AccessFineLocation
            };
            foreach (var perm in permissions)
            {
                if (CheckSelfPermission(perm) != Permission.Granted)
                {
                    // As soon as any one permission is missing, the whole array is requested under
                    // request code 1, and the break stops a second request.
                    RequestPermissions(permissions, 1);
                    break;
                }
            }
        }
        else
        {
            string[] permissions = new string[]
            {
                Manifest.Permission.Bluetooth,
                Manifest.Permission.BluetoothAdmin,
                Manifest.Permission.AccessFineLocation
            };
            foreach (var perm in permissions)
            {
                if (CheckSelfPermission(perm) != Permission.Granted)
                {
                    RequestPermissions(permissions, 1);
                    break;
                }
            }
        }
    }
}
