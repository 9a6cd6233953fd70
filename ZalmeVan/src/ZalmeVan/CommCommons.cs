/*
 * Holds the protocol's fixed prefixes and terminators, plus extension methods that convert between
 * strings and bytes one char per byte, pack decimal ints as big-endian bytes, join arrays and
 * reverse byte order. Requests end with ">\r", and fatal replies start with CommFatalErr, which
 * the handler and server test by prefix. The version in OpenEndedStr is read once, in the static
 * constructor.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZalmeVan
{
    internal static class CommCommons
    {
        public static readonly char[] splitter = { ',' };
        public static readonly char[] byteSplitter = { '-' };
        public const char RS232ReplyEndChar = '>';
        public static readonly string RS232ReplyEndStr = RS232ReplyEndChar.ToString();
        public const char CR_Char = '\r';
        public const string ReplyEnd = ">\r";
        public const string CANSpecialPrefix = "@#";
        public const string InternalPrefix = CANSpecialPrefix + "IA:";
        public const string BootPrefix = "BOOT";
        public const string ErrPrefix = "ERR";
        public const string CommFatalErr = "!@#FATAL: ";
        /// <summary>
        /// With the fallback version 0.0.0 this gives "OpenEnded_0.0.0&gt;\r".
        /// </summary>
        public static string OpenEndedStr => $"OpenEnded_{_AssemblyVersion}{ReplyEnd}";
        

        public const string ContinuousStr = CANSpecialPrefix + "CT:";
        public const string FirmwareStr = CANSpecialPrefix + "FW:";
        public const string UserProgramStr = CANSpecialPrefix + "UP:";
        public const string UserProgramBinStr = CANSpecialPrefix + "BUP:";
        public const string EthernetASCII = CANSpecialPrefix + "EA:";
        public const string BulkMessage = CANSpecialPrefix + "BM:";
        public const string SpecialBulkStr = CANSpecialPrefix + "SBC:";
        public const string SpecialBulkBStr = CANSpecialPrefix + "SBCB:";
        public const string BulkMessageCNC = CANSpecialPrefix + "BMC:";
        public const string BulkMessageCNCB = CANSpecialPrefix + "BMCB:";

        private static readonly Version _AssemblyVersion;

        static CommCommons()
        {
            // Falls back to 0.0.0 if reading the assembly version throws, so the open reply can
            // always be built.
            try { _AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version; }
            catch { _AssemblyVersion = new Version(0, 0, 0); }
        }

        // Low-level conversions between string and bytes
        public static byte[] GetBytesFrom32BitStringArray(this string[] str)
        {
            // Four bytes per entry; int.Parse throws on any entry that is not a 32-bit decimal.
            var bytes = new byte[str.Length * 4];
            for (int i = 0; i < str.Length; i++) // convert int string to big-endian bytes
            {
                var arr = BitConverter.GetBytes(int.Parse(str[i]));
                // Writes big-endian on either kind of host: "258" becomes 00 00 01 02, and "-1"
                // becomes FF FF FF FF.
                if (BitConverter.IsLittleEndian)
                {
                    bytes[i * 4] = arr[3];
                    bytes[i * 4 + 1] = arr[2];
                    bytes[i * 4 + 2] = arr[1];
                    bytes[i * 4 + 3] = arr[0];
                }
                else
                {
                    bytes[i * 4] = arr[0];
                    bytes[i * 4 + 1] = arr[1];
                    bytes[i * 4 + 2] = arr[2];
                    bytes[i * 4 + 3] = arr[3];
                }
            }

            return bytes;
        }

        public static byte[] GetBytes(this string str)
        {
            var bytes = new byte[str.Length];
            // Each char keeps only its low 8 bits, so GetString(GetBytes(s)) returns s only when
            // every char is below 256.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte) str[i];
                
            return bytes;
        }

        public static string GetString(this byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length);
            // Each byte becomes the char with the same code from 0 to 255, the inverse of
            // GetBytes.
            for (int i = 0; i < bytes.Length; i++) builder.Append((char) bytes[i]);

            return builder.ToString();
        }
        
        public static byte[] Combine(params byte[][] arrays)
        {
            // The result length is the sum of the input lengths, in argument order; arrays of 2
            // and 3 bytes give 5 bytes.
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }

        // Fw Endianness conversions
        public static int ReverseBytesInt32(this int value)
        {
            // Reverses byte order whatever the host's endianness; 0x01020304 becomes 0x04030201.
            var valueInBytes = BitConverter.GetBytes(value);
            var reversedValueInBytes = new byte[valueInBytes.Length];

            for (int i = 0; i < valueInBytes.Length; i++)
                reversedValueInBytes[i] = valueInBytes[valueInBytes.Length - (i + 1)];

            return BitConverter.ToInt32(reversedValueInBytes, 0);
        }

        public static short ReverseBytesInt16(this short value)
        {
            // The same for 16 bits: 0x0102 becomes 0x0201.
            var valueInBytes = BitConverter.GetBytes(value);
            var reversedValueInBytes = new byte[valueInBytes.Length];

            for (int i = 0; i < valueInBytes.Length; i++)
                reversedValueInBytes[i] = valueInBytes[valueInBytes.Length - (i + 1)];

            return BitConverter.ToInt16(reversedValueInBytes, 0);
        }
    }
}
