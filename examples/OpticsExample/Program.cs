// Opens the adapter on PORT, then reads or writes one module through OpticsDevice.AccessDevice and prints what it returns.
using System;
using System.Globalization;
using System.Linq;
using OpticsLib;
namespace OpticsExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // Seven arguments access without a password and nine enter one first; any other count
            // prints usage and exits with 2.
            if (args.Length != 7 && args.Length != 9)
            {
                Console.WriteLine("usage: PORT DEVID READWRITE SFPADDR PAGE INTADD DATA [PWLOCATION PASSWORD], numbers in hex");
                return 2;
            }
            OpticsDevice Device = new OpticsDevice();
            byte Result = Device.InitDevice(args[0]);
            // Any nonzero InitDevice result ends the run with exit code 1 before the module is
            // touched.
            if (Result != 0x00)
            {
                Console.WriteLine("InitDevice returned {0:X2}", Result);
                return 1;
            }
            if (args.Length == 9)
            {
                // Location and password are whole hex strings such as 7B7C7D7E, turned into byte
                // arrays; an odd length or a non-hex character throws FormatException.
                Device.SetXFPPasswordAndEnableUseOfPassword(Convert.FromHexString(args[7]), Convert.FromHexString(args[8]));
            }
            // Arguments 1 to 6 become bytes, e.g. A2 gives 162; a value above FF throws
            // OverflowException.
            byte[] Numbers = args.Skip(1).Take(6).Select(Arg => byte.Parse(Arg, NumberStyles.HexNumber)).ToArray();
            byte[] Data = Device.AccessDevice(Numbers[0], Numbers[1], Numbers[2], Numbers[3], Numbers[4], Numbers[5]);
            // Prints the first 256 returned bytes as 16 rows of 16, then the status byte at 256.
            for (int Offset = 0; Offset < 256; Offset += 16)
            {
                Console.WriteLine("{0:X2}: {1}", Offset, BitConverter.ToString(Data, Offset, 16).Replace('-', ' '));
            }
            Console.WriteLine("status: {0:X2}", Data[256]);
            return 0;
        }
    }
}
