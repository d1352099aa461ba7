using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;

namespace ISerialPorts
{
    /// <summary>
    /// HID transport: frames writes into reports and takes payload bytes from incoming reports.
    /// </summary>
    public class HID : ISerial
    {
        /// <summary>
        /// Enumerate all HID class devices attached to the local USB Stack
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <returns>List of HIDDeviceRecords</returns>
        public static List<DeviceRecord> GetHidDevices(int vid, int pid)
        {
            var devices = DeviceList.Local;

            // Only devices matching both vid and pid are listed.
            var hidDevices = devices.GetHidDevices(vid, pid);

            List<DeviceRecord> ret = new List<DeviceRecord>();

            foreach (var device in hidDevices)
            {
                try
                {
                    // A device whose name or serial query throws is left out of the list.
                    ret.Add(new DeviceRecord(device.VendorID, device.ProductID, device.GetFriendlyName(),
                        device.GetSerialNumber(), device.DevicePath));
                }
                catch
                {
                    // Most devices will recognize the string, but some will not. We don't need this so we will
                    // just eat the exception.
                }
            }

            return ret;
        }
        public DeviceRecord DevInfo { get; protected set; }
        protected HidDevice device { get; set; }

        public override Type IType { get; protected set; } = Type.HID;

        protected ConcurrentQueue<byte[]> txQueue = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// True while a send task runs; read and set under the txQueue lock.
        /// </summary>
        protected bool sending = false;

        /// <summary>
        /// Payload bytes per report; with the 3-byte header each report is 65 bytes.
        /// </summary>
        readonly int reportSize = 62;
        /// <summary>
        /// Vendor Device - (Hidapi routines) enumerate HID devices on the local USB stack
        /// </summary>
        public class DeviceRecord
        {
            public override string ToString()
            {
                return $"{FriendlyName} [{Serial}]";
            }
            public int VendorID { get; protected set; } = -1;
            public int ProductID { get; protected set; } = -1;
            public string FriendlyName { get; protected set; } = "N/A";
            public string Serial { get; protected set; } = "N/A";
            public string DevicePath { get; protected set; } = "N/A";

            public DeviceRecord(int vid, int pid, string fname, string serial, string devicePath)
            {
                this.VendorID = vid;
                this.ProductID = pid;
                this.FriendlyName = fname;
                this.Serial = serial;
                this.DevicePath = devicePath;
            }
        }

        /// <summary>
        /// Create an Interface that Open a local USB Human Interface DeviceInterface
        /// </summary>
        /// <param name="devInfo">Enumeration passed back from hid Library </param>
        public HID(DeviceRecord devInfo)
        {
            this.DevInfo = devInfo;
        }

        /// <summary>
        /// HID Device Constructor
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        public HID(int vid, int pid)
        {
            this.DevInfo = new DeviceRecord(vid, pid, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Open the device that DevInfo describes and start reading its reports
        /// </summary>
        /// <returns>True if device was opened.</returns>
        public override async Task<ConnectionResponse> Open()
        {
            if (DevInfo.VendorID == -1)
                return new ConnectionResponse(false, "Invalid Vendor ID");

            if (!IsOpen)
            {
                var devices = DeviceList.Local;
                HidDevice tmpDevice = null;

                var hidDevices = devices.GetHidDevices(DevInfo.VendorID, DevInfo.ProductID);

                try
                {
                    await Task.Run(() =>
                    {
                        // With a stored path only that exact device is opened; with none, the
                        // first match is used.
                        if (!DevInfo.DevicePath.Equals(string.Empty))
                        {
                            foreach (var dev in hidDevices)
                            {
                                if (dev.DevicePath.Equals(DevInfo.DevicePath))
                                {
                                    tmpDevice = dev;
                                    break;
                                }
                            }
                            // If no path matches, device becomes null and no stream is opened.
                            device = tmpDevice;
                        }
                        else if (hidDevices.Count() > 0)
                        {
                            device = hidDevices.ElementAt(0);
                        }

                        stream = device?.Open();
                    });
                }
                catch(Exception ex)
                {
                    return new ConnectionResponse(false, ex.Message);
                }

                if (stream != null)
                {
                    stream.ReadTimeout = System.Threading.Timeout.Infinite; //We want an infinite waiting time for read operations.
                    stream.WriteTimeout = System.Threading.Timeout.Infinite; //Disable write timeout as well for completeness.

                    OnConnectionChanged(new ConnectionResponse(true, "HID Device Open"));
                    // Reading starts only once the stream is open and the timeouts are set.
                    readStream();
                    return new ConnectionResponse(true, "HID Device Open");
                }
                else
                    return new ConnectionResponse(false, "Error Opening Device, no Stream");
            }
            else
                return new ConnectionResponse(false, "HID Device already open");
        }

        public override void Write(byte[] data)
        {
            // With no send task running a new one starts; otherwise data is queued for the running
            // task to pick up.
            lock (txQueue)
            {
                if (!sending)
                {
                    sending = true;
                    Task.Run(async () =>
                    {
                        ByteBuffer txBuffer = new ByteBuffer(data);
                        do
                        {
                            // HID Devices have a limited set of Report Sizes, of which 62 bytes is the largest
                            // that the device supports.  Larger payloads would cause the device to return an
                            // error, so we need to split them up.
                            var txbytes = txBuffer.GetRange(0, (txBuffer.Count < reportSize) ? txBuffer.Count : reportSize);
                            // Each pass removes one report's worth. Example: 130 bytes go out as 62,
                            // 62 and 6.
                            txBuffer.RemoveRange(0, txbytes.Count);

                            // Header is 0x01, 0x00 and the payload length of this report.
                            txbytes.InsertRange(0, new byte[] { 0x01, 0x00, (byte)txbytes.Count });

                            try
                            {
                                await stream?.WriteAsync(txbytes.ToArray(), 0, txbytes.Count);
                            }
                            catch
                            {
                                // A failed report ends the send and drops what was queued behind it,
                                // so a Write after the device is opened again starts a new send.
                                lock (txQueue)
                                {
                                    txQueue.Clear();
                                    sending = false;
                                }
                                throw;
                            }

                            // Queued data is taken only after the current buffer is fully sent, so
                            // messages keep their order; with none left the task ends.
                            lock (txQueue)
                            {
                                if (txBuffer.Count == 0 && txQueue.Count > 0)
                                {
                                    if (txQueue.TryDequeue(out byte[] tmp))
                                    {
                                        txBuffer = new ByteBuffer(tmp);
                                    }
                                }
                                sending = txBuffer.Count > 0;
                            }
                        } while (txBuffer.Count > 0);
                    });
                }
                else
                {
                    txQueue.Enqueue(data);
                }
            }

        }

        /// <summary>
        /// Gets the Port Description for thsi device
        /// </summary>
        /// <returns></returns>
        protected override string getPortDescription()
        {
            return DevInfo.ToString();
        }

        /// <summary>
        /// Process new data and add it to the buffer
        /// </summary>
        /// <param name="src">New Data source</param>
        /// <param name="count">Number of bytes read</param>
        protected override void processData(byte[] src, int count)
        {
            // Byte 2 holds the payload length and the payload starts at byte 3, as in the header
            // Write adds.
            int rdSize = src[2];

            buffer.Add(src, 3, rdSize);
        }
    }
}
