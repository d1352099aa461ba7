// Stand-in for Windows.Devices.Bluetooth (only on Windows): BluetoothLEDevice and its enums, with
// the real names and shapes, connecting to the peripherals of StandInRadio.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly StandInRadio.Peripheral peripheral;

        private BluetoothLEDevice(StandInRadio.Peripheral peripheral)
        {
            this.peripheral = peripheral;
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        /// <summary>
        /// Answers null when no peripheral with that address is in range.
        /// </summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return Task.Run(() => create(StandInRadio.Find(p => p.Address == bluetoothAddress)));
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return Task.Run(() => create(StandInRadio.Find(p => p.Id == deviceId)));
        }

        private static BluetoothLEDevice create(StandInRadio.Peripheral peripheral)
        {
            return peripheral == null ? null : new BluetoothLEDevice(peripheral);
        }

        /// <summary>
        /// cacheMode is ignored here and the peripheral is always asked afresh, whereas on Windows
        /// Cached may answer from the system's cache.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return Task.Run(() =>
            {
                lock (StandInRadio.Peripherals)
                {
                    if (!peripheral.InRange)
                        return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>());

                    if (!peripheral.Devices.Contains(this))
                        peripheral.Devices.Add(this);
                }
                SetConnectionStatus(BluetoothConnectionStatus.Connected);
                GattDeviceService service = new GattDeviceService(this, peripheral.Service, peripheral.Write, peripheral.Read, peripheral.MaxPduSize);
                return new GattDeviceServicesResult(GattCommunicationStatus.Success, new List<GattDeviceService> { service });
            });
        }

        internal void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (ConnectionStatus != status)
            {
                ConnectionStatus = status;
                ConnectionStatusChanged?.Invoke(this, null);
            }
        }

        public void Dispose()
        {
            lock (StandInRadio.Peripherals)
            {
                peripheral.Devices.Remove(this);
            }
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        }
    }
}
