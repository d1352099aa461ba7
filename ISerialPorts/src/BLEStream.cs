using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace ISerialPorts
{
    /// <summary>
    /// COM port like IO Stream
    /// </summary>
    public partial class BLEStream : Stream
    {
        /// <summary>
        /// If connected.
        /// </summary>
        /// 
        /// <value>
        /// <c>true</c> if this instance is open; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpen => writeCharacteristic != null && readCharacteristic != null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// 
        public BLEStream(BluetoothLEDevice bleDevice)
        {
            BLEDevice = bleDevice;
        }

        public string DeviceName { get; protected set; }

        protected BluetoothLEDevice BLEDevice { get; set; } = null;
        protected GattCharacteristic writeCharacteristic { get; set; } = null;
        protected GattCharacteristic readCharacteristic { get; set; } = null;
        protected GattDeviceService service { get; set; } = null;
        protected IReadOnlyList<GattDeviceService> services { get; set; } = null;

        /// <summary>
        /// Open communications with the given port.
        /// </summary>
        /// <returns> True on connect, false on failure.</returns>
        /// 
        public async Task<bool> Open()
        {
            // The status handler is attached before discovery, so connection changes that happen
            // during Open are seen.
            BLEDevice.ConnectionStatusChanged += BleDevice_ConnectionStatusChanged;
            // Uncached mode queries the device directly rather than using the system cache of
            // services.
            GattDeviceServicesResult result = await BLEDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);

            if (result.Status == GattCommunicationStatus.Success)
            {
                services = result.Services;
            }
            else
            {
                return false;
            }

            WBLEDevRecord rec = null;

            // The first service whose UUID matches any table record is chosen. Services are
            // checked in the order the device lists them, then records in table order.
            foreach (var serv in services)
            {
                foreach (var record in supportedDevices)
                {
                    if (record.Service.Equals(serv.Uuid))
                    {
                        rec = record;
                        DeviceName = rec.Name;
                        service = serv;
                        break;
                    }
                }
                // This exits the outer loop once the inner loop has found a match.
                if (rec != null)
                {
                    break;
                }
            }

            if (rec != null)
            {
                var characteristicsResult = await service.GetCharacteristicsAsync();

                if (characteristicsResult != null)
                {
                    foreach (var characteristic in characteristicsResult.Characteristics)
                    {
                        var properties = characteristic.CharacteristicProperties;

                        if (characteristic.Uuid.Equals(rec.Write))
                        {
                            writeCharacteristic = characteristic;
                            Console.WriteLine("Write characteristic at " + characteristic.Uuid.ToString());
                            /// MTU is the minimum of the MTU's negotiated by the two devices,
                            /// so you can't modify it from one side, and unless logic analyzer 
                            /// output reveals that it's off, we can assume the write value's field
                            /// value is a good choice.
                            MTU = writeCharacteristic.Service.Session.MaxPduSize - mtuOverhead;
                            // A non-positive result falls back to the 20-byte default so packet
                            // slicing never gets a zero or negative size.
                            MTU = MTU > 0 ? MTU : safeMtu;
                        }
                        else if (characteristic.Uuid.Equals(rec.Read))
                        {
                            // The read side relies on notifications, so a characteristic without
                            // Notify is ignored.
                            if (Convert.ToBoolean(properties & GattCharacteristicProperties.Notify))
                            {
                                // Only the first read characteristic that accepts Notify is kept.
                                if (readCharacteristic == null)
                                {
                                    readCharacteristic = characteristic;

                                    try
                                    {
                                        // Notifications are enabled on the device by writing the
                                        // client configuration descriptor. The ValueChanged
                                        // handler is attached only after this succeeds.
                                        var res = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                                        if (res == GattCommunicationStatus.Success)
                                        {
                                            Console.WriteLine("Read characteristic at " + characteristic.Uuid.ToString());
                                            readCharacteristic.ValueChanged += ReadCharacteristic_ValueChanged;
                                        }
                                        else
                                        {
                                            // Clearing the field keeps IsOpen false and lets a
                                            // later matching characteristic take its place.
                                            readCharacteristic = null;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine(e.Message);
                                        // A thrown descriptor write is handled the same way as a
                                        // failed status.
                                        readCharacteristic = null;
                                    }
                                }
                            }
                        }

                        // This check runs after every characteristic, so Open returns as soon as
                        // both roles are filled and skips the rest.
                        if (readCharacteristic != null && writeCharacteristic != null)
                        {
                            // The connection flag is set only on success; Read waits only while it
                            // is true.
                            connected = true;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void BleDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // A dropped link ends Read, so ISerial reports the connection closed from the remote side.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                connected = false;
            }
        }

        /// <summary>
        /// Close ends Read and releases the device.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            connected = false;
            if (disposing && BLEDevice != null)
            {
                BLEDevice.ConnectionStatusChanged -= BleDevice_ConnectionStatusChanged;
                BLEDevice.Dispose();
            }
            base.Dispose(disposing);
        }

        private void ReadCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Each notification's payload is appended whole to the receive buffer.
            addToBuffer(args.CharacteristicValue.ToArray());
        }

        protected void addToBuffer(byte[] b)
        {
            // Adding and taking use the same lock, so a notification cannot interleave with a
            // partial take.
            lock (bufferLock)
            {
                buffer.AddRange(b);
            }
        }

        protected void takeFromBuffer(byte[] dst, int offset, int count)
        {
            lock (bufferLock)
            {
                // Bytes are removed from the front, so reads return data in arrival order.
                var d = buffer.TakeRange(0, count);
                d.CopyTo(dst, offset);
            }
        }

        protected ThreadSafeBuffer buffer = new ThreadSafeBuffer();
        private object bufferLock = new object();

        /// <summary>
        /// Data waiting to be written.
        /// </summary>
        /// 
        protected ConcurrentQueue<byte[]> txQueue = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// True while a send task runs; read and set under the txQueue lock.
        /// </summary>
        private bool sending = false;

        /// <summary>
        /// The MTU starts at the 20-byte default until Open finds the write characteristic.
        /// </summary>
        public int MTU { get; protected set; } = safeMtu;
        protected readonly int mtuOverhead = 3;
        protected static readonly int safeMtu = 20;

        /// <summary>
        /// Write the given data, split by MTU.
        /// </summary>
        /// <param name="buff">The bytes to be written.</param>
        /// <param name="offset">Offset of the first byte in <paramref name="buff"/>.</param>
        /// <param name="count">Number of bytes to write.</param>
        /// 
        public override void Write(byte[] buff, int offset, int count)
        {
            // The data is copied first because sending continues after Write returns, and the
            // caller may reuse its array.
            byte[] data = new byte[count];
            Array.Copy(buff, offset, data, 0, count);

            async Task tx()
            {
                var txBuff = new ByteBuffer(data);

                do
                {
                    // Each packet takes at most MTU bytes from the front; 50 bytes with an MTU of
                    // 20 go out as 20, 20 and 10.
                    var packet = txBuff.GetRange(0, txBuff.Count < MTU ? txBuff.Count : MTU);
                    txBuff.RemoveRange(0, packet.Count);

                    var writer = new DataWriter();

                    writer.WriteBytes(packet.ToArray());

                    // WriteWithoutResponse is used, so the loop only waits for the local write
                    // call and gets no acknowledgement from the device.
                    try
                    {
                        var result = await writeCharacteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse);
                    }
                    catch
                    {
                        // A failed write ends the send and drops what was queued behind it, so the
                        // next Write starts a new send.
                        lock (txQueue)
                        {
                            txQueue.Clear();
                            sending = false;
                        }
                        throw;
                    }

                    // When the current block is sent, the same task takes the next queued block,
                    // so blocks leave in the order Write received them; with none left it ends.
                    lock (txQueue)
                    {
                        if (txBuff.Count == 0 && txQueue.Count > 0)
                        {
                            if (txQueue.TryDequeue(out byte[] n))
                            {
                                txBuff = new ByteBuffer(n);
                            }
                            n = null;
                        }
                        sending = txBuff.Count > 0;
                    }

                    packet = null;
                    writer = null;
                }
                while (txBuff.Count > 0);
            }

            // A new send task starts only when none is running; otherwise the data waits for the
            // running loop to dequeue it.
            lock (txQueue)
            {
                if (!sending)
                {
                    sending = true;
                    Task.Run(tx);
                }
                else
                {
                    txQueue.Enqueue(data);
                }
            }
        }

        /// <summary>
        /// Read the specified destination.
        /// </summary>
        /// <returns>The read.</returns>
        /// <param name="dst">Destination.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="count">Count.</param>
        /// 
        public override int Read(byte[] dst, int offset, int count)
        {
            // Read blocks, polling every millisecond until data arrives, and returns 0 once the
            // connection flag is cleared.
            while (connected)
            {
                if (buffer.Count() > 0)
                {
                    // The count is limited to the bytes already buffered, so Read can return fewer
                    // bytes than requested.
                    int c = count > Length ? (int)Length : count;
                    // The count is also limited to the room left in dst after offset.
                    c = dst.Length - offset > c ? c : dst.Length - offset;
                    takeFromBuffer(dst, offset, c);

                    return c;
                }
                Thread.Sleep(1);
            }
            return 0;
        }

        /// <summary>
        /// Object Name.
        /// </summary>
        /// <returns>A <see cref="string" /> that represents the current <see cref="object" />.</returns>
        /// 
        public override string ToString() => DeviceName;

        #region Implimentation of unsuported Stream methods
        /// <summary>
        /// Length is the number of received bytes not yet read, not a stream size.
        /// </summary>
        public override long Length => buffer.Count();
        public override long Position { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public override void Flush() => throw new NotImplementedException();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Seek(long offset, SeekOrigin origin) => throw new NotImplementedException();
        public override void SetLength(long value) => throw new NotImplementedException();
        #endregion

        /// <summary>
        /// Class that pairs names to uuid's, to be recorded as a table and found for support.
        /// </summary>
        /// 
        /// <remarks>
        /// Data members are <c>Service</c>, <c>Read</c> and <c>Write</c>.
        /// </remarks>
        /// 
        /// <example>
        /// This example shows how to declare an instance of SerialPortRecord.
        /// <code>
        /// new WBLEDevRecord("Peldatra BLE Sensor", "537a0400-0995-481f-926c-1604e23fd515", "537a0401-0995-481f-926c-1604e23fd515", "537a0402-0995-481f-926c-1604e23fd515");
        /// </code>
        /// </example>
        /// 
        public static readonly WBLEDevRecord[] supportedDevices =
        {
            new WBLEDevRecord(
                "ESP32 Virtual COM Port",
                new Guid("0000a002-0000-1000-8000-00805f9b34fb"),
                new Guid("0000c303-0000-1000-8000-00805f9b34fb"),
                new Guid("0000c305-0000-1000-8000-00805f9b34fb")
            ),
            new WBLEDevRecord(
                "Peldatra BLE Sensor",
                new Guid("537a0400-0995-481f-926c-1604e23fd515"),
                new Guid("537a0401-0995-481f-926c-1604e23fd515"),
                new Guid("537a0402-0995-481f-926c-1604e23fd515")
            )
        };

        /// <summary>
        /// If connected.
        /// </summary>
        /// 
        /// <value>
        /// <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        private volatile bool connected = false;
    }
}
