/*
 * After a video is saved, offers to rename it or share it through its content URI. An empty name
 * falls back to a default built from DataBank.DeviceSerial and today's date. Both buttons close
 * the popup with the result true.
 */
using CommunityToolkit.Maui.Animations;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Media;

namespace CYMEVIK.PopupViews;

public partial class RecordSavedPopup : Popup
{
    private readonly string _uri;

    public RecordSavedPopup(string uri)
    {
        InitializeComponent();
        _uri = uri;
        NameEntry.Placeholder = DefaultName();
    }

    /// <summary>
    /// Built fresh on each call, so the date is today's at the moment of the call, e.g. serial 123
    /// gives "CYMEVIK № 123_05.03.24".
    /// </summary>
    private string DefaultName()
    {
        var serial = DataBank.DeviceSerial;
        // A blank serial puts a dashed number in its place, e.g. "CYMEVIK № -----_05.03.24".
        var numberPart = string.IsNullOrWhiteSpace(serial) ? "CYMEVIK № -----" : "CYMEVIK № " + serial;
        var dateStr = DateTime.Now.ToString("dd.MM.yy");
        return $"{numberPart}_{dateStr}";
    }

    private void OkButton_Clicked(object sender, EventArgs e)
    {
        var name = NameEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            // An empty or blank entry gets the default name, not the placeholder text shown
            // earlier.
            name = DefaultName();
        }

        TryRename(name);
        Close(true);
    }

    private void TryRename(string name)
    {
        try
        {
            // Without a URI there is nothing to rename, and the popup still closes.
            if (string.IsNullOrEmpty(_uri))
                return;
            
            // The extension is added only when missing, case-insensitively, so "clip.MP4" stays as
            // it is.
            if (!name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                name += ".mp4";
            
            var ctx = global::Android.App.Application.Context;
            var values = new global::Android.Content.ContentValues();
            // Renames by updating the media row's display-name column through the content
            // resolver; any failure leaves the name unchanged.
            values.Put("_display_name", name);
            ctx.ContentResolver.Update(global::Android.Net.Uri.Parse(_uri), values, null, null);
        }
        catch { }
    }

    private async void ShareButton_Clicked(object sender, EventArgs e)
    {
        try
        {
            // The current activity is preferred, and the application context is the fallback.
            var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? global::Android.App.Application.Context;

            var intent = new global::Android.Content.Intent(global::Android.Content.Intent.ActionSend);
            intent.SetType("video/*");
            if (!string.IsNullOrEmpty(_uri))
            {
                intent.PutExtra(global::Android.Content.Intent.ExtraStream, global::Android.Net.Uri.Parse(_uri));
            }
            // Lets the chosen app read the content URI, which it could not open otherwise.
            intent.AddFlags(global::Android.Content.ActivityFlags.GrantReadUriPermission);

            var chooser = global::Android.Content.Intent.CreateChooser(intent, "Поделиться видео");
            chooser.AddFlags(global::Android.Content.ActivityFlags.NewTask);
            context.StartActivity(chooser);
        }
        catch { }

        // Closes whether or not the share sheet opened.
        Close(true);
    }
}
