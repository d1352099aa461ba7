/*
 * Talks to a UART over a socat pseudo-terminal pair. A peer UART in NewLine mode answers PING with
 * PONG, and the port under test checks ReadPacket, the switch to NewLine events and the message of
 * a local close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ISerialPorts;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair stands in for the serial device: one end is the port, a second
    /// UART on the other end answers. test.sh preloads the modem-line library that lets a pty open.
    /// </summary>
    public class UartTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("uart").FullName;
        private readonly Process socat;

        public UartTests()
        {
            // Each end is linked by name in the temporary directory, and the constructor waits up
            // to 5000 ms for both links to appear.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/port pty,raw,echo=0,link={dir}/peer");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(dir + "/port") && File.Exists(dir + "/peer"), 5000));
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PortTalksToTheDeviceAndClosesLocally()
        {
            UiContext.Install();
            UART peer = new UART(dir + "/peer", 115200) { Mode = RxMode.NewLine };
            peer.DataReceived += (s, b) =>
            {
                // The peer's NewLine events arrive without the \r, so the incoming line is "PING".
                if (b.ToString() == "PING")
                    s.Write("PONG\r");
            };
            Assert.True(peer.Open().Result.Result);

            UART port = new UART(dir + "/port", 115200);
            Recorder events = new Recorder(port);
            ConnectionResponse r = port.Open().Result;
            Assert.True(r.Result, r.Message);
            Assert.True(Recorder.Next(events.Connections).Result);

            Assert.Equal("PONG\r", port.ReadPacket("PING\r", 200).Result.ToString());

            // Mode is changed while the port is open, and later lines arrive as separate events.
            port.Mode = RxMode.NewLine;
            peer.Write("a\rb\r");
            Assert.Equal("a", Recorder.Next(events.Data));
            Assert.Equal("b", Recorder.Next(events.Data));

            port.Close();
            r = Recorder.Next(events.Connections);
            Assert.Equal((false, "UART Connection closed locally"), (r.Result, r.Message));
            peer.Close();
        }
    }
}
