/*
 * Lists the paired Bluetooth devices and lets the user connect to one of them. The list is
 * reloaded each time the page appears, when the app resumes while the page is showing, and on
 * refresh. Picking a device opens a status popup and tries to connect by the device's address. The
 * page then waits for the user to press Ok. If the connection succeeded, the service is passed to
 * the main page and the page is popped.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CYMEVIK.back;
using CYMEVIK.PopupViews;
using System.Collections.ObjectModel;

namespace CYMEVIK.ModelPage;

public partial class BluetoothConnect : ContentPage
{
    private readonly IBluetoothService _bluetoothService;
    private readonly ObservableCollection<BluetoothDeviceModel> _devices;
    /// <summary>
    /// Assigned only after ConnectAsync returns true; the selection handler checks it after the
    /// popup closes to decide whether to leave the page.
    /// </summary>
    private BluetoothDeviceModel _connectedDevice;

    public BluetoothConnect(IBluetoothService bluetoothService)
	{
		InitializeComponent();
        _bluetoothService = bluetoothService;
        _devices = new ObservableCollection<BluetoothDeviceModel>();
        // The list is bound once to this collection instance, so the Clear and Add calls in
        // LoadDevicesAsync update it in place.
        lvBluetoothBoundedDevices.ItemsSource = _devices;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Подписываемся на событие возврата приложения из фона
        App.AppResumed += OnAppResumed;
        await LoadDevicesAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Отписываемся от события
        App.AppResumed -= OnAppResumed;
    }

    private async void OnAppResumed()
    {
        // Обновляем список устройств при возврате приложения из фона
        await LoadDevicesAsync();
    }

    private async Task LoadDevicesAsync()
    {
        var pairedDevices = await _bluetoothService.GetPairedDevicesAsync();

        // Clearing after the await keeps the old entries visible during the fetch, and replacing
        // rather than appending avoids duplicates across reloads.
        _devices.Clear();

        foreach (var device in pairedDevices)
        {
            _devices.Add(device);
        }
    }

    private async void RefreshBtn_Clicked(object sender, EventArgs e)
    {
        await LoadDevicesAsync();
    }

    private async void lvBluetoothBoundedDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var device = e.CurrentSelection.FirstOrDefault() as BluetoothDeviceModel;

        if (device == null)
            return;

        // Очищаем выбор
        lvBluetoothBoundedDevices.SelectedItem = null;

        // The popup is created fresh on each selection, so its Ok subscription is never shared
        // between attempts.
        var statusPopup = new ConnectionStatusPopup();
        var completionSource = new TaskCompletionSource<bool>();

        try
        {
            // Подписываемся на событие нажатия кнопки Ok
            statusPopup.OkClicked += (s, args) => completionSource.TrySetResult(true);

            // Показываем попап с уведомлением о состоянии подключения
            this.ShowPopup(statusPopup);

            // Подключаемся к устройству
            if (await _bluetoothService.ConnectAsync(device.Address))
            {
                _connectedDevice = device;
                statusPopup.ShowSuccessState(device.Name);
            }
            else
            {
                statusPopup.ShowErrorState();
            }

            // Ожидаем закрытия попапа
            await completionSource.Task;

            if (_connectedDevice != null)
            {
                // Передаем подключенный сервис и возвращаемся на главный экран
                MainPage.Instance?.SetBluetoothService(_bluetoothService);
                await Shell.Current.Navigation.PopAsync();
            }
        }
        catch (Exception)
        {
            // Any exception from showing the popup, connecting or navigating is swallowed after
            // the popup is closed, so the page stays open.
            statusPopup.Close();
        }
    }

    private void OpenBluetoothSettings_Clicked(object sender, EventArgs e)
    {
        _bluetoothService.OpenBluetoothSettings();
    }

    private async void BackPageClicked(object sender, EventArgs e)
    {
        await Shell.Current.Navigation.PopAsync();
    }
}
