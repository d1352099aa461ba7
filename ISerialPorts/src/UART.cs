using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

using HidSharp;
using System.Threading.Tasks;

namespace ISerialPorts
{
    public class UART : ISerial
    {
        // Public Members
        /// <summary>
        /// UART Device info
        /// </summary>
        public DeviceRecord DevInfo { get; protected set; }

        /// <summary>
        /// Serial Port name, ie "COM1", "/dev/usb/tty1", etc
        /// </summary>
        public string Name { get => DevInfo.Name; }

        /// <summary>
        /// Description of this uart
        /// </summary>
        public string Description { get => DevInfo.Description; }

        public int BaudRate { get => DevInfo.BaudRate; }

        public override Type IType { get; protected set; } = Type.UART;

        /// <summary>
        /// Peek a list of serial ports present on this PC
        /// </summary>
        /// <returns>list of device records for the serial ports</returns>
        static public List<DeviceRecord> GetPortNames {
            get
            {
                // A fresh list is built and devices are enumerated again on every access of this
                // property.
                List<DeviceRecord> list = new List<DeviceRecord>(0);
                var devices = DeviceList.Local.GetSerialDevices();
                foreach (var dev in devices)
                {
                    // Keeps the text before the first '('. For example, "USB Serial Device (COM3)"
                    // becomes "USB Serial Device". A name without '(' is kept whole.
                    var names = dev.GetFriendlyName().Split('(');
                    var desc = names[0].Trim();
                    DeviceRecord rec = new DeviceRecord(dev.GetFileSystemName(), desc);
                    // The match is case-sensitive. Such ports are dropped unless
                    // IncludeBluetoothPorts is set.
                    if (rec.Description.Contains("Bluetooth"))
                    {
                        if (IncludeBluetoothPorts) list.Add(rec);
                    }
                    else
                    {
                        list.Add(rec);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Static, so it affects every GetPortNames call. It defaults to false.
        /// </summary>
        static public bool IncludeBluetoothPorts { get; set; }

        // Constructors
        /// <summary>
        /// UART Constructor
        /// </summary>
        /// <param name="name">The name of the UART -  ie "COM1", "/dev/usb/tty1", etc</param>
        /// <param name="baudRate">BaudRate of the UART, ie 9600</param>
        public UART(string name, int baudRate) : base()
        {
            // The record supplies the remaining settings: DTR and RTS both start enabled.
            DevInfo = new DeviceRecord(name);
            DevInfo.BaudRate = baudRate;
        }

        /// <summary>
        /// UART Constructor
        /// </summary>
        /// <param name="devInfo">Device record describing the UART</param>
        public UART(DeviceRecord devInfo) : base()
        {
            DevInfo = devInfo;
        }

        /// <summary>
        /// Open a serial port
        /// </summary>
        /// <returns>ConnectionResponse's Result == true if the port is opened, Message contains descriptive info</returns>
        public override async Task<ConnectionResponse> Open()
        {
            try
            {
                SerialPort port = new SerialPort(Name, BaudRate);
                // SerialPort.Open blocks, so it runs on the thread pool to keep Open awaitable.
                await Task.Run(() =>
                {
                    port.Open();
                    // DTR and RTS are applied only after the port is open.
                    port.DtrEnable = DevInfo.DTREn;
                    port.RtsEnable = DevInfo.RTSEn;
                });
                if (port.IsOpen)
                {
                    stream = port.BaseStream;
                    // fire an connection changed event
                    OnConnectionChanged(new ConnectionResponse(true, "UART Open"));
                    // start reading the stream
                    readStream();
                    return new ConnectionResponse(true, "UART Open");
                }
                else
                {
                    return new ConnectionResponse(false, "No UART Response");
                }
            }
            catch(UnauthorizedAccessException e)
            {
                return new ConnectionResponse(false, e.ToString());
            }
            catch(Exception e)
            {
                return new ConnectionResponse(false, e.ToString());
            }
        }

        // Device Info Class
        public class DeviceRecord
        {
            public string Name { get; protected set; }

            public string Description { get; protected set; }

            /// <summary>
            /// Record creation leaves it at 9600, and UART.Open uses that rate unless this is set
            /// first.
            /// </summary>
            public int BaudRate { get; set; } = 9600;

            public bool DTREn { get; set; } = true;

            public bool RTSEn { get; set; } = true;

            public DeviceRecord(string name, string description)
            {
                Name = name;
                Description = description;
            }

            public DeviceRecord(string name)
            {
                Name = name;
                Description = "Maually selected UART";
            }

            public override string ToString()
            {
                // For example, "[COM3] USB Serial Device".
                return "[" + Name + "] " + Description;
            }
        }

    }

}
