/*
 * Shows connection progress in a popup. It opens in a connecting state with no OK button, and the
 * caller switches it to error or success. OK raises OkClicked and then closes with the result
 * true.
 */
using CommunityToolkit.Maui.Animations;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;
using CYMEVIK.ModelPage;
using CYMEVIK.back;

namespace CYMEVIK.PopupViews;

public partial class ConnectionStatusPopup : Popup
{
    public event EventHandler? OkClicked;

    public ConnectionStatusPopup()
    {
        InitializeComponent();
        ShowConnectingState();
    }

    private void ShowConnectingState()
    {
        MessageLabel.Text = "Идет подключение...";
        OkButton.IsVisible = false;

        IconImage.Source = "connect.gif";
    }

    public void ShowErrorState()
    {
        MessageLabel.Text = "Не удалось подключиться";
        OkButton.IsVisible = true;

        IconImage.Source = "otmena.gif";
    }

    public void ShowSuccessState(string deviceName)
    {
        // With deviceName "HC-05", the label shows the success line, then "HC-05" on a second
        // line.
        MessageLabel.Text = $"Успешно подключено к\n{deviceName}";
        OkButton.IsVisible = true;

        IconImage.Source = "ok.gif";
    }

    private void OkButton_Clicked(object? sender, EventArgs e)
    {
        OkClicked?.Invoke(this, EventArgs.Empty);
        // OkClicked is raised before Close, so handlers run while the popup is still open.
        Close(true);
    }
}
