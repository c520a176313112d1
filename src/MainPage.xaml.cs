/*
 * Shows live speed and odometer readings from a Bluetooth device on a dial and in labels. Incoming
 * bytes are gathered in a shared buffer and cut into framed packets, and two five-byte groups in
 * each packet are rebuilt into floats that update the views and DataBank. A one-second timer
 * zeroes the speed when no packet has arrived for five ticks, and each decoded packet restarts
 * that count. Connection changes swap the connect button in and out and start a needle sweep.
 * SetBluetoothService must be called before any data or status reaches the page.
 */
using System.Threading;
using System.Threading.Tasks;
using CYMEVIK.back;
using CYMEVIK.ModelPage;
using Microsoft.Extensions.DependencyInjection;

namespace CYMEVIK;

public partial class MainPage : ContentPage
{
    private SpeedometerDrawable _drawable;
    /// <summary>
    /// Set to 1 only when a needle sweep runs to its end, and back to 0 on disconnect; the timer
    /// redraws the dial only while it is 1, so it does not interfere with a sweep.
    /// </summary>
    private float animation;
    private CancellationTokenSource _animationToken;
    /// <summary>
    /// Holds bytes not yet framed into packets; every access locks on the list itself.
    /// </summary>
    private readonly List<byte> _receiveBuffer = new();
    private IBluetoothService _bluetoothService;
    private IDispatcherTimer _timer;
    /// <summary>
    /// Counts timer ticks since the last decoded packet; ProcessPacket sets it back to 0 on the
    /// main thread.
    /// </summary>
    private int _counter;
    /// <summary>
    /// Raised by SetBluetoothService after the page's handlers are attached, with the service just
    /// set.
    /// </summary>
    public static event Action<IBluetoothService> BluetoothServiceInitialized;

    public static MainPage Instance { get; private set; }
    public MainPage()
    {
        InitializeComponent();
        
        _drawable = new SpeedometerDrawable();
        SpeedometerView.Drawable = _drawable;
        
        // Both display switches default to true and the serial defaults to empty when nothing was
        // saved.
        DataBank.standartCheck = Preferences.Get("StandartCheck", true);
        
        DataBank.speedCheck = Preferences.Get("SpeedCheck", true);
        DataBank.DeviceSerial = Preferences.Get("DeviceSerial", "");
        Instance = this;
        StartDispatcherTimer();
    }

    private void StartDispatcherTimer()
    {
        _timer = this.Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (s, e) =>
        {
            _counter++;
            // The counter is not reset here, so after five quiet seconds every further tick pushes
            // zero speed again until a packet arrives.
            if (_counter >= 5)
            {
                DataBank.PushSpeed(0f,DataBank.CurrentOdom);
                
                SpeedMeaning.Text = "0.0 км/ч";
                _drawable.Speed = 0f;
                
                if(animation == 1){
                    SpeedometerView.Invalidate();
                }
                
            }
        };
        _timer.Start();
    }
    

    protected override void OnAppearing()
    {
        
        // Runs each time the page is shown, so flags changed on other pages take effect on return.
        if (DataBank.standartCheck)
        {
            StandartSpeedWindow.IsVisible = true;
        }
        else
        {
            StandartSpeedWindow.IsVisible = false;
        }

        if (DataBank.speedCheck)
        {
            SpeedometerSpeedWindow.IsVisible = true;
        }
        else
        {
            SpeedometerSpeedWindow.IsVisible = false;
        }
    }

    public IBluetoothService GetBluetoothService()
    {
        return _bluetoothService;
    }

    public void SetBluetoothService(IBluetoothService service)
    {
        // A null service is ignored and the previous one is kept; GetBluetoothService returns null
        // until the first non-null call.
        if (service == null) return;
        _bluetoothService = service;
        
        // Each connect hands the same shared service over again, so the handlers are taken off
        // first and every event reaches the page once.
        _bluetoothService.ConnectionStatusChanged -= OnConnectionStatusChanged;
        _bluetoothService.DataReceived -= OnDataReceived;
        _bluetoothService.ConnectionStatusChanged += OnConnectionStatusChanged;
        _bluetoothService.DataReceived += OnDataReceived;
        // Brings the button and lamps in line with the state the service already has, since no
        // status event may follow.
        UpdateConnectButton(_bluetoothService.IsConnected);
        BluetoothServiceInitialized?.Invoke(_bluetoothService);
    }

    private async void UpdateConnectButton(bool isConnected)
    {
        if (isConnected)
        {
            ConnectBluetoothBtn.IsVisible = false;
            // Stops any earlier sweep so two loops never drive the needle at once.
            _animationToken?.Cancel();
            _animationToken = new CancellationTokenSource();
            await AnimateNeedleAsync(_animationToken.Token);
        }
        else
        { 
            // A sweep still running is cancelled, so it cannot hide the lamps after the drop.
            _animationToken?.Cancel();
            ConnectBluetoothBtn.Opacity = 0;
            ConnectBluetoothBtn.Scale = 0.5;
            ConnectBluetoothBtn.IsVisible = true;
            // The fade and the scale run together for about 400 ms before the label and lamps
            // change.
            await Task.WhenAll(
                ConnectBluetoothBtn.FadeTo(1, 400),
                ConnectBluetoothBtn.ScaleTo(1, 400, Easing.SpringOut)
            );
            ConnectLabelBtc.Text = "Переподключиться";
            check.IsVisible = true;
            akb.IsVisible = true;
            brakes.IsVisible = true;
            lowpressureiol.IsVisible = true;
            lowleveloil.IsVisible = true;
            warning.IsVisible = true;
            animation = 0;

        }
        
    }

    private void OnConnectionStatusChanged(object sender, bool isConnected)
    {
        // Handlers run UpdateConnectButton on the main thread because it changes views.
        Device.BeginInvokeOnMainThread(() => { UpdateConnectButton(isConnected); });
    }
    
    
    private void OnDataReceived(object sender, byte[] data)
    {
        // While this flag is set, incoming bytes are dropped, not kept for later.
        if (DataBank.infBlueCheck) return;
        lock (_receiveBuffer)
            _receiveBuffer.AddRange(data);

        TryParsePackets();
    }

    private void TryParsePackets()
    {
        lock (_receiveBuffer)
        {
            while (true)
            {
                if (_receiveBuffer.Count < 1)
                    return;

                // The header's high bit marks a packet start and its low seven bits count the info
                // bytes after it; for example, 0x9E gives 30 info bytes and 31 in all, just enough
                // for ProcessPacket, while 0x80 gives an empty packet that ProcessPacket ignores.
                byte header = _receiveBuffer[0];

                if ((header & 0x80) == 0) // не наш пакет → удаляем байт
                {
                    _receiveBuffer.RemoveAt(0);
                    continue;
                }

                int info = header & 0x7F;      // длина инфо-части
                int totalLength = 1 + info;    // размер всего пакета

                if (_receiveBuffer.Count < totalLength) // пакет не готов → выходим
                    return;

                // берём инфо-часть пакета
                byte[] packet = _receiveBuffer.GetRange(1, info).ToArray();
                // Header and info bytes are removed together, so the buffer again starts at the
                // next header.
                _receiveBuffer.RemoveRange(0, totalLength);

                ProcessPacket(packet);
            }
        }
    }
    
    private void ProcessPacket(byte[] packet)
    {
        try {
        // Thirty bytes is the minimum because the odometer group reads indexes 25 through 29.
        if (packet == null || packet.Length < 30)
            return;

        // UbinUnpack4 возвращает 32-битные байты для каждого поля
        byte[] speedBytes = UbinUnpack4(packet, 10); 
        byte[] odoBytes   = UbinUnpack4(packet, 25);
        
        // Превращаем байты прямо в float (сохраняя точность)
        float speed = BitConverter.ToSingle(speedBytes, 0);
        // The raw value is divided by 1000 and shown with three decimals as kilometres.
        float odometer = BitConverter.ToSingle(odoBytes, 0)/1000;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            SpeedMeaning.Text = $"{speed:F1} км/ч";
            OdomMeaning.Text = $"{odometer:F3} км";
            DataBank.PushSpeed(speed,odometer);
            SpeedometerOmodmeter.Text = $"{odometer:F3} км";
            _counter = 0;
            _drawable.Speed = speed;
            SpeedometerView.Invalidate();
        });
        }
        catch (Exception)
        {
        }
    }
    
    private byte[] UbinUnpack4(byte[] buffer, int offset)
    {
        byte[] result = new byte[4];
        byte[] chunk = new byte[5];
        // Each group is four data bytes followed by one byte whose low four bits hold their high
        // bits.
        System.Array.Copy(buffer, offset, chunk, 0, 5);

        // Байт со старшими битами — последний из 5
        byte maskByte = chunk[4]; 

        // Переносим соответствующий бит маски в старший бит каждого байта
        result[0] = (byte)(chunk[0] | ((maskByte & 0x01) << 7));
        // Example: chunk 12 34 56 78 05 has mask bits 0 and 2 set, giving 92 34 D6 78.
        result[1] = (byte)(chunk[1] | ((maskByte & 0x02) << 6));
        result[2] = (byte)(chunk[2] | ((maskByte & 0x04) << 5));
        result[3] = (byte)(chunk[3] | ((maskByte & 0x08) << 4));

        return result;
    }
    
    private async Task AnimateNeedleAsync(CancellationToken token)
    {
        // Steps by 4 every 10 ms, 61 frames up from 0 to 240 and 61 down, so a full sweep takes at
        // least about 1.2 s.
        float speed = 0;
        while (speed <= 240)
        {
            if (token.IsCancellationRequested) return;
            _drawable.Speed = speed;
            SpeedometerView.Invalidate();
            await Task.Delay(10);
            speed += 4;
        }
        
        speed =240;
        while (speed >= 0)
        {
            if (token.IsCancellationRequested) return;
            _drawable.Speed = speed;
            SpeedometerView.Invalidate();
            await Task.Delay(10);
            speed -= 4;
        }
        // Reached only when both loops finish without cancellation, so a cancelled sweep leaves
        // the lamps shown and the flag at 0.
        check.IsVisible = false;
        akb.IsVisible = false;
        brakes.IsVisible = false;
        lowpressureiol.IsVisible = false;
        lowleveloil.IsVisible = false;
        warning.IsVisible = false;
        animation = 1;
    }

    private void OnMenuClicked(object sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }

    private async void BluetoothConnectBtn(object sender,  TappedEventArgs e)
    {
        // The page comes from the service container; if it cannot be resolved, an alert is shown
        // instead of navigating.
        var connectPage = App.Services.GetService<BluetoothConnect>();
        if (connectPage == null)
        {
            await DisplayAlert("Ошибка", "Не удалось создать страницу BluetoothConnect через DI.", "OK");
            return;
        }
        await Shell.Current.Navigation.PushAsync(connectPage);
    }
    
    private async void BluetoothConnectBtnBar(object sender, EventArgs e)
    {
        // Does the same as BluetoothConnectBtn, for a handler that takes plain EventArgs.
        var connectPage = App.Services.GetService<BluetoothConnect>();
        if (connectPage == null)
        {
            await DisplayAlert("Ошибка", "Не удалось создать страницу BluetoothConnect через DI.", "OK");
            return;
        }
        await Shell.Current.Navigation.PushAsync(connectPage);
    }
    private async void OnRecordVideoTapped(object sender, TappedEventArgs e)
    {
        await Shell.Current.Navigation.PushAsync(new ModelPage.RecordPage());
    }

    private void ResetTapped(object sender, TappedEventArgs e)
    {
        // Only the two labels are cleared; DataBank keeps its odometer, and the next packet writes
        // its own value back.
        OdomMeaning.Text = "0.000 км";
        SpeedometerOmodmeter.Text = "0.000 км";
        SpeedometerView.Invalidate();
    }
}
