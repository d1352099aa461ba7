/*
 * Drives TCP.Client against a loopback TcpListener that plays the far end, and TCP.Server against
 * a plain TcpClient. The open helper installs a UiContext or clears the context, opens the port,
 * accepts the connection into far and farStream, and waits for the first ConnectionChanged event.
 * Tests then write with send and watch the Recorder's queues. The facts cover ReadPacket, the
 * NewLine and Timeout receive modes, ReadLine and ReadByte timing, and how closing from either end
 * is reported.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ISerialPorts;
using Xunit;

namespace Tests
{
    public class TcpTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint when
        /// the client is built.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient far;
        private NetworkStream farStream;

        public TcpTests()
        {
            listener.Start();
        }

        public void Dispose()
        {
            far?.Close();
            listener.Stop();
        }

        private (TCP.Client, Recorder) open(RxMode mode, bool uiContext = true)
        {
            // Clearing the context lets a test check that events still arrive when the port has no
            // context to post to.
            if (uiContext)
                UiContext.Install();
            else
                SynchronizationContext.SetSynchronizationContext(null);
            TCP.Client port = new TCP.Client("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port) { Mode = mode };
            Recorder events = new Recorder(port);
            ConnectionResponse r = port.Open().Result;
            Assert.True(r.Result, r.Message);
            far = listener.AcceptTcpClient();
            farStream = far.GetStream();
            // The first connection event must report success before any data is sent.
            Assert.True(Recorder.Next(events.Connections).Result);
            return (port, events);
        }

        private void send(string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            farStream.Write(b, 0, b.Length);
        }

        [Fact]
        public void ReadPacketSendsTheCommandAndReturnsTheReply()
        {
            (TCP.Client port, Recorder events) = open(RxMode.Synchronous);
            Task answer = Task.Run(() =>
            {
                byte[] b = new byte[64];
                int n = farStream.Read(b, 0, b.Length);
                // The command arrives exactly as written. The reply below echoes it, and
                // ReadPacket returns the echo and the answer together.
                Assert.Equal("AT+VERSTR\r", Encoding.ASCII.GetString(b, 0, n));
                send("AT+VERSTR\r\nSOUL_REV_J_rev_2.3.4\r\n");
            });
            ByteBuffer reply = port.ReadPacket("AT+VERSTR\r", 200).Result;
            answer.Wait();
            Assert.Equal("AT+VERSTR\r\nSOUL_REV_J_rev_2.3.4\r\n", reply.ToString());
        }

        [Fact]
        public void NewLineModeRaisesOneEventALine()
        {
            (TCP.Client port, Recorder events) = open(RxMode.NewLine);
            send("one\rtwo\r");
            // Each line ended by a carriage return raises its own event, with the \r removed.
            Assert.Equal("one", Recorder.Next(events.Data));
            Assert.Equal("two", Recorder.Next(events.Data));
        }

        [Fact]
        public void TimeoutModeRaisesOneEventAfterTheQuietPeriod()
        {
            (TCP.Client port, Recorder events) = open(RxMode.Timeout);
            // 300 is the quiet period: "ab" and "cd", sent 20 apart, fall in one packet, and no
            // second event may follow within 400.
            port.Timeout = 300;
            send("ab");
            Thread.Sleep(20);
            send("cd");
            Assert.Equal("abcd", Recorder.Next(events.Data));
            Assert.False(events.Data.TryTake(out string extra, 400), "extra: [" + extra + "]");

            // A gap longer than the quiet period ends the packet, however the watcher's checks fall.
            send("ef");
            // A 500 sleep, longer than the 300 quiet period, splits the data into the separate
            // packets "ef" and "gh".
            Thread.Sleep(500);
            send("gh");
            Assert.Equal("ef", Recorder.Next(events.Data));
            Assert.Equal("gh", Recorder.Next(events.Data));
        }

        [Fact]
        public void EventsAreRaisedOnAThreadWithNoContext()
        {
            (TCP.Client port, Recorder events) = open(RxMode.Timeout, false);
            send("ab");
            Assert.Equal("ab", Recorder.Next(events.Data));
        }

        [Fact]
        public void ReadLineTakesEachLineAndReadByteTimesOut()
        {
            (TCP.Client port, Recorder events) = open(RxMode.Synchronous);
            send("abc\rdef\r");
            Assert.Equal((true, "abc"), port.ReadLine(2000));
            Assert.Equal((true, "def"), port.ReadLine(2000));
            Stopwatch sw = Stopwatch.StartNew();
            // With nothing left to read, ReadByte returns false and a zero byte, and not before
            // its 100 timeout has passed.
            Assert.Equal((false, (byte)0), port.ReadByte(100));
            Assert.True(sw.ElapsedMilliseconds >= 100);
        }

        [Fact]
        public void FarEndClosingIsReported()
        {
            (TCP.Client port, Recorder events) = open(RxMode.Synchronous);
            far.Close();
            ConnectionResponse r = Recorder.Next(events.Connections);
            Assert.False(r.Result);
            Assert.EndsWith("closed from remote side", r.Message);
            // IsOpen may lag behind the event, so it is polled for up to 2000 ms.
            Assert.True(SpinWait.SpinUntil(() => !port.IsOpen, 2000));
        }

        [Fact]
        public void CloseIsReportedAsLocal()
        {
            (TCP.Client port, Recorder events) = open(RxMode.Synchronous);
            port.Close();
            ConnectionResponse r = Recorder.Next(events.Connections);
            Assert.False(r.Result);
            Assert.EndsWith("closed locally", r.Message);
        }

        [Fact]
        public void OpenOfAnAddressThatDoesNotParseFails()
        {
            ConnectionResponse r = new TCP.Client("not an address", 1).Open().Result;
            Assert.False(r.Result);
        }

        [Fact]
        public void ServerAcceptsAClientAndReadsItsLine()
        {
            UiContext.Install();
            int portNumber = Recorder.FreePort();
            TCP.Server server = new TCP.Server("127.0.0.1", portNumber);
            Recorder events = new Recorder(server);
            Task<ConnectionResponse> open = server.Open();
            using TcpClient client = new TcpClient();
            // Open runs asynchronously, so connecting is retried until the server listens or 5000
            // ms pass.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    client.Connect(IPAddress.Loopback, portNumber);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 5000));
            Assert.True(open.Result.Result);
            Assert.True(Recorder.Next(events.Connections).Result);
            client.GetStream().Write(Encoding.ASCII.GetBytes("hello\r"));
            Assert.Equal((true, "hello"), server.ReadLine(2000));
            server.Close();
        }
    }
}
