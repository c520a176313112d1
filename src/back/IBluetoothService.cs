/*
 * Declares what a platform Bluetooth service provides: listing paired devices, connecting by MAC
 * address, sending and receiving raw bytes, opening system settings, and events for connection
 * changes and incoming data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CYMEVIK.back
{
    public interface IBluetoothService
    {
        event EventHandler<bool> ConnectionStatusChanged;
        event EventHandler<byte[]> DataReceived;

        Task<List<BluetoothDeviceModel>> GetPairedDevicesAsync();
        Task<bool> ConnectAsync(string macAddress);
        Task DisconnectAsync();
        Task SendDataAsync(byte[] data);
        Task<byte[]> ReceiveDataAsync();
        bool IsConnected { get; }
        void OpenBluetoothSettings();
    }
}
