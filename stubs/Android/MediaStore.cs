// Stand-in for Android's MediaStore over a folder: the setting ANDROID_STORAGE, a temp folder by
// default, stands for the shared storage. An inserted item is a file at
// <root>/<relative path>/<display name + extension from the MIME type>; a file put there by hand
// counts as an item of its collection too. While ANDROID_STORAGE_DENIED=1 the storage permission is
// refused, and a query throws as Android's does.
using System.Text.RegularExpressions;
using Android.Graphics;

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class IMediaColumns
        {
            public const string Id = "_id";
            public const string DisplayName = "_display_name";
            public const string MimeType = "mime_type";
            public const string DateAdded = "date_added";
            public const string RelativePath = "relative_path";
            public const string Data = "_data";
        }

        public static class Images
        {
            public static class Media
            {
                public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/images/media");
            }
        }

        public static class Video
        {
            public static class Media
            {
                public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/video/media");
            }

            public static class VideoColumns
            {
                public const string Id = IMediaColumns.Id;
                public const string DisplayName = IMediaColumns.DisplayName;
                public const string DateAdded = IMediaColumns.DateAdded;
            }
        }
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int GetColumnIndexOrThrow(string columnName);
        bool MoveToNext();
        long GetLong(int columnIndex);
        string? GetString(int columnIndex);
    }
}

namespace Android.Graphics
{
    // No image is decoded here, so no bitmap is ever made.
    public sealed class Bitmap
    {
        Bitmap() { }

        public enum CompressFormat { Jpeg, Png }

        public bool Compress(CompressFormat format, int quality, Stream stream) => false;
    }
}

namespace Android.Content
{
    using static Android.Provider.MediaStore.IMediaColumns;

    public class ContentResolver
    {
        static readonly Dictionary<string, string> extensions = new()
        {
            ["video/mp4"] = ".mp4", ["video/3gpp"] = ".3gp", ["video/webm"] = ".webm",
            ["image/png"] = ".png", ["image/jpeg"] = ".jpg",
        };
        // Each item's id stands for its file; a rename keeps the id, so the item's URI stays.
        static readonly List<string> items = new();

        internal static string Root =>
            System.Environment.GetEnvironmentVariable("ANDROID_STORAGE") is { Length: > 0 } root
                ? root
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "android-storage");

        static string Kind(string mimeOrUri) => mimeOrUri.Contains("video") ? "video" : "image";

        static long IdOf(string path)
        {
            lock (items)
            {
                // Ids are handed out from 1 in the order paths are first seen and last only while
                // the process runs, while Android's media database keeps an item's id across runs.
                var index = items.IndexOf(path);
                if (index < 0)
                {
                    items.Add(path);
                    index = items.Count - 1;
                }
                return index + 1;
            }
        }

        static string PathOf(Android.Net.Uri uri)
        {
            lock (items)
                return items[(int)long.Parse(uri.ToString().Split('/')[^1]) - 1];
        }

        public Android.Net.Uri? Insert(Android.Net.Uri url, ContentValues values)
        {
            var extension = extensions.GetValueOrDefault(values.Get(MimeType) ?? "", "");
            var name = values.Get(DisplayName) ?? "";
            if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                name += extension;
            var folder = System.IO.Path.Combine(Root, values.Get(RelativePath) ?? "");
            Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, name);
            // An existing file with the same name in the same folder is overwritten here, while
            // Android gives the new item a unique name.
            File.WriteAllBytes(path, []);
            return ContentUris.WithAppendedId(url, IdOf(path));
        }

        public Stream? OpenOutputStream(Android.Net.Uri uri) => File.Create(PathOf(uri));

        // Renames the item's file to the new display name; its URI stays the same.
        public int Update(Android.Net.Uri uri, ContentValues values, string? where, string[]? selectionArgs)
        {
            // Only the display name is applied here, without the extension Insert adds, and the
            // where clause and its arguments are ignored; Android's update writes every column
            // given to the rows the selection matches.
            if (values.Get(DisplayName) is not { } name)
                return 0;
            var path = PathOf(uri);
            var renamed = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path)!, name);
            File.Move(path, renamed);
            lock (items)
                items[items.IndexOf(path)] = renamed;
            return 1;
        }

        // Lists the collection's files. The selection is null or one "<column> LIKE ?" with %
        // wildcards; the sort order is "<column>" or "<column> DESC".
        public Android.Database.ICursor? Query(Android.Net.Uri uri, string[]? projection, string? selection,
            string[]? selectionArgs, string? sortOrder)
        {
            if (System.Environment.GetEnvironmentVariable("ANDROID_STORAGE_DENIED") == "1")
                throw new System.Security.SecurityException("Permission Denial: reading " + uri);
            // Rows have no mime_type column here, so projecting, selecting or sorting on it throws
            // KeyNotFoundException, though Android's MediaStore has that column.
            string[] columns = projection ?? [Id, DisplayName, DateAdded, RelativePath, Data];
            var collection = extensions.Where(pair => Kind(pair.Key) == Kind(uri.ToString())).Select(pair => pair.Value).ToList();
            var rows = Directory.Exists(Root)
                ? Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories)
                    .Where(path => collection.Any(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
                    .Select(Row)
                : [];

            if (selection != null)
            {
                var match = Regex.Match(selection, @"^\s*(\w+)\s+LIKE\s+\?\s*$", RegexOptions.IgnoreCase);
                if (!match.Success)
                    throw new ArgumentException("The stand-in takes one \"<column> LIKE ?\": " + selection);
                var like = new Regex("^" + Regex.Escape(selectionArgs![0]).Replace("%", ".*").Replace("_", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var column = match.Groups[1].Value;
                rows = rows.Where(row => like.IsMatch(row[column].ToString()!));
            }

            if (sortOrder != null)
            {
                var parts = sortOrder.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                rows = parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase)
                    ? rows.OrderByDescending(row => row[parts[0]])
                    : rows.OrderBy(row => row[parts[0]]);
            }

            return new Cursor(columns, rows.Select(row => columns.Select(column => row[column]).ToArray()).ToList());
        }

        /// <summary>
        /// Here date_added is the file's last write time, so writing through OpenOutputStream moves
        /// it, while Android keeps the time the item was added.
        /// </summary>
        static Dictionary<string, object> Row(string path) => new()
        {
            [Id] = IdOf(path),
            [DisplayName] = System.IO.Path.GetFileName(path),
            [DateAdded] = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds(),
            [RelativePath] = System.IO.Path.GetRelativePath(Root, System.IO.Path.GetDirectoryName(path)!).Replace('\\', '/') + "/",
            [Data] = path,
        };

        // Android throws when it cannot make a thumbnail; the stand-in decodes no video.
        public Bitmap LoadThumbnail(Android.Net.Uri uri, Android.Util.Size size, object? signal) =>
            throw new IOException("No thumbnail for " + uri);

        sealed class Cursor(string[] columns, List<object[]> rows) : Android.Database.ICursor
        {
            int position = -1;

            public int GetColumnIndexOrThrow(string columnName) =>
                Array.IndexOf(columns, columnName) is var index and >= 0
                    ? index
                    : throw new ArgumentException("No column " + columnName);

            public bool MoveToNext() => ++position < rows.Count;
            public long GetLong(int columnIndex) => Convert.ToInt64(rows[position][columnIndex]);
            public string? GetString(int columnIndex) => rows[position][columnIndex]?.ToString();
            public void Dispose() { }
        }
    }
}
