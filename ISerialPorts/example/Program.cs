/*
 * Runs a line terminal over one ISerial link chosen from the arguments, or runs a BLE scan
 * instead. Every ISerial event and every port call runs on the main thread inside MainLoop.Run,
 * fed by posts from the event source, from Open's continuation and from a background thread that
 * reads standard input. Run never returns on its own, so the program ends only through
 * Environment.Exit: 0 on disconnect or after the scan, 1 when Open fails, and 2 for bad arguments.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using ISerialPorts;

namespace SerialTerminal
{
    /// <summary>
    /// A line terminal over any link kind: prints each connection change and each received line,
    /// and sends each line read from standard input with '\r'.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Runs posted callbacks in order on the main thread, as a UI thread does; ISerial posts its
        /// events to the context of the thread that creates it.
        /// </summary>
        private class MainLoop : SynchronizationContext
        {
            /// <summary>
            /// The queue is unbounded and CompleteAdding is never called, so Run blocks on an empty
            /// queue rather than ending.
            /// </summary>
            private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

            public void Run()
            {
                foreach ((SendOrPostCallback d, object state) in queue.GetConsumingEnumerable())
                {
                    // Callbacks run one at a time in posting order; one that throws ends Run, and
                    // with it Main.
                    d(state);
                }
            }
        }

        public static void Main(string[] args)
        {
            MainLoop loop = new MainLoop();
            // Set before the scan and before create(args), so the scanner and the port find this
            // context when they start.
            SynchronizationContext.SetSynchronizationContext(loop);

            if (args.Length == 1 && args[0] == "scan")
            {
                BLE.Scanner.Scan(3000);
                // Polls every 100 ms until the scan ends, then posts the printing so that
                // Advertisements is read on the main thread.
                new Thread(() =>
                {
                    while (BLE.Scanner.Scanning)
                    {
                        Thread.Sleep(100);
                    }
                    loop.Post(s =>
                    {
                        foreach (BLE.Scanner.Advertisement ad in BLE.Scanner.Advertisements)
                        {
                            Console.WriteLine(ad);
                        }
                        Environment.Exit(0);
                    }, null);
                }).Start();
                loop.Run();
                return;
            }

            ISerial port = create(args);
            if (port == null)
            {
                Console.WriteLine("usage: uart <name> <baud> | tcp <ip> <port> | tcpserver <ip> <port> | pipe <name> | pipeserver <name>");
                Console.WriteLine("       hid <vid hex> <pid hex> | ble <address hex> | scan");
                Environment.Exit(2);
            }

            port.Mode = RxMode.NewLine;
            // Any disconnect exits with 0, including the one that follows the Close posted at the
            // end of input.
            port.ConnectionChanged += (s, r) =>
            {
                Console.WriteLine($"[{(r.Result ? "connected" : "disconnected")}] {r.Message}");
                if (!r.Result)
                    Environment.Exit(0);
            };
            port.DataReceived += (s, b) => Console.WriteLine(b.ToString());

            // Open is awaited inside a posted callback, so its continuation comes back through
            // this context onto the main thread.
            loop.Post(async s =>
            {
                ConnectionResponse r = await port.Open();
                if (!r.Result)
                {
                    Console.WriteLine(r.Message);
                    Environment.Exit(1);
                }
                // ReadLine blocks, so input is read on this thread, and each line is posted so
                // that Write never runs beside an event handler; as a background thread it does
                // not keep the process alive.
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        string text = line + "\r";
                        loop.Post(x => port.Write(text), null);
                    }
                    loop.Post(x => port.Close(), null);
                }) { IsBackground = true }.Start();
            }, null);
            loop.Run();
        }

        /// <summary>
        /// Answers null when the kind, the argument count or a number does not fit. Baud and port
        /// are decimal; vid, pid and the BLE address are hex without a 0x prefix, so "ble
        /// A0C0FFEE01" gives address 0xA0C0FFEE01.
        /// </summary>
        private static ISerial create(string[] args)
        {
            string kind = args.Length > 0 ? args[0] : string.Empty;
            if (args.Length == 3 && kind == "uart" && int.TryParse(args[2], out int baud))
                return new UART(args[1], baud);
            if (args.Length == 3 && kind == "tcp" && int.TryParse(args[2], out int port))
                return new TCP.Client(args[1], port);
            if (args.Length == 3 && kind == "tcpserver" && int.TryParse(args[2], out port))
                return new TCP.Server(args[1], port);
            if (args.Length == 2 && kind == "pipe")
                return new Pipe.Client(args[1]);
            if (args.Length == 2 && kind == "pipeserver")
                return new Pipe.Server(args[1]);
            if (args.Length == 3 && kind == "hid" && int.TryParse(args[1], NumberStyles.HexNumber, null, out int vid)
                && int.TryParse(args[2], NumberStyles.HexNumber, null, out int pid))
                return new HID(vid, pid);
            if (args.Length == 2 && kind == "ble" && ulong.TryParse(args[1], NumberStyles.HexNumber, null, out ulong address))
                return new BLE.Client(address);
            return null;
        }
    }
}
