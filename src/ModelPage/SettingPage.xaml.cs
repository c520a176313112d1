/*
 * Settings page code that copies each change of the two display toggles and the serial into
 * DataBank, which the other pages read, and into Preferences under the keys StandartCheck,
 * SpeedCheck and DeviceSerial.
 */
namespace CYMEVIK.ModelPage;

public partial class SettingPage : ContentPage
{
    public SettingPage()
    {
        InitializeComponent();
        // Both display toggles default to shown, as in MainPage; each change is saved at once.
        StandartSwitch.IsToggled = Preferences.Get("StandartCheck", true);
        SpeedSwitch.IsToggled = Preferences.Get("SpeedCheck", true);
        SerialEntry.Text = DataBank.DeviceSerial;
    }

    private void OnStandartToggled(object sender, ToggledEventArgs e)
    {
        DataBank.standartCheck = e.Value;
        Preferences.Set("StandartCheck", e.Value);
    }

    private void OnSpeedToggled(object sender, ToggledEventArgs e)
    {
        DataBank.speedCheck = e.Value;
        Preferences.Set("SpeedCheck", e.Value);
    }

    private void OnSerialChanged(object sender, TextChangedEventArgs e)
    {
        // A cleared or null text is saved as an empty serial, and outer spaces are cut, so " AB12
        // " is stored as "AB12".
        DataBank.DeviceSerial = e.NewTextValue?.Trim() ?? "";
        Preferences.Set("DeviceSerial", DataBank.DeviceSerial);
    }

    private void OnMenuClicked(object sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }
}
