using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ISerialPorts;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Xunit;

namespace Tests
{
    public class BleTests
    {
        private const ulong loopback = StandInRadio.LoopbackAddress;

        [Fact]
        public void ScanHearsTheLoopbackPeripheral()
        {
            UiContext.Install();
            Assert.True(BLE.Scanner.Scan(300));
            // Advertisements fill from another thread, so the test polls for up to 5 s over a
            // ToArray snapshot.
            Assert.True(SpinWait.SpinUntil(() => BLE.Scanner.Advertisements.ToArray().Any(a => a.Address == loopback), 5000));
            Assert.Equal("Loopback COM", BLE.Scanner.Advertisements.First(a => a.Address == loopback).Name);
            // A scan given a time must end on its own, without Stop.
            Assert.True(SpinWait.SpinUntil(() => !BLE.Scanner.Scanning, 5000));

            Assert.True(BLE.Scanner.Scan());
            BLE.Scanner.Stop();
            Assert.True(SpinWait.SpinUntil(() => !BLE.Scanner.Scanning, 1000));

            // A watcher that aborts at once, with the radio off, still ends the scan.
            StandInRadio.IsOn = false;
            // Restoring in finally keeps a failed assertion from leaving the radio off for the
            // tests that follow.
            try
            {
                BLE.Scanner.Scan();
                Assert.True(SpinWait.SpinUntil(() => !BLE.Scanner.Scanning, 1000));
            }
            finally
            {
                StandInRadio.IsOn = true;
            }

            // A console program's thread has no context to post to.
            SynchronizationContext.SetSynchronizationContext(null);
            Assert.True(BLE.Scanner.Scan(300));
            Assert.True(SpinWait.SpinUntil(() => BLE.Scanner.Advertisements.ToArray().Any(a => a.Address == loopback), 5000));
        }

        [Fact]
        public void ReadPacketGetsBackWhatItSentOverSeveralPackets()
        {
            UiContext.Install();
            BLE.Client client = new BLE.Client(loopback);
            Recorder events = new Recorder(client);
            ConnectionResponse r = client.Open().Result;
            Assert.True(r.Result, r.Message);
            Assert.True(Recorder.Next(events.Connections).Result);

            // "line0;" to "line9;" make 60 characters, while the default 23-byte PDU allows 20 per
            // write, so the command goes out and comes back in several packets.
            string command = string.Concat(Enumerable.Range(0, 10).Select(i => "line" + i + ";"));
            Assert.Equal(command, client.ReadPacket(command, 200).Result.ToString());

            // Blocks written back to back leave whole and in order.
            string[] lines = Enumerable.Range(0, 4).Select(i => new string((char)('a' + i), 50)).ToArray();
            foreach (string line in lines)
            {
                client.Write(line + "\r");
            }
            foreach (string line in lines)
            {
                Assert.Equal((true, line), client.ReadLine(2000));
            }

            client.Close();
            Assert.EndsWith("closed locally", Recorder.Next(events.Connections).Message);
        }

        [Fact]
        public void PeripheralLeavingRangeIsReportedAndCannotBeOpened()
        {
            UiContext.Install();
            BLE.Client client = new BLE.Client(loopback);
            Recorder events = new Recorder(client);
            Assert.True(client.Open().Result.Result);
            Assert.True(Recorder.Next(events.Connections).Result);
            try
            {
                // Out of range, the peripheral drops its connected device, which the client must
                // report as a close from the remote side.
                StandInRadio.SetInRange(loopback, false);
                ConnectionResponse r = Recorder.Next(events.Connections);
                Assert.False(r.Result);
                Assert.EndsWith("closed from remote side", r.Message);

                // Lookups skip peripherals out of range, so a new client finds nothing to open.
                r = new BLE.Client(loopback).Open().Result;
                Assert.Equal((false, "BLE device not found"), (r.Result, r.Message));
            }
            finally
            {
                StandInRadio.SetInRange(loopback, true);
            }
        }

        [Fact]
        public void StreamCopiesToAnotherStream()
        {
            // Drives BLEStream directly, with no context installed and no client around it.
            BLEStream stream = new BLEStream(BluetoothLEDevice.FromBluetoothAddressAsync(loopback).Result);
            Assert.True(stream.Open().Result);
            stream.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
            Assert.True(SpinWait.SpinUntil(() => stream.Length == 4, 2000));
            MemoryStream copy = new MemoryStream();
            // CopyTo keeps reading until the stream ends, so it runs on its own task. The test
            // waits until the buffered bytes are taken; Dispose then ends the copy, and Wait makes
            // sure that copy holds them.
            Task copying = Task.Run(() => stream.CopyTo(copy));
            Assert.True(SpinWait.SpinUntil(() => stream.Length == 0 || copying.IsCompleted, 2000));
            stream.Dispose();
            copying.Wait();
            Assert.Equal("ping", Encoding.ASCII.GetString(copy.ToArray()));
        }

        [Fact]
        public void ClientOpensADeviceRecord()
        {
            UiContext.Install();
            // The record is made from the id alone and must still yield the loopback's address.
            string id = StandInRadio.Peripherals.First(p => p.Address == loopback).Id;
            BLE.Client.DeviceRecord record = new BLE.Client.DeviceRecord(DeviceInformation.CreateFromIdAsync(id).Result);
            Assert.Equal(loopback, record.Address);
            BLE.Client client = new BLE.Client(record);
            Assert.True(client.Open().Result.Result);
            client.Write("ping\r");
            Assert.Equal((true, "ping"), client.ReadLine(2000));
            client.Close();
        }
    }
}
