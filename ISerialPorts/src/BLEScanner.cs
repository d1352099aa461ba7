using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using System;
using System.Threading;
using System.Timers;
using System.Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Collections.Concurrent;

namespace ISerialPorts
{
    /// <summary>
    /// Bluetooth LE partial class.  
    /// Generally Discovery and scanning support functions for BLE radios.
    /// Changelog:
    ///     6/1/2020      Initial version
    ///     
    /// NOTE: Because Bluetooth LE radios can have a MTU of up to 512 bytes we must do segmentation.  
    /// Default is 20bytes however this can be increased up to 512 when the device connects and 
    /// the Server and Client agree what they can both support.
    /// </summary>
    public partial class BLE
    {
        /// <summary>
        /// Static scanner, so only one advertisement scan runs per process at a time.
        /// </summary>
        public class Scanner
        {
            /// <summary>
            /// Advertisement class for capturing Bluetooth LE advertisement broadcasts
            /// </summary>
            public class Advertisement : INotifyPropertyChanged
            {
                /// <summary>
                /// Address of the device broadcasting the advertisement packet
                /// </summary>
                public ulong Address { get; set; }
                /// <summary>
                /// Advertisement packet contents
                /// </summary>
                public BluetoothLEAdvertisement Contents { get; set; }

                /// <summary>
                /// Advertisement type (Connectable/Non Connectable)
                /// </summary>
                public BluetoothLEAdvertisementType Type { get; set; }

                /// <summary>
                /// Read-only property of the device name stored int the advertisement contents
                /// </summary>
                public string Name
                {
                    get { return Contents.LocalName; }
                }

                /// <summary>
                /// Advertisement Class Constructor
                /// </summary>
                /// <param name="addr">MAC Address in numeric format</param>
                /// <param name="adv">Contents of the advertisement packet</param>
                /// <param name="typ">Advertisement type connectable/non connectable</param>
                public Advertisement(UInt64 addr, BluetoothLEAdvertisement adv, BluetoothLEAdvertisementType typ)
                {
                    Address = addr;
                    Contents = adv;
                    Type = typ;
                }

                /// <summary>
                /// Notify property change watcher when there is a change to one of the observed properties.
                /// </summary>
                public event PropertyChangedEventHandler PropertyChanged;

                /// <summary>
                /// Notify property change observer when an observed property has changed.
                /// </summary>
                /// <param name="name">Name of the property</param>
                protected void OnPropertyChanged(string name)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }

                public override string ToString()
                {
                    string n = Contents.LocalName.Equals(string.Empty) ? "Unknown" : Contents.LocalName;
                    // X6 pads to at least 6 hex digits; a full 48-bit address prints as 12.
                    return $"[{n}]{Environment.NewLine}[{Address.ToString("X6")}]";
                }

                /// <summary>
                /// Allow the caller to request that the advertisement be updated with any new/changed information.
                /// Only updates certain parameters i.e name and type.
                /// </summary>
                /// <param name="adv">Existing advertisment parameters that need to be updated</param>
                public void Update(Advertisement adv)
                {
                    // Contents and Type are replaced only when the name differs; an advertisement
                    // with the same name changes nothing.
                    if (!Name.Equals(adv.Name))
                    {
                        Contents = adv.Contents;
                        Type = adv.Type;
                        OnPropertyChanged("Name");
                    }
                }

                /// <summary>
                /// Two advertisements are equal when their Bluetooth addresses match, which is what
                /// Contains and IndexOf use in the received handler.
                /// </summary>
                public override bool Equals(object obj)
                {
                    // Throws on a null argument, since GetType is called on it.
                    if (obj.GetType() == this.GetType())
                    {
                        return Address.Equals(((Advertisement)obj).Address);
                    }
                    else
                    {
                        return false;
                    }
                }

                public override int GetHashCode()
                {
                    return base.GetHashCode();
                }
            }

            /// <summary>
            /// Delegate for the DiscoveryEvent callback.
            /// </summary>
            /// <param name="msg">Type of callback message from the BLE subsystem</param>
            /// <param name="device">The device that the event is in reference to</param>
            public delegate void DiscoveryEvent(Message msg, Client.DeviceRecord device);

            /// <summary>
            /// Discovery messages sent back from the BLE system.  These should be more informational and may change.
            /// Currently this is used to help discovery troubleshooting.  Most modes will be handled automatically within
            /// the classes otherwise they are available to the consumer of the library.
            /// </summary>
            public enum Message
            {
                /// <summary>
                /// Message that tells the caller that a Discovery scan has just started.
                /// </summary>
                DisconveryStarted,
                /// <summary>
                /// Message that tells the caller that a Discovery scan has finished.
                /// </summary>
                DiscoveryFinished,
                /// <summary>
                /// Message that tells the caller that a discovery scan has been stopped prematurely.
                /// </summary>
                DiscoveryStopped,
                /// <summary>
                /// Message that tells the caller that a device has been returned by the discovery scanner.
                /// </summary>
                DeviceFound,
            }

            /// <summary>
            /// Private timer used in discovery mode to ensure that the discovery scanning process
            /// is stopped after a certain period.
            /// </summary>
            protected static System.Timers.Timer timer = null;
            /// <summary>
            /// Private Windows Watcher object that actually spins up the XP AdvertisementWatcher object to perform
            /// a discovery scan.
            /// </summary>
            protected static Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher watcher = null;
            /// <summary>
            /// Private UI synchronization context used set the synchronization context so that callbacks are able to modify the
            /// DeviceInfoCollection property contents.
            /// </summary>
            protected static SynchronizationContext oContext = null;
            /// <summary>
            /// When true, advertisements from devices that are not connectable are left out of the list.
            /// </summary>
            public static bool ShowConnectableOnly { get; set; }
            /// <summary>
            /// Set in Scan and cleared in Watcher_Stopped; while it is true a new Scan returns
            /// false.
            /// </summary>
            public static bool Scanning { get; protected set; } 

            /// <summary>
            /// This is the list of device that were added during the most recent Discovery scan.
            /// </summary>
            public static ObservableCollection<Advertisement> Advertisements
            {
                get;
                protected set;
            }

            /// <summary>
            /// BLE class static constructor.
            /// </summary>
            static Scanner()
            {
                Scanning = false;
                Advertisements = new ObservableCollection<Advertisement>();
                ShowConnectableOnly = false;
            }

            /// <summary>
            /// Invoke a scan discovery for the default 5 second period
            /// </summary>
            /// <returns>True if Discovery was able to start</returns>
            public static bool Scan()
            {
                if (Scanning == false)
                {
                    // Each scan starts from an empty list, so it holds only devices heard during
                    // this scan.
                    Advertisements.Clear();
                    // Captured here so watcher callbacks can post list changes back to the
                    // caller's thread; with no context, the watcher's thread changes the list.
                    oContext = SynchronizationContext.Current;
                    watcher = new Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher();
                    // Active mode asks for scan responses, which often carry the local name.
                    watcher.ScanningMode = Windows.Devices.Bluetooth.Advertisement.BluetoothLEScanningMode.Active;
                    watcher.Received += Watcher_Received;
                    watcher.Stopped += Watcher_Stopped;

                    // Stops the watcher after 5000 ms; Watcher_Stopped then clears Scanning.
                    timer = new System.Timers.Timer(5000);
                    timer.Elapsed += Timer_Elapsed;
                    timer.Start();
                    // Set before the watcher starts: one that cannot scan, as with the radio off,
                    // raises Stopped at once on another thread, which needs the timer and must
                    // clear Scanning after this.
                    Scanning = true;
                    watcher.Start();
                    return true;
                }
                else return false;
            }

            /// <summary>
            /// Invoke a scan discovery for a user defined period
            /// </summary>
            /// <param name="scanPeriod">Window period in milliseconds for scanning</param>
            /// <returns>True if Discovery was able to start</returns>
            public static bool Scan(int scanPeriod)
            {
                if (Scanning == false)
                {
                    Advertisements.Clear();
                    oContext = SynchronizationContext.Current;
                    watcher = new Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher();
                    watcher.ScanningMode = Windows.Devices.Bluetooth.Advertisement.BluetoothLEScanningMode.Active;
                    watcher.Received += Watcher_Received;
                    watcher.Stopped += Watcher_Stopped;

                    // scanPeriod is in milliseconds and must be positive for the timer to accept
                    // it.
                    timer = new System.Timers.Timer(scanPeriod);
                    timer.Elapsed += Timer_Elapsed;
                    timer.Start();
                    Scanning = true;
                    watcher.Start();
                    return true;
                }
                else return false;
            }

            /// <summary>
            /// Stop scanning if in progress
            /// </summary>
            public static void Stop()
            {
                if (Scanning)
                {
                    // Stopping the watcher raises Watcher_Stopped, which stops the timer and
                    // clears Scanning.
                    watcher.Stop();
                }
            }

            /// <summary>
            /// Timer elapsed callback, called when the scan discovery window has expired.
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
            {
                // Runs on a timer thread; the Stopped event does the cleanup.
                watcher.Stop();
            }

            /// <summary>
            /// Watcher Stopped Callback called after the discovery scan is stopped prematurely.
            /// </summary>
            /// <param name="sender">Advertisement Watcher Object</param>
            /// <param name="args">Stop event paramaters</param>
            private static void Watcher_Stopped(Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher sender, Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcherStoppedEventArgs args)
            {
                Debug.WriteLine("BLE Advertisement Watcher Stopped");
                 // Unhooked so a late tick does not stop the next scan's watcher.
                 timer.Elapsed -= Timer_Elapsed;
                 timer.Stop();
                 Scanning = false;
            }

            /// <summary>
            /// Watcher Received Callback - method called by the AdvertisementWatcher when a device is discovered.
            /// </summary>
            /// <param name="sender">AdvertisementWatcher Object</param>
            /// <param name="args">Advertisement Event Arguments</param>
            private static void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
            {
                Advertisement newAd = new Advertisement(args.BluetoothAddress, args.Advertisement, args.AdvertisementType);

                // Called when scan is only looking for connectable devices (The majority will be the point here)
                if (ShowConnectableOnly && (!args.IsConnectable))
                {
                }
                else
                {
                    // The collection is changed through the captured context, so a UI-bound list
                    // is updated on its own thread; with none it is changed here.
                    SendOrPostCallback add = s =>
                    {
                        if (!Advertisements.Contains(newAd))
                        {
                            Advertisements.Add(newAd);
                        }
                        else
                        {
                            int idx = Advertisements.IndexOf(newAd);
                            // An entry with no name is replaced when the same address later sends
                            // a name, so the list shows names where any packet had one.
                            if ((Advertisements[idx].Name.Equals(string.Empty)) && (!args.Advertisement.LocalName.Equals(string.Empty)))
                            {
                                Advertisements.RemoveAt(idx);
                                // The named entry is added at the end, so its position in the list
                                // changes.
                                Advertisements.Add(newAd);
                            }
                            Debug.WriteLine("Repeated entry");
                        }
                    };
                    if (oContext == null)
                        add(null);
                    else
                        oContext.Post(add, null);
                    Debug.WriteLine(newAd);
                }
            }
        }
    }
}
