// Stand-in for Windows.Devices.Enumeration (only on Windows): the DeviceInformation members that
// BLE.Client.DeviceRecord calls, made from the peripherals of StandInRadio.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformationPairing
    {
        public bool IsPaired { get; internal set; }
    }

    public sealed class DeviceInformationUpdate
    {
        public IReadOnlyDictionary<string, object> Properties { get; internal set; } = new Dictionary<string, object>();
    }

    public sealed class DeviceInformation
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public string Id { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// IsPaired is never set in this stub, so it stays false; on Windows it tells whether the
        /// device is paired.
        /// </summary>
        public DeviceInformationPairing Pairing { get; } = new DeviceInformationPairing();
        public IReadOnlyDictionary<string, object> Properties => properties;

        /// <summary>
        /// Answers null when no peripheral with that id is in range.
        /// </summary>
        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            return Task.Run(() =>
            {
                StandInRadio.Peripheral p = StandInRadio.Find(x => x.Id == deviceId);
                if (p == null)
                    return null;
                DeviceInformation info = new DeviceInformation { Id = p.Id, Name = p.LocalName };
                info.properties["System.Devices.Aep.IsConnected"] = p.Devices.Count > 0;
                info.properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"] = p.IsConnectable;
                return info;
            });
        }

        public void Update(DeviceInformationUpdate updateInfo)
        {
            foreach (KeyValuePair<string, object> kv in updateInfo.Properties)
            {
                properties[kv.Key] = kv.Value;
            }
        }
    }
}
