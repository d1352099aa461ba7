using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ISerialPorts
{
    public class ISerial
    {
        public static ISerial Dummy { get; private set; } = new ISerial();

        #region events

        public delegate void ConnectionEvent(ISerial sender, ConnectionResponse args);

        /// <summary>
        /// Occurs when the connection is gained or lost
        /// </summary>
        public event ConnectionEvent ConnectionChanged;

        /// <summary>
        /// Event Connection
        /// </summary>
        /// <param name="args"></param>
        protected void OnConnectionChanged(ConnectionResponse args)
        {
            // With no context to post to, as on a console program's thread, it is raised here.
            if (originalContext == null)
                ConnectionChanged?.Invoke(this, args);
            else
                originalContext.Post((s) => ConnectionChanged?.Invoke(this, args), null);
        }

        public delegate void DataEvent(ISerial sender, ByteBuffer buf);

        /// <summary>
        /// Occurs when a packet is received from the port, dependent on RxMode
        /// </summary>
        public event DataEvent DataReceived;

        /// <summary>
        /// Event handling
        /// </summary>
        protected void OnDataReceived(ByteBuffer buf)
        {
            if (originalContext == null)
                DataReceived?.Invoke(this, buf);
            else
                originalContext.Post((s) => DataReceived?.Invoke(this, buf), null);
        }

        #endregion events

        #region public_properties

        /// <summary>
        /// Returns the type of this interface class
        /// </summary>
        public virtual Type IType { get; protected set; } = Type.ISerial;

        /// <summary>
        /// The character in between command array variables, ie setting menu.channel 35
        /// '.' and ' ' are divider chars, with ' ' being the deifult divider
        /// </summary>
        public char Divider { get; set; } = ' ';

        /// <summary>
        /// The character that represents a Carriage Return, \r by default
        /// </summary>
        public char NewLineChar { get; set; } = '\r';

        /// <summary>
        /// For Timeout mode, the number of ms that must elapse to declare
        /// a packet has ended
        /// </summary>
        public int Timeout { get; set; } = 100;

        /// <summary>
        /// Mode for receipt of serial packets, 
        /// NewLine will trigger the data received event for each NewLineChar read, stripping off newline char
        /// Timeout will trigger the data received event each time a non-zero period of time without receiving bytes
        /// Synchronous will not trigger events for each packet of data received
        /// </summary>
        public RxMode Mode { get; set; } = RxMode.Synchronous;

        /// <summary>
        /// returns the serial port's status ie. is it open?
        /// </summary>
        public virtual bool IsOpen { get; protected set; } = false;
        #endregion

        #region public_members

        public System.IO.Stream stream { get; protected set; }

        #endregion

        #region protected_members

        protected SynchronizationContext originalContext;

        protected EventStopwatch sw = new EventStopwatch();

        #endregion

        #region protected_properties

        protected ThreadSafeBuffer buffer = new ThreadSafeBuffer();

        protected ConnectionResponse disconnectionReason = ConnectionResponse.Empty;

        #endregion

        #region constructor

        /// <summary>
        /// Constructor
        /// </summary>
        protected ISerial()
        {
            originalContext = SynchronizationContext.Current;
            sw.TimeoutEvent += Sw_TimeoutEvent;
        }

        #endregion

        #region public_methods
        /// <summary>
        /// open connection
        /// </summary>
        public virtual async Task<ConnectionResponse> Open()
        {
            return await Task.Run(() => { return new ConnectionResponse(false, "Open method not implemented on ISerial"); });
        }

        /// <summary>
        /// Write a string to the Port
        /// </summary>
        /// <param name="data">string data to write to serial port</param>
        public void Write(string data)
        {
            Write(Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// Write a byte array to the port
        /// </summary>
        /// <param name="data">byte array to write to Serial port</param>
        public virtual async void Write(byte[] data)
        {
            await stream?.WriteAsync(data, 0, data.Length);
        }

        /// <summary>
        /// Read a serial port, sending the string "cmd",
        /// awaiting "timeout" ms and then returning the result.
        /// Example:
        ///                 string read = await myPort.ReadPacket("RFID\r", 250);
        /// </summary>
        /// <param name="cmd">string to send to the serial port</param>
        /// <param name="timeout">amount of time to wait before returning</param>
        /// <returns>string that represents the latest data reception over the port</returns>
        public async Task<ByteBuffer> ReadPacket(string cmd, uint timeout)
        {
            if (Mode == RxMode.Synchronous)
            {
                await Task.Run(() =>
                {
                    Write(cmd);
                    Stopwatch sw = new Stopwatch();

                    // mark an intial count of serial bytes available
                    int lastser = -1;
                    int serialAvail = 0;
                    
                    while (sw.ElapsedMilliseconds < timeout)
                    {
                        // get the new value of serial data available
                        serialAvail = buffer.Count();
                        // if the serial data count has changed
                        if (serialAvail != lastser)
                        {
                            // restart the stopwatch
                            sw.Restart();
                        }
                        else
                        {
                            // wait a little bit before re-polling
                            Thread.Sleep(1);
                        }
                        // set lastser to the new serial bytes total
                        lastser = serialAvail;
                    }
                });
                // then grab all the data received
                var ret = new ByteBuffer(buffer.ToArray());
                // remove what was copied; bytes that arrived meanwhile stay for the next read
                buffer.TakeRange(0, ret.Count);
                return ret;
            }
            return new ByteBuffer();
        }

        /// <summary>
        /// Read a single byte from the port
        /// </summary>
        /// <param name="timeout">time in milliseconds to wait for the response</param>
        /// <returns>ValueTuple with (bool, byte) - the bool value = true if proper response, the byte value = the response</returns>
        public (bool, byte) ReadByte(uint timeout)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (buffer.Count == 0)
            {
                if (sw.ElapsedMilliseconds >= timeout)
                {
                    return (false, 0);
                }
                Thread.Sleep(1);
            }
            var ret = buffer[0];
            buffer.RemoveAt(0);
            return (true, ret);
        }

        /// <summary>
        /// Read a line of data in assic text
        /// </summary>
        /// <param name="timeout">timeout to wait for data</param>
        /// <returns>Tuple of bool,string, bool = true if the read completed before timeout</returns>
        public (bool,string) ReadLine(uint timeout)
        {
            // start a stop watch
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // spin wait for the newline character
            int end_index = -1;
            while((end_index = buffer.IndexOf(((byte)NewLineChar))) < 0)
            {
                if(sw.ElapsedMilliseconds >= timeout)
                {
                    return (false,String.Empty);
                }
                Thread.Sleep(1);
            }

            var res = Encoding.ASCII.GetString(buffer.TakeRange(0, end_index));
            // remove the newline character
            buffer.RemoveAt(0);

            return (true, res);
        }

        /// <summary>
        /// Close the serial port
        /// </summary>
        public virtual void Close()
        {
            reportDisconnection(new ConnectionResponse(false, IType.ToString()+" Connection closed locally"));
            stream?.Close();
        }
        #endregion

        #region protected_methods
        /// <summary>
        /// Cause an abort while connected
        /// </summary>
        /// <param name="c">ConnectionResponse with result = false and a descriptive message on why</param>
        protected void reportDisconnection(ConnectionResponse c)
        {
            if (disconnectionReason == ConnectionResponse.Empty)
            {
                disconnectionReason = c;
                OnConnectionChanged(disconnectionReason);
            }
        }

        /// <summary>
        /// Save the contents of src to the rx buffer
        /// </summary>
        /// <param name="src">data source</param>
        /// <param name="count">number of bytes in buffer</param>
        protected virtual void processData(byte[] src, int count)
        {
            buffer.Add(src, 0, count);
        }

        /// <summary>
        /// Read the stream until error of disconnect
        /// </summary>
        protected virtual async void readStream()
        {
            /// the serial port is open
            IsOpen = true;
            disconnectionReason = ConnectionResponse.Empty;
            try
            {
                // while port isnt closed
                while (true)
                {
                    // construct a buffer
                    byte[] src = new byte[128];
                    // read from the input stream
                    int count = await stream?.ReadAsync(src, 0, src.Length);
                    // if there are >0 bytes read, otherwise there is a disconnect
                    if (count > 0)
                    {
                        int nLPos = 0;
                        // append the string received to the buffer
                        processData(src, count);

                        // dispatch according to the receive mode
                        switch (Mode)
                        {
                            case RxMode.NewLine:
                                // check if there is a NewLine character
                                do
                                {
                                    nLPos = buffer.IndexOf(((byte)NewLineChar));
                                    // if a new line character is found
                                    if (nLPos > -1)
                                    {
                                        // copy the buffer
                                        byte[] cmd = buffer.TakeRange(0,nLPos);
                                        buffer.RemoveAt(0);
                                        OnDataReceived(new ByteBuffer(cmd));
                                    }
                                } while (nLPos != -1);
                                break;

                            case RxMode.Timeout:
                                // restart the timeout stopwatch
                                sw.Restart(Timeout);
                                break;
                        }
                    }
                    else
                    {
                        reportDisconnection(new ConnectionResponse(false, IType.ToString() + " Connection closed from remote side"));
                        break;
                    }
                }
                stream?.Close();
            }
            catch (ObjectDisposedException)
            {
                reportDisconnection(new ConnectionResponse(false, IType.ToString() + " disconnected, object disposed"));
            }
            catch (Exception e)
            {
                reportDisconnection(new ConnectionResponse(false, IType.ToString()+" "+e.Message));
            }
            extraCleanup();
            sw.Stop();
            IsOpen = false;
        }

        protected virtual string getPortDescription()
        {
            return "ISerial Pure Interface";
        }

        public override string ToString()
        {
            return getPortDescription();
        }
        #endregion

        #region virtual_methods

        /// <summary>
        /// Perform any required cleanup on the unmanaged resource
        /// </summary>
        protected virtual void extraCleanup() { }

        #endregion

        #region event_handlers

        /// <summary>
        /// Timeout Event Handling
        /// </summary>
        /// <param name="sender">object that sent the event</param>
        /// <param name="e">event arguments</param>
        private void Sw_TimeoutEvent(object sender, EventArgs e)
        {
            var ret = buffer.ToArray();

            // Only what was copied is removed; bytes that arrived meanwhile wait for the next packet.
            buffer.TakeRange(0, ret.Length);
            OnDataReceived(new ByteBuffer(ret));
        }
        #endregion

        public void Clear() => buffer.Clear();

        public int Count
        {
            get => buffer.Count;
        }
    }
}
