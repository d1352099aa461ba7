/*
 * Connects to a Bluetooth LE device and exposes it as an ISerial stream. A device is named in one
 * of three ways: by a DeviceRecord found during device discovery, by a raw numeric address, or by
 * a Scanner advertisement. Open resolves a BluetoothLEDevice from either the record's Id or the
 * address, then wraps it in a BLEStream. It publishes that stream only after BLEStream.Open
 * succeeds, then raises the connection event and starts reading. A volatile flag rejects a second
 * Open while one is in progress, and Write hands data straight to the stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace ISerialPorts
{
    public partial class BLE
    {
        /// <summary>
        /// Open chooses how to find the device from Address alone: zero means look up DevInfo.Id,
        /// and any other value is passed on as the Bluetooth address.
        /// </summary>
        public class Client : ISerial
        {
            public DeviceRecord DevInfo { get; set; }
            /// <summary>
            /// Zero is reserved to mean "use DevInfo", so a device whose real address is 0 cannot
            /// be reached through the address constructor.
            /// </summary>
            public ulong Address { get; set; }

            public override Type IType { get; protected set; } = Type.BluetoothLE;

            protected int mtu = 20;
            readonly protected int safeMtu = 20;
            readonly protected int mtuOverhead = 3;

            /// <summary>
            /// Set by the advertisement constructor; the other two constructors leave it null.
            /// </summary>
            protected Scanner.Advertisement advertisement = null;

            /// <summary>
            /// Volatile so that the reset done in Open's finally block is seen by an Open call made
            /// on another thread.
            /// </summary>
            volatile bool connecting = false;

            /// <summary>
            /// The unchecked cast is needed because the hex literal is larger than int.MaxValue.
            /// Open compares exception HResults against it to report a fixed message instead of the
            /// exception text.
            /// </summary>
            readonly int E_DEVICE_NOT_AVAILABLE = unchecked((int)0x800710DF);

            /// <summary>
            /// Wraps a DeviceInformation and reads most values through to it, so they reflect the
            /// latest Update. Address is the exception: it is parsed once from the Id at
            /// construction.
            /// </summary>
            public class DeviceRecord : INotifyPropertyChanged
            {
                /// <summary>
                /// DeviceRecord Constructor
                /// </summary>
                /// <param name="deviceInfoIn">Interface Device Information Object</param>
                public DeviceRecord(DeviceInformation deviceInfoIn)
                {
                    DeviceInformation = deviceInfoIn;
                    // Must run after DeviceInformation is assigned, because Id reads through it.
                    fromIdToUlong(this.Id);
                }

                #region Properties
                public DeviceInformation DeviceInformation { get; private set; }

                public string Id
                {
                    get { return DeviceInformation.Id; }
                }
                
                /// <summary>
                /// Never recomputed by Update, and Update raises no change notification for it.
                /// </summary>
                public ulong Address { get; set; }

                public string Name
                {
                    get { return DeviceInformation.Name; }
                }

                public bool IsPaired
                {
                    get { return DeviceInformation.Pairing.IsPaired; }
                }

                public bool IsConnected
                {
                    get
                    {
                        // The nullable cast makes a null property value read as false instead of
                        // throwing.
                        return (bool?)DeviceInformation.Properties["System.Devices.Aep.IsConnected"] == true;
                    }
                }

                public bool IsConnectable
                {
                    get
                    {
                        return (bool?)DeviceInformation.Properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"] == true;
                    }
                }

                /// <summary>
                /// Return the {Key:Value} Dictionary list for the DeviceInformation object
                /// </summary>
                public IReadOnlyDictionary<string, object> Properties
                {
                    get { return DeviceInformation.Properties; }
                }

                public event PropertyChangedEventHandler PropertyChanged;
                #endregion

                /// <summary>
                /// Applies the update to the wrapped object, then raises PropertyChanged for seven
                /// property names so bound views re-read them.
                /// </summary>
                public void Update(DeviceInformationUpdate deviceInfoUpdate)
                {
                    DeviceInformation.Update(deviceInfoUpdate);
                    OnPropertyChanged("Id");
                    OnPropertyChanged("Name");
                    OnPropertyChanged("DeviceInformation");
                    OnPropertyChanged("IsPaired");
                    OnPropertyChanged("IsConnected");
                    OnPropertyChanged("Properties");
                    OnPropertyChanged("IsConnectable");
                }

                protected void OnPropertyChanged(string name)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }

                /// <summary>
                /// Extract the MAC address from the device id and store it
                /// </summary>
                /// <param name="id">ID String from DeviceInformation</param>
                protected void fromIdToUlong(string id)
                {                    
                    // For an id shaped like "x-aa:bb:cc:dd:ee:ff", arr[1] becomes "aabbccddeeff"
                    // and parses to 0xAABBCCDDEEFF; any text after a second '-' is ignored.
                    String[] arr = id.Split(new Char[] { '-' });

                    UInt64 tmp = 0x00000000;
                    if (arr.Length > 1)
                    {
                        // Create string from hex characters only
                        string mac = arr[1].Replace(":", "");
                        // If there is no '-' or the text is not valid hex, tmp stays 0, which
                        // makes Open look the device up by Id.
                        UInt64.TryParse(mac, System.Globalization.NumberStyles.HexNumber, null, out tmp);
                    }

                    this.Address = tmp;
                }

                public override string ToString()
                {
                    // "X8" pads to at least eight hex digits, so a 48-bit address such as
                    // 0xAABBCCDDEEFF prints in full as AABBCCDDEEFF.
                    return $"[{(Name == string.Empty ? "No name" : Name)}] \n{Address.ToString("X8")}";
                }
            }

            /// <summary>
            /// BLE Device Client Constructor
            /// </summary>
            /// <param name="info_">Device Record from device discovery</param>
            public Client(DeviceRecord info_)
            {
                this.DevInfo = info_;
                // Address 0 forces Open to resolve the device through DevInfo.Id.
                this.Address = 0;
            }

            /// <summary>
            /// BLE Device Client Constructor
            /// </summary>
            /// <param name="address_">BLE device address</param>
            public Client(ulong address_)
            {
                this.DevInfo = null;
                this.Address = address_;
            }

            /// <summary>
            /// BLE Device Client Constructor
            /// </summary>
            /// <param name="ad">Bluetooth Advertisement Object</param>
            public Client(Scanner.Advertisement ad)
            {
                this.DevInfo = null;
                this.advertisement = ad;
                // Copying the advertised address sends Open down the FromBluetoothAddressAsync
                // path.
                this.Address = ad.Address;
            }

            /// <summary>
            /// Connect to the device and open a BLEStream over its supported service
            /// </summary>
            /// <returns>ConnectionResponse's Result == true if the stream is open</returns>
            public override async Task<ConnectionResponse> Open()
            {
                // Rejects an overlapping call; the flag is cleared in the finally block below.
                if (connecting)
                    return new ConnectionResponse(false, "BLE connection already in progress");

                connecting = true;
                try
                {
                    // Address 0 means the device is identified by DevInfo.
                    BluetoothLEDevice device = (Address == 0) ? await BluetoothLEDevice.FromIdAsync(DevInfo.Id)
                        : await BluetoothLEDevice.FromBluetoothAddressAsync(Address);
                    // Both lookups return null rather than throwing when nothing matches, so this
                    // is checked before the stream is built.
                    if (device == null)
                        return new ConnectionResponse(false, "BLE device not found");

                    BLEStream bleStream = new BLEStream(device);
                    // A stream that fails to open is disposed here and never assigned, so a later
                    // Write still finds no stream.
                    if (!await bleStream.Open())
                    {
                        bleStream.Dispose();
                        return new ConnectionResponse(false, "BLE device offers no supported service");
                    }

                    // The stream is assigned before the connection event and readStream, so
                    // handlers and the reader see the open stream.
                    stream = bleStream;
                    OnConnectionChanged(new ConnectionResponse(true, "BLE Connected"));
                    readStream();
                    return new ConnectionResponse(true, "BLE Connected");
                }
                catch (Exception e)
                {
                    sendMessage(e.Message);
                    // Device-not-available errors get a fixed message; every other error passes
                    // its own message through.
                    return new ConnectionResponse(false, (e.HResult == E_DEVICE_NOT_AVAILABLE) ? "BLE device not available" : e.Message);
                }
                finally
                {
                    // Runs on every return path, including the early ones, so a failed attempt
                    // never blocks the next Open.
                    connecting = false;
                }
            }

            /// <summary>
            /// BLEStream queues and sends the data itself, so the write does not wait for the
            /// pending read.
            /// </summary>
            public override void Write(byte[] data)
            {
                // Does nothing while no stream is open, for example before Open succeeds.
                stream?.Write(data, 0, data.Length);
            }

            protected void sendMessage(string msg)
            {
                Console.WriteLine(msg);
            }
        }
    }
}
