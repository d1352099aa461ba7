// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile (only on Windows): the GATT types
// that BLEStream calls, with the real names and shapes. The read characteristic, once notifying,
// gets back as notifications the bytes written to the write characteristic.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
        WriteWithoutResponse = 1
    }

    public sealed class GattSession
    {
        internal GattSession(ushort maxPduSize)
        {
            MaxPduSize = maxPduSize;
        }

        public ushort MaxPduSize { get; }
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDeviceService
    {
        private readonly GattCharacteristic write;
        private readonly GattCharacteristic read;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid, Guid writeUuid, Guid readUuid, ushort maxPduSize)
        {
            Device = device;
            Uuid = uuid;
            Session = new GattSession(maxPduSize);
            read = new GattCharacteristic(this, readUuid, GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify, null);
            write = new GattCharacteristic(this, writeUuid, GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse, read);
        }

        public BluetoothLEDevice Device { get; }
        public Guid Uuid { get; }
        public GattSession Session { get; }

        /// <summary>
        /// Always answers the write and read characteristics with no connection check, whereas on
        /// Windows the result also carries a Status.
        /// </summary>
        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.Run(() => new GattCharacteristicsResult(new List<GattCharacteristic> { write, read }));
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattCharacteristic
    {
        private readonly GattCharacteristic loopback;
        private volatile bool notifying = false;

        internal GattCharacteristic(GattDeviceService service, Guid uuid, GattCharacteristicProperties properties, GattCharacteristic loopback)
        {
            Service = service;
            Uuid = uuid;
            CharacteristicProperties = properties;
            this.loopback = loopback;
        }

        public GattDeviceService Service { get; }
        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return Task.Run(() =>
            {
                if (!CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                    return GattCommunicationStatus.ProtocolError;
                // Any value but Notify turns notifications off here, Indicate included, whereas on
                // Windows Indicate turns indications on.
                notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
                return GattCommunicationStatus.Success;
            });
        }

        /// <summary>
        /// A value longer than the session's MTU (MaxPduSize less the 3-byte ATT header) is
        /// refused, as a peripheral would. Each write takes a connection interval on the air.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            return Task.Run(async () =>
            {
                // writeOption is ignored, so both options wait the same time and answer alike,
                // whereas on Windows only WriteWithResponse waits for the peripheral's
                // acknowledgement.
                await Task.Delay(2);
                if (Service.Device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                    return GattCommunicationStatus.Unreachable;
                if (value.Length > Service.Session.MaxPduSize - 3)
                    return GattCommunicationStatus.ProtocolError;
                loopback?.notify(value.ToArray());
                return GattCommunicationStatus.Success;
            });
        }

        private void notify(byte[] data)
        {
            if (notifying)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new Windows.Storage.Streams.Buffer(data)));
            }
        }
    }
}
