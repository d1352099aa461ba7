// Stand-in for Windows.Devices.Bluetooth.Advertisement (only on Windows): the watcher reports each
// peripheral of StandInRadio in range through Received, from another thread as the real one does;
// with StandInRadio.IsOn false it aborts at once, raising Stopped.
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1
    }

    public enum BluetoothLEAdvertisementType
    {
        ConnectableUndirected = 0,
        ConnectableDirected = 1,
        ScannableUndirected = 2,
        NonConnectableUndirected = 3,
        ScanResponse = 4
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = string.Empty;
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(StandInRadio.Peripheral peripheral)
        {
            Advertisement = new BluetoothLEAdvertisement { LocalName = peripheral.LocalName };
            BluetoothAddress = peripheral.Address;
            IsConnectable = peripheral.IsConnectable;
            AdvertisementType = IsConnectable ? BluetoothLEAdvertisementType.ConnectableUndirected : BluetoothLEAdvertisementType.NonConnectableUndirected;
        }

        public BluetoothLEAdvertisement Advertisement { get; }
        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisementType AdvertisementType { get; }
        public bool IsConnectable { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private volatile bool started = false;

        /// <summary>
        /// ScanningMode is stored but changes nothing in this stub, whereas on Windows Active mode
        /// also requests scan responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; } = BluetoothLEScanningMode.Passive;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            if (!StandInRadio.IsOn)
            {
                // Stopped comes from another thread, here before Start returns, as it may on Windows.
                Task.Run(() => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs())).Wait();
                return;
            }
            started = true;
            // Each in-range peripheral is reported once per Start, whereas the Windows watcher
            // keeps reporting advertisements as they arrive until it is stopped.
            Task.Run(() =>
            {
                foreach (StandInRadio.Peripheral p in StandInRadio.Peripherals.ToArray())
                {
                    if (started && p.InRange)
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(p));
                }
            });
        }

        public void Stop()
        {
            if (started)
            {
                started = false;
                Task.Run(() => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs()));
            }
        }
    }
}
