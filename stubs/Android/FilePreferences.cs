// Stand-in for Android's shared preferences: one JSON file a preference group, under
// <ANDROID_STORAGE>/shared_prefs.
using System.Globalization;
using System.Text.Json;

namespace Android.Headless;

sealed class FilePreferences : IPreferences
{
    static string FileOf(string? sharedName) =>
        Path.Combine(Android.Content.ContentResolver.Root, "shared_prefs", (sharedName ?? "default") + ".json");

    static Dictionary<string, string> Read(string? sharedName) =>
        File.Exists(FileOf(sharedName))
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FileOf(sharedName)))!
            : new();

    static void Write(string? sharedName, Dictionary<string, string> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FileOf(sharedName))!);
        File.WriteAllText(FileOf(sharedName), JsonSerializer.Serialize(values));
    }

    public bool ContainsKey(string key, string? sharedName = null) => Read(sharedName).ContainsKey(key);

    public void Remove(string key, string? sharedName = null)
    {
        var values = Read(sharedName);
        if (values.Remove(key))
            Write(sharedName, values);
    }

    public void Clear(string? sharedName = null) => Write(sharedName, new());

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        // Any type is stored here as its invariant text, while MAUI's Preferences throws
        // NotSupportedException for a type outside its supported set.
        var values = Read(sharedName);
        if (value is null)
            values.Remove(key);
        else
            values[key] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
        Write(sharedName, values);
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        Read(sharedName).TryGetValue(key, out var text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;
}
