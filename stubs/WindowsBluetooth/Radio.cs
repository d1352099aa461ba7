// Stand-in for Windows' Bluetooth LE radio, which these machines lack: no such class exists on
// Windows. It holds the peripherals in range; by default one loopback peripheral offering the
// "ESP32 Virtual COM Port" service, which sends back as notifications what is written to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Devices.Bluetooth
{
    public static class StandInRadio
    {
        public const ulong LoopbackAddress = 0x00A0C0FFEE01;

        /// <summary>
        /// With the radio off an advertisement watcher aborts as soon as it starts.
        /// </summary>
        public static bool IsOn { get; set; } = true;

        public class Peripheral
        {
            public ulong Address { get; set; }
            public string LocalName { get; set; } = string.Empty;
            public bool IsConnectable { get; set; } = true;
            public Guid Service { get; set; }
            public Guid Write { get; set; }
            public Guid Read { get; set; }
            public ushort MaxPduSize { get; set; } = 23;
            public bool InRange { get; internal set; } = true;

            public string Id
            {
                get
                {
                    string mac = string.Join(":", BitConverter.GetBytes(Address).Take(6).Reverse().Select(b => b.ToString("x2")));
                    return "BluetoothLE#BluetoothLE00:00:00:00:00:00-" + mac;
                }
            }

            internal List<BluetoothLEDevice> Devices { get; } = new List<BluetoothLEDevice>();
        }

        /// <summary>
        /// The loopback peripheral's service, write and read UUIDs are those of the "ESP32 Virtual
        /// COM Port" entry in BLEStream.supportedDevices.
        /// </summary>
        public static List<Peripheral> Peripherals { get; } = new List<Peripheral>
        {
            new Peripheral
            {
                Address = LoopbackAddress,
                LocalName = "Loopback COM",
                Service = new Guid("0000a002-0000-1000-8000-00805f9b34fb"),
                Write = new Guid("0000c303-0000-1000-8000-00805f9b34fb"),
                Read = new Guid("0000c305-0000-1000-8000-00805f9b34fb")
            }
        };

        internal static Peripheral Find(Func<Peripheral, bool> match)
        {
            lock (Peripherals)
            {
                return Peripherals.FirstOrDefault(p => p.InRange && match(p));
            }
        }

        /// <summary>
        /// Brings a peripheral into range or takes it out; devices connected to one taken out
        /// report Disconnected.
        /// </summary>
        public static void SetInRange(ulong address, bool inRange)
        {
            List<BluetoothLEDevice> dropped = new List<BluetoothLEDevice>();
            lock (Peripherals)
            {
                foreach (Peripheral p in Peripherals.Where(p => p.Address == address))
                {
                    p.InRange = inRange;
                    if (!inRange)
                    {
                        dropped.AddRange(p.Devices);
                        p.Devices.Clear();
                    }
                }
            }
            foreach (BluetoothLEDevice device in dropped)
            {
                Task.Run(() => device.SetConnectionStatus(BluetoothConnectionStatus.Disconnected));
            }
        }
    }
}
