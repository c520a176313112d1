/*
 * Opens the Shell flyout menu when its menu control is clicked.
 */
namespace CYMEVIK.ModelPage;

public partial class InformPage : ContentPage
{
    public InformPage()
    {
        InitializeComponent();
    }

    private void OnMenuClicked(object sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }
}
