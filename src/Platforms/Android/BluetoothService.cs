/*
 * Wraps the device's Bluetooth adapter to list paired devices and to hold one RFCOMM connection,
 * opened by MAC address. ConnectAsync opens the socket, takes its streams and starts two
 * background loops. One loop reads incoming bytes into DataReceived. The other polls every two
 * seconds for a closed socket or a disabled adapter. Status changes go out through
 * ConnectionStatusChanged. DisconnectAsync cancels both loops' tokens and closes the streams and
 * socket.
 */
using Android.Bluetooth;
using Android.Content;
using Java.Util;
using AndroidX.Core.Content;
using Android;
using CYMEVIK.back;

namespace CYMEVIK.Platforms.Android;

public class BluetoothService : IBluetoothService
{
    private global::Android.Bluetooth.BluetoothAdapter? _adapter;
    private global::Android.Bluetooth.BluetoothSocket? _socket;
    private Stream? _inputStream;
    private Stream? _outputStream;
    /// <summary>
    /// Cancels the read loop started by ConnectAsync.
    /// </summary>
    private CancellationTokenSource? _readCts;
    private bool _isConnected;
    /// <summary>
    /// Cancels the monitor loop started by ConnectAsync.
    /// </summary>
    private CancellationTokenSource? _monitorToken;

    public event EventHandler<bool>? ConnectionStatusChanged;
    public event EventHandler<byte[]>? DataReceived;

    public BluetoothService()
    {
        // DefaultAdapter is null on hardware without Bluetooth, so each method checks _adapter
        // before using it.
        _adapter = global::Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
    }
    
    private async Task MonitorConnectionAsync(CancellationToken token)
{
    try
    {
        while (!token.IsCancellationRequested)
        {
            // Cancelling the token makes the delay throw, and the catch below ends the loop
            // quietly.
            await Task.Delay(2000, token);

            // 1) Сокет уже не подключён — считаем, что линия разорвана.
            if (_socket == null || !_socket.IsConnected)
            {
                // The flag is set without the setter, so listeners get false once, from the
                // invoke below.
                _isConnected = false;
                ConnectionStatusChanged?.Invoke(this, false);
                break;
            }

            // 2) Если адаптер Bluetooth выключен — тоже считаем линию разорванной
            if (_adapter == null || !_adapter.IsEnabled)
            {
                _isConnected = false;
                ConnectionStatusChanged?.Invoke(this, false);
                break;
            }
        }
    }
    catch (Exception)
    {
    }
}
    
    public void OpenBluetoothSettings()
    {
        try
        {
            // Открываем системные настройки Bluetooth
            var context = global::Android.App.Application.Context;
            var intent = new Intent(global::Android.Provider.Settings.ActionBluetoothSettings);
            // NewTask is required because the activity is started from the application context,
            // not from an activity.
            intent.AddFlags(ActivityFlags.NewTask);
            context.StartActivity(intent);
        }
        catch (Exception ex)
        {
        }
    }

    /// <inheritdoc />
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // Fires the event only on a real change, so setting the same value twice notifies
            // once.
            if (_isConnected != value)
            {
                _isConnected = value;
                ConnectionStatusChanged?.Invoke(this, _isConnected);
            }
        }
    }

    /// <inheritdoc />
    public Task<List<BluetoothDeviceModel>> GetPairedDevicesAsync()
    {
        var result = new List<BluetoothDeviceModel>();
        
        try
        {
            if (_adapter != null && _adapter.IsEnabled)
            {
                // Lists only already-paired devices, with no discovery scan; when the adapter is
                // off or missing, the list comes back empty.
                var paired = _adapter.BondedDevices;
                foreach (var device in paired)
                {
                    result.Add(new BluetoothDeviceModel
                    {
                        Name = device.Name,
                        Address = device.Address
                    });
                }
            }
        }
        catch (Exception ex)
        {
        }
        // The work is synchronous and is wrapped in an already completed task.
        return Task.FromResult(result);
    }

    /// <inheritdoc />
public async Task<bool> ConnectAsync(string macAddress)
{
    if (_adapter == null || !_adapter.IsEnabled)
        return false;
    
    try
    {
        // A malformed MAC makes GetRemoteDevice throw; the catch below turns that into a false
        // result.
        var device = _adapter.GetRemoteDevice(macAddress);
        var uuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
        _socket = device.CreateRfcommSocketToServiceRecord(uuid);

        // Connect blocks until the link is up or fails, so it runs on a thread-pool thread.
        await Task.Run(() => { _socket.Connect(); });

        _inputStream = _socket.InputStream;
        _outputStream = _socket.OutputStream;
        
        // Subscribers get true here, once: the flag below is set without the setter.
        ConnectionStatusChanged?.Invoke(this, true);

        _readCts = new CancellationTokenSource();
        _monitorToken = new CancellationTokenSource();
        // Both loops are fire-and-forget; they stop only through their tokens, a closed socket or
        // an exception.
        _ = Task.Run(() => ListenForDataAsync(_readCts.Token));
        _ = Task.Run(() => MonitorConnectionAsync(_monitorToken.Token));
            
        _isConnected = true;
        return true;
    }
    catch (Exception ex)
    {
        // The socket of a failed connect is closed, so its native socket is not leaked.
        try { _socket?.Close(); } catch { }
        ConnectionStatusChanged?.Invoke(this, false);
        IsConnected = false;
        return false;
    }
}

    private async Task ListenForDataAsync(CancellationToken token)
    {
        var buffer = new byte[1024];
        try
        {
            // The loop also ends when the socket closes; a read on a closed stream throws and is
            // swallowed below.
            while (!token.IsCancellationRequested && (_socket?.IsConnected ?? false))
            {
                // Each read returns whatever has arrived, up to 1024 bytes, so message boundaries
                // are not kept. For example, 1500 bytes sent at once can arrive as 1024 and then
                // 476.
                int bytesRead = await _inputStream!.ReadAsync(buffer, 0, buffer.Length, token);
                if (bytesRead > 0)
                {
                    var data = new byte[bytesRead];
                    Array.Copy(buffer, data, bytesRead);
                    // Raised on a background thread, so handlers that touch the UI must switch to
                    // the main thread.
                    DataReceived?.Invoke(this, data);
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <inheritdoc />
    public async Task SendDataAsync(byte[] data)
    {
        try
        {
            // Does nothing when not connected; write and flush errors pass through to the caller.
            if (_socket?.IsConnected == true && _outputStream != null)
            {
                await _outputStream.WriteAsync(data, 0, data.Length);
                await _outputStream.FlushAsync();
            }
        }
        catch (Exception ex)
        {
            throw;
        }
    }
    
    /// <inheritdoc />
    public async Task<byte[]> ReceiveDataAsync()
    {
        try
        {
            if (_socket?.IsConnected == true && _inputStream != null)
            {
                var buffer = new byte[1024];
                // Has no timeout or token and waits until data arrives or the stream ends. It
                // shares the input stream with the read loop, so the two compete for the same
                // incoming bytes.
                int bytes = await _inputStream.ReadAsync(buffer, 0, buffer.Length);
                if (bytes <= 0)
                    return Array.Empty<byte>();
                
                var result = new byte[bytes];
                Array.Copy(buffer, result, bytes);
                return result;
            }
        }
        catch (Exception ex)
        {
        }
        return Array.Empty<byte>();
    }

    /// <inheritdoc />
    public Task DisconnectAsync()
    {
        try
        {
            // The reader is cancelled before the streams are closed, so its pending read ends
            // instead of waiting.
            _readCts?.Cancel();
            _inputStream?.Close();
            _outputStream?.Close();
            _socket?.Close();
            ConnectionStatusChanged?.Invoke(this, false);
            
            _monitorToken?.Cancel();
            
            IsConnected = false;
        }
        catch (Exception ex)
        {
        }
        return Task.CompletedTask;
    }
}
