/*
 * Runs a camera recording screen in which one button starts and stops recording on cameraPreview,
 * and the preview's saved and failed events feed back into the page. A saved clip's URI is kept so
 * the gallery button can open that clip, and a failure resets the button to its idle state. While
 * the page is visible it listens for DataBank.SpeedShotTriggered and takes preview screenshots.
 * Starting and stopping a recording also write DataBank's static recording fields.
 */
using CommunityToolkit.Maui.Views;

namespace CYMEVIK.ModelPage;

public partial class RecordPage : ContentPage
{
    /// <summary>
    /// Chooses which branch OnRecordClicked runs, so it must always match the button text and the
    /// indicator. OnRecordingFailed also clears it.
    /// </summary>
    private bool _isRecording = false;
    /// <summary>
    /// Stays null until the first clip is saved. After that, OnGalleryClicked opens this clip
    /// rather than a generic video viewer.
    /// </summary>
    private string? _lastSavedUri;

    public RecordPage()
    {
        InitializeComponent();
        cameraPreview.RecordingSaved += OnRecordingSaved;
        cameraPreview.RecordingFailed += OnRecordingFailed;
    }

    private void OnRecordingSaved(object? sender, string uri)
    {
        // The URI is stored before the popup is shown, and the popup is marshaled onto the main
        // thread because it creates UI.
        _lastSavedUri = uri;
        MainThread.BeginInvokeOnMainThread(() =>
            this.ShowPopup(new PopupViews.RecordSavedPopup(uri)));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Subscribing here and removing the handler in OnDisappearing limits screenshot capture to
        // the time the page is on screen.
        DataBank.SpeedShotTriggered += OnSpeedShot;
        var status = await Permissions.RequestAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
        {
            await DisplayAlert("Нет доступа", "Нужно разрешение на камеру.", "OK");
            await Shell.Current.Navigation.PopAsync();
            return;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        DataBank.SpeedShotTriggered -= OnSpeedShot;
        // If the page leaves mid-recording, the clip is stopped so it is not left running
        // unattended, through the Стоп branch, so a return finds the page idle.
        if (_isRecording) OnRecordClicked(this, EventArgs.Empty);
    }

    private void OnSpeedShot()
    {
        // The capture is marshaled onto the main thread because the event carries no thread
        // guarantee.
        MainThread.BeginInvokeOnMainThread(() => cameraPreview.CaptureScreenshot());
    }

    private void SaveScreenshotToGallery(byte[] png)
    {
        var name = $"CYMEVIK_{DateTime.Now:yyyyMMdd_HHmmss}";
        var ctx  = Android.App.Application.Context;
        var values = new Android.Content.ContentValues();
        values.Put(Android.Provider.MediaStore.IMediaColumns.DisplayName, name);
        values.Put(Android.Provider.MediaStore.IMediaColumns.MimeType,    "image/png");
        if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q)
            values.Put(Android.Provider.MediaStore.IMediaColumns.RelativePath,
                       Android.OS.Environment.DirectoryPictures + "/CYMEVIK");

        var resolver = ctx.ContentResolver;
        var uri = resolver.Insert(Android.Provider.MediaStore.Images.Media.ExternalContentUri, values);
        if (uri != null)
            using (var stream = resolver.OpenOutputStream(uri))
            {
                stream!.Write(png, 0, png.Length);
                stream.Flush();
            }
    }

    private void OnRecordClicked(object sender, EventArgs e)
    {
        if (!_isRecording)
        {
            // Each start clears the per-recording flag and stamps the start time. The Stop branch
            // sets the time back to null, so null means no recording is running.
            DataBank.SpeedShotDoneThisRecording = false;
            DataBank.RecordStartTime = DateTime.Now;
            cameraPreview.StartRecording();
            _isRecording       = true;
            RecordBtn.Text     = "■ Стоп";
            RecIndicator.IsVisible = true;
        }
        else
        {
            cameraPreview.StopRecording();
            DataBank.RecordStartTime = null;
            _isRecording       = false;
            RecordBtn.Text     = "● Запись";
            RecIndicator.IsVisible = false;
        }
    }

    private async void OnGalleryClicked(object sender, EventArgs e)
    {
        try
        {
            // When no activity is current, the code falls back to the application context. That is
            // why NewTask is added below in both branches.
            var ctx = Platform.CurrentActivity ?? Android.App.Application.Context;
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
            if (!string.IsNullOrEmpty(_lastSavedUri))
            {
                // Открываем последнее сохранённое видео
                intent.SetDataAndType(Android.Net.Uri.Parse(_lastSavedUri), "video/*");
                // Lets the receiving app read the content URI that this app wrote.
                intent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
            }
            else
            {
                // Открываем просмотр видео
                intent.SetType("video/*");
            }
            intent.AddFlags(Android.Content.ActivityFlags.NewTask);
            ctx.StartActivity(intent);
        }
        catch (Exception ex) { await DisplayAlert("Галерея", "Не удалось открыть: " + ex.Message, "OK"); }
    } private async void OnRecordingFailed(object? sender, string error)
    {
        // Returns the button and indicator to the idle state, so the next tap takes the start
        // branch.
        _isRecording            = false;
        RecordBtn.Text          = "● Запись";
        RecIndicator.IsVisible  = false;
        await DisplayAlert("Ошибка записи", error, "OK");
    }

    private async void OnBackClicked(object sender, EventArgs e)
        => await Shell.Current.Navigation.PopAsync();

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the default back handling, and the pop is dispatched instead, the
        // same as OnBackClicked.
        Dispatcher.Dispatch(async () => await Shell.Current.Navigation.PopAsync());
        return true;
    }
}
