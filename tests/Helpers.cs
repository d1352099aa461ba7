using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ISerialPorts;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs posted callbacks one at a time, in order, on one thread, as a UI thread does; ISerial
    /// posts its events to the context captured when it is created.
    /// </summary>
    public class UiContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();

        public UiContext()
        {
            new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach ((SendOrPostCallback d, object state) in queue.GetConsumingEnumerable())
                {
                    d(state);
                }
            }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        /// <summary>
        /// The ports' read loops, stopwatches and ReadPacket block pool threads; on a 2-core
        /// machine the pool would otherwise start too few of them and delay reads.
        /// </summary>
        static UiContext() => ThreadPool.SetMinThreads(32, 32);

        public static void Install() => SetSynchronizationContext(new UiContext());
    }

    /// <summary>
    /// Records a port's ConnectionChanged and DataReceived events.
    /// </summary>
    public class Recorder
    {
        public readonly BlockingCollection<ConnectionResponse> Connections = new BlockingCollection<ConnectionResponse>();
        public readonly BlockingCollection<string> Data = new BlockingCollection<string>();

        public Recorder(ISerial port)
        {
            port.ConnectionChanged += (s, r) => Connections.Add(r);
            port.DataReceived += (s, b) => Data.Add(b.ToString());
        }

        public static T Next<T>(BlockingCollection<T> events)
        {
            Assert.True(events.TryTake(out T value, 5000), "no event within 5 s");
            return value;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
