/*
 * Tests HID and Pipe ports without hardware. A HID subclass reads and writes a loopback TCP stream
 * in place of the device, so the test can see the report bytes each Write sends and can feed back
 * a report for ReadPacket. A pipe server and client under a unique name trade lines ended by
 * carriage returns.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ISerialPorts;
using Xunit;

namespace Tests
{
    public class HidTests
    {
        /// <summary>
        /// A HID whose device is a stream, as Open would set it.
        /// </summary>
        private class StreamHid : HID
        {
            public StreamHid(Stream device) : base(0x0483, 0x5750)
            {
                // The read loop over the given stream starts here, which is what Open does for a
                // real device.
                stream = device;
                readStream();
            }
        }

        [Fact]
        public void NoDeviceHereGivesAnEmptyListAndNoStream()
        {
            // With no device of this vendor and product id attached, the list is empty and Open
            // reports that it has no stream.
            Assert.Empty(HID.GetHidDevices(0x0483, 0x5750));
            ConnectionResponse r = new HID(0x0483, 0x5750).Open().Result;
            Assert.Equal((false, "Error Opening Device, no Stream"), (r.Result, r.Message));
        }

        [Fact]
        public void WritesAreFramedIntoReportsAndReportPayloadsAreRead()
        {
            UiContext.Install();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using TcpClient hidSide = new TcpClient();
            hidSide.Connect((IPEndPoint)listener.LocalEndpoint);
            using TcpClient device = listener.AcceptTcpClient();
            listener.Stop();
            NetworkStream d = device.GetStream();

            HID hid = new StreamHid(hidSide.GetStream());
            byte[] data = Enumerable.Range(0, 130).Select(i => (byte)i).ToArray();
            // Writes made back to back go out whole and in order.
            byte[][] blocks = Enumerable.Range(0, 4).Select(k => data.Select(b => (byte)(b + k)).ToArray()).ToArray();
            foreach (byte[] block in blocks)
            {
                hid.Write(block);
            }
            foreach (byte[] block in blocks)
            {
                // The 130 bytes go out as three reports, each made of a 1, a 0, a length and up to
                // 62 data bytes. The reports carry 62, 62 and 6 data bytes, and with nine header
                // bytes that makes 139.
                byte[] reports = new byte[139];
                d.ReadExactly(reports, 0, reports.Length);
                Assert.Equal(new byte[] { 1, 0, 62 }.Concat(block.Take(62)).Concat(new byte[] { 1, 0, 62 }).Concat(block.Skip(62).Take(62))
                    .Concat(new byte[] { 1, 0, 6 }).Concat(block.Skip(124)), reports);
            }

            Task answer = Task.Run(() =>
            {
                // Three header bytes and the seven characters of AT+PID\r; command[2] holds that
                // length.
                byte[] command = new byte[10];
                d.ReadExactly(command, 0, command.Length);
                Assert.Equal("AT+PID\r", Encoding.ASCII.GetString(command, 3, command[2]));
                // The reply fills a full 64-byte report, with zeros after the 17 text bytes, and
                // ReadPacket returns just the 17 bytes that the length byte names.
                byte[] report = new byte[64];
                byte[] reply = Encoding.ASCII.GetBytes("SOUL_REVJ_L433A\r\n");
                report[0] = 1;
                report[2] = (byte)reply.Length;
                reply.CopyTo(report, 3);
                d.Write(report, 0, report.Length);
            });
            ByteBuffer packet = hid.ReadPacket("AT+PID\r", 200).Result;
            answer.Wait();
            Assert.Equal("SOUL_REVJ_L433A\r\n", packet.ToString());
        }
    }

    public class PipeTests
    {
        [Fact]
        public void ServerAndClientExchangeLines()
        {
            UiContext.Install();
            // A GUID suffix keeps the pipe name unique to this run.
            string name = "g708-test-" + System.Guid.NewGuid().ToString("N");
            Pipe.Server server = new Pipe.Server(name);
            Pipe.Client client = new Pipe.Client(name);
            // The server's Open is started first and its result is checked only after the client
            // has connected.
            Task<ConnectionResponse> serverOpen = server.Open();
            Assert.True(client.Open().Result.Result);
            Assert.True(serverOpen.Result.Result);

            client.Write("to server\r");
            Assert.Equal((true, "to server"), server.ReadLine(2000));
            server.Write("to client\r");
            Assert.Equal((true, "to client"), client.ReadLine(2000));
            client.Close();
            server.Close();
        }
    }
}
