/*
 * Lists this app's recorded videos from Android's MediaStore and opens them in an external player.
 * OnAppearing and pull-to-refresh both call LoadAsync, which runs QueryVideos on a background
 * thread and then refills the collection bound to RecordsView. QueryVideos keeps only rows whose
 * path contains the CYMEVIK folder, sorts them newest first and builds one VideoItem per row, with
 * a JPEG thumbnail where the OS supports it. Taps and the open button pass the item's content URI
 * to OpenVideo, and both back routes go to the MainPage route.
 */
using System.Collections.ObjectModel;

namespace CYMEVIK.ModelPage;

public partial class VideoRecordsPage : ContentPage
{
    /// <summary>
    /// Bound once in the constructor; each load changes it in place, so the view updates without
    /// ItemsSource being reassigned.
    /// </summary>
    private readonly ObservableCollection<VideoItem> _videos = new();

    public VideoRecordsPage()
    {
        InitializeComponent();
        RecordsView.ItemsSource = _videos;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async void OnRefresh(object sender, EventArgs e)
    {
        await LoadAsync();
        Refresher.IsRefreshing = false;
    }

    private async Task LoadAsync()
    {
        List<VideoItem> items;
        try
        {
            // The cursor walk and thumbnail encoding run off the UI thread; after the await, the
            // collection is changed back on the page's UI context.
            items = await Task.Run(QueryVideos);
        }
        catch (Exception ex)
        {
            // A refused query (for example, storage permission denied) is reported, so the caller
            // still ends the refresh.
            await DisplayAlert("Записи видео", "Не удалось загрузить: " + ex.Message, "OK");
            return;
        }
        // Clearing only once the query is back, with no await before the items are added, lets
        // every load rebuild the list from scratch, even when a pull overlaps the load on appearing.
        _videos.Clear();
        foreach (var v in items)
            _videos.Add(v);
    }

    // Запрос списка видео из MediaStore — только файлы из папки CYMEVIK
    private List<VideoItem> QueryVideos()
    {
        var result = new List<VideoItem>();

        var resolver = Android.App.Application.Context.ContentResolver!;
        var uri      = Android.Provider.MediaStore.Video.Media.ExternalContentUri!;

        string[] projection =
        {
            Android.Provider.MediaStore.Video.VideoColumns.Id!,
            Android.Provider.MediaStore.Video.VideoColumns.DisplayName!,
            Android.Provider.MediaStore.Video.VideoColumns.DateAdded!
        };

        // Android 10+ хранит путь в MediaColumns.RELATIVE_PATH
        // Android 9- — в MediaColumns.DATA (полный путь)
        string pathColumn = Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q
                          ? Android.Provider.MediaStore.IMediaColumns.RelativePath!
                          : Android.Provider.MediaStore.IMediaColumns.Data!;

        // On API 29 and above the filter matches a relative path containing CYMEVIK; below that,
        // the full file path must contain a /CYMEVIK/ directory.
        string selection  = OperatingSystem.IsAndroidVersionAtLeast(29)
                          ? $"{pathColumn} LIKE ?"
                          : $"{Android.Provider.MediaStore.IMediaColumns.Data} LIKE ?";

        // На Android 10+ папка сохраняется как "CYMEVIK/" внутри пути
        string[] selectionArgs = Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q
            ? new[] { "%CYMEVIK%" }
            : new[] { "%/CYMEVIK/%" };

        // DATE_ADDED holds seconds since the Unix epoch, so descending order puts the newest first
        // and is read back with FromUnixTimeSeconds.
        string sortOrder = Android.Provider.MediaStore.Video.VideoColumns.DateAdded + " DESC";

        using var cursor = resolver.Query(uri, projection, selection, selectionArgs, sortOrder);
        // A null cursor returns an empty list, which LoadAsync treats as a successful load and so
        // empties the page.
        if (cursor == null) return result;

        // A missing column throws here, and the exception reaches the catch in LoadAsync, which
        // shows the alert.
        int idCol   = cursor.GetColumnIndexOrThrow(Android.Provider.MediaStore.Video.VideoColumns.Id);
        int nameCol = cursor.GetColumnIndexOrThrow(Android.Provider.MediaStore.Video.VideoColumns.DisplayName);
        int dateCol = cursor.GetColumnIndexOrThrow(Android.Provider.MediaStore.Video.VideoColumns.DateAdded);

        while (cursor.MoveToNext())
        {
            long   id       = cursor.GetLong(idCol);
            string name     = cursor.GetString(nameCol) ?? "видео";
            long   dateSec  = cursor.GetLong(dateCol);
            // The row id is appended to the collection URI, so id 42 gives that URI followed by
            // /42.
            var    videoUri = Android.Content.ContentUris.WithAppendedId(uri, id);
            var    date     = DateTimeOffset.FromUnixTimeSeconds(dateSec).LocalDateTime;

            // Миниатюра
            ImageSource? thumb = null;
            try
            {
                // LoadThumbnail exists only from API 29, so older devices get a null Thumb.
                if (OperatingSystem.IsAndroidVersionAtLeast(29))
                {
                    var bmp = resolver.LoadThumbnail(videoUri, new Android.Util.Size(200, 140), null);
                    if (bmp != null)
                    {
                        using var stream = new System.IO.MemoryStream();
                        bmp.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 80, stream);
                        // Copying to an array lets each call of the stream factory open a fresh
                        // stream over the same bytes after this stream is disposed.
                        var bytes = stream.ToArray();
                        thumb = ImageSource.FromStream(() => new System.IO.MemoryStream(bytes));
                    }
                }
            }
            catch { }

            // Any thumbnail failure is swallowed above, so the row is still added with a null
            // Thumb.
            result.Add(new VideoItem
            {
                DisplayName = name,
                DateText    = date.ToString("dd.MM.yyyy  HH:mm"),
                Uri         = videoUri.ToString()!,
                Thumb       = thumb
            });
        }

        return result;
    }

    private void OnItemTapped(object sender, EventArgs e)
    {
        // The tapped view's BindingContext is the VideoItem of its template row; other senders are
        // ignored.
        if (sender is View view && view.BindingContext is VideoItem item)
            OpenVideo(item.Uri);
    }

    private void OnOpenClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.BindingContext is VideoItem item)
            OpenVideo(item.Uri);
    }

    private void OpenVideo(string uri)
    {
        // If no app can handle the intent, StartActivity throws and the empty catch makes the tap
        // do nothing.
        try
        {
            // Without a current activity the application context is used, which is why NewTask is
            // added below.
            var ctx = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity
                      ?? Android.App.Application.Context;

            var intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.Parse(uri), "video/*");
            // GrantReadUriPermission lets the receiving player read the content URI.
            intent.AddFlags(Android.Content.ActivityFlags.NewTask |
                            Android.Content.ActivityFlags.GrantReadUriPermission);
            ctx.StartActivity(intent);
        }
        catch { }
    }

    private async void OnBackClicked(object sender, EventArgs e) =>
        await Shell.Current.GoToAsync("//MainPage");

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the hardware back press; the navigation is dispatched because
        // this override cannot await.
        Dispatcher.Dispatch(async () => await Shell.Current.GoToAsync("//MainPage"));
        return true;
    }

    /// <summary>
    /// Plain row data for the list template; Thumb is null whenever no thumbnail could be made.
    /// </summary>
    public class VideoItem
    {
        public string DisplayName { get; set; }
        public string DateText    { get; set; }
        public string Uri         { get; set; }
        public ImageSource? Thumb { get; set; }
    }
}
