/*
 * Holds one firmware image: a version triple, target MCU and product ids, a revision string and
 * the image as a list of byte rows. The rows can be written to and read from a JSON file through
 * Json.NET, or exported and imported as Intel HEX through HexIO, one record per row. Every save
 * and load method catches all exceptions and returns a success flag with a message instead of
 * throwing.
 */
using HexIO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace GFiwLib
{
    public class GFirmware
    {
        public int Major { get; set; } = 0;
        public int Minor { get; set; } = 0;
        public int Build { get; set; } = 0;
        public MCUID MCU { get; set; } = MCUID.Unknown;
        public GPID Product { get; set; } = GPID.Unknown;
        public string Revision { get; set; }
        /// <summary>
        /// Each entry is the raw bytes of one Intel HEX record, and Json.NET writes each array as a
        /// base64 string.
        /// </summary>
        public List<byte[]> Payload { get; protected set; } = new List<byte[]>();

        public GFirmware(GPID _product, MCUID _mcu)
        {
            MCU = _mcu;
            Product = _product;
        }

        public GFirmware()
        {

        }

        /// <summary>
        /// Only checks that at least one row exists; version, MCU and product are not examined.
        /// </summary>
        public bool IsValid()
        {
            return (Payload.Count > 0);
        }

        // For products and Software version compatibility
        public int GetGravity()
        {
            // Example: 2.3.45 gives 2003045; minor and build each have room for three digits.
            return Major * 1000000 + Minor * 1000 + Build;
        }

        public long FlashStart()
        {
            // Returns the numeric value of the MCU enum, so L433 gives 1 and Unknown gives 0.
            return (int)MCU;
        }

        public (bool, string) Save(string path)
        {
            if (Payload.Count == 0)
                return (false, "Payload is empty"); 

            try
            {
                string jstring = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
                // File.Create overwrites any existing file at path.
                using (StreamWriter sw = new StreamWriter(File.Create(path)))
                {
                    sw.Write(jstring);
                }
                return (true, "File Save OK");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public (bool, string) Load(string path)
        {
            try
            {
                string jreadstring = string.Empty;
                using (StreamReader sr = new StreamReader(File.OpenRead(path)))
                {
                    jreadstring = sr.ReadToEnd();
                }

                // Deserialising into a separate object means a read or parse failure leaves this
                // instance untouched; a file holding just null yields null here, and the copy
                // below then throws and is reported as a failure.
                GFirmware loadedFirmware = JsonConvert.DeserializeObject<GFirmware>(jreadstring);
                Major = loadedFirmware.Major;
                Minor = loadedFirmware.Minor;
                Build = loadedFirmware.Build;
                Payload = loadedFirmware.Payload;
                MCU = loadedFirmware.MCU;
                Product = loadedFirmware.Product;
                Revision = loadedFirmware.Revision;

                return (true, "File Load OK");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public (bool, string) ToIntelHex(string path)
        {
            if (Payload.Count == 0)
                return (false, "Payload is empty");

            try
            {
                using (StreamWriter sw = new StreamWriter(File.Create(path)))
                {
                    // Rows are written in list order, one record line per row.
                    foreach (byte[] row in Payload)
                    {
                        IntelHexRecord ihr = new IntelHexRecord(row);
                        sw.WriteLine(ihr.ToHexRecordString());
                    }
                }
                return (true, "Intel Hex Save OK");
            }
            catch(Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public (bool, string) FromIntelHex(string path)
        {
            try
            {
                IntelHexStreamReader ihsr = new IntelHexStreamReader(path);

                // Read into a new list, so a read failure leaves the old payload unchanged.
                List<byte[]> payload = new List<byte[]>();
                // The loop body runs before Eof is tested, so the record read when the state
                // reaches end of file is added too.
                do
                {
                    IntelHexRecord ihr = ihsr.ReadHexRecord();
                    payload.Add(ihr.Bytes.ToArray());

                }
                while (!ihsr.State.Eof);
                Payload = payload;

                return (true, "Intel Hex Load OK");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }

        }
    }
}
