/*
 * Shows a message passed in by the caller, and closes with the result true on OK.
 */
using CommunityToolkit.Maui.Animations;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;

namespace CYMEVIK.PopupViews;

public partial class InfoPopup : Popup
{
    public InfoPopup(string message)
    {
        InitializeComponent();
        MessageLabel.Text = message;
    }

    private void OkButton_Clicked(object sender, EventArgs e)
    {
        Close(true);
    }
}
