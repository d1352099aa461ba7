/*
 * Packs or unpacks a firmware package from the command line around one GFirmware object. For pack
 * it checks the product, the MCU and a three-part version before reading any file, then loads the
 * Intel HEX image, sets the package fields and saves. For unpack it loads a package, prints its
 * fields and writes it out as Intel HEX. The exit code is 0 on success, 1 when a GFirmware call
 * answers false, and 2 for bad arguments.
 */
using System;
using GFiwLib;

namespace GFiwExample
{
    /// <summary>
    /// Packs an Intel HEX file into a .gfw package, or unpacks a .gfw package into Intel HEX.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            GFirmware firmware = new GFirmware();

            if (args.Length == 7 && args[0] == "pack")
            {
                string[] version = args[6].Split('.');
                // Enum names match without regard to case; a version such as "1.2" or "1.2.x"
                // fails here and gives exit code 2.
                if (!Enum.TryParse(args[3], true, out GPID product) || !Enum.TryParse(args[4], true, out MCUID mcu) || version.Length != 3
                    || !int.TryParse(version[0], out int major) || !int.TryParse(version[1], out int minor) || !int.TryParse(version[2], out int build))
                {
                    return usage();
                }
                if (!report(firmware.FromIntelHex(args[1])))
                    return 1;

                firmware.Product = product;
                firmware.MCU = mcu;
                firmware.Revision = args[5];
                firmware.Major = major;
                firmware.Minor = minor;
                firmware.Build = build;
                return report(firmware.Save(args[2])) ? 0 : 1;
            }

            if (args.Length == 3 && args[0] == "unpack")
            {
                if (!report(firmware.Load(args[1])))
                    return 1;

                Console.WriteLine($"{firmware.Product} {firmware.MCU} {firmware.Revision} {firmware.Major}.{firmware.Minor}.{firmware.Build}");
                return report(firmware.ToIntelHex(args[2])) ? 0 : 1;
            }

            return usage();
        }

        /// <summary>
        /// Prints the message whether or not the call succeeded, then passes its success flag on.
        /// </summary>
        private static bool report((bool, string) answer)
        {
            Console.WriteLine(answer.Item2);
            return answer.Item1;
        }

        private static int usage()
        {
            Console.WriteLine("usage: pack <in.hex> <out.gfw> <product> <mcu> <revision> <major.minor.build>");
            Console.WriteLine("       unpack <in.gfw> <out.hex>");
            return 2;
        }
    }
}
