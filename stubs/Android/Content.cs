// Stand-in for Android's contexts, intents and platform facts. A started activity is not opened:
// its intent is kept in Context.StartedActivities and printed on one line, standing for the system
// opening the settings page, the player or the share sheet.
namespace Android.Content
{
    public class Context
    {
        static readonly List<Intent> started = new();

        public static IReadOnlyList<Intent> StartedActivities => started;

        public ContentResolver? ContentResolver { get; } = new();

        public void StartActivity(Intent intent)
        {
            lock (started)
                started.Add(intent);
            Console.WriteLine("startActivity: " + intent);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewTask = 0x10000000,
    }

    public class Intent(string action)
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraStream = "android.intent.extra.STREAM";

        public string Action { get; } = action;
        public Android.Net.Uri? Data { get; private set; }
        public string? Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Android.Net.Uri? Stream { get; private set; }
        // The intent a chooser lets the user send on.
        public Intent? Target { get; private set; }

        public Intent SetType(string type)
        {
            Data = null;
            Type = type;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        // The one extra the app puts: the stream of a shared file.
        public Intent PutExtra(string name, Android.Net.Uri value)
        {
            // Any other extra is dropped here, while Android's Intent keeps every extra it is
            // given.
            if (name == ExtraStream)
                Stream = value;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        /// <summary>
        /// The title is dropped here, while Android's createChooser puts it into the chooser intent
        /// as its title extra.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title) => new(ActionChooser) { Target = target };

        public override string ToString() =>
            $"Intent {{ act={Action}" + (Data != null ? $" dat={Data}" : "") + (Type != null ? $" typ={Type}" : "") +
            (Stream != null ? $" stream={Stream}" : "") + (Target != null ? $" target={Target}" : "") + " }";
    }

    public class ContentValues
    {
        readonly Dictionary<string, string> values = new();

        public void Put(string key, string value) => values[key] = value;

        internal string? Get(string key) => values.GetValueOrDefault(key);
    }

    public static class ContentUris
    {
        public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id) =>
            Android.Net.Uri.Parse($"{contentUri}/{id}");
    }
}

namespace Android.App
{
    public class Application : Android.Content.Context
    {
        public static Android.Content.Context Context { get; } = new Application();
    }

    public class Activity : Android.Content.Context
    {
        internal static Activity Current { get; } = new();
    }
}

namespace Android.Net
{
    public sealed class Uri
    {
        readonly string text;

        Uri(string text) => this.text = text;

        public static Uri Parse(string uriString) => new(uriString);

        public override string ToString() => text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Q = 29,
        UpsideDownCake = 34,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API 34 here, whatever machine runs it; on a phone this is the device's own
            /// API level, so here every version check sees 34.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public static class Environment
    {
        public const string DirectoryMovies = "Movies";
        public const string DirectoryPictures = "Pictures";
    }
}

namespace Android.Util
{
    public class Size(int width, int height)
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
    }
}

namespace AndroidX.Core.Content
{
    // BluetoothService imports this namespace; nothing in it is called.
    public static class ContextCompat;
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatformExtensions
    {
        extension(Platform)
        {
            // The activity the app runs in: the headless host's one screen.
            public static Android.App.Activity? CurrentActivity => Android.App.Activity.Current;
        }
    }
}
