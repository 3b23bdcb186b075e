/*
 * Converts between IPv4 addresses and their 32-bit integer values, either as long or as decimal
 * text. It also formats a 64-bit MAC value as hex bytes and converts integers to and from binary
 * strings. LongToIPV4String and IPV4ToLongString repeat the arithmetic of LongToIP and IP2Long.
 */
using System;
using System.Linq;
using System.Text;

namespace SpinnakerNET.GUI
{
    internal static class UtilityClass
    {
        public static String LongToIP(long longIP)
        {
            String ip = string.Empty;
            for (int i = 0; i < 4; i++)
            {
                int num = (int)(longIP / Math.Pow(256, (3 - i)));
                longIP = longIP - (long)(num * Math.Pow(256, (3 - i)));
                if (i == 0)
                    ip = num.ToString();
                else
                    ip = ip + "." + num.ToString();
            }
            return ip;
        }

        public static long IP2Long(string ip)
        {
            string[] ipBytes;
            double num = 0;
            if (!string.IsNullOrEmpty(ip))
            {
                ipBytes = ip.Split(new char[] { '.' });
                for (var i = ipBytes.Length - 1; i >= 0; i--)
                {
                    num += ((int.Parse(ipBytes[i]) % 256) * Math.Pow(256, (3 - i)));
                }
            }
            return (long)num;
        }

        /// <summary>
        /// Reversing puts the most significant byte first on a little-endian machine. For example,
        /// 0x001122334455 becomes "00::00::00::11::22::33::44::55", and dropping the 8-character
        /// "00::00::" prefix leaves six bytes.
        /// </summary>
        public static String LongToMacAddressString(long macHex)
        {
            Byte[] bigEndianBytes = BitConverter.GetBytes(macHex);
            Array.Reverse(bigEndianBytes);
            var adrtemp = BitConverter.ToString(bigEndianBytes).Replace("-", "::");
            if (adrtemp.StartsWith("00::00::"))
            {
                adrtemp = adrtemp.Substring(8);
            }
            return adrtemp;
        }

        /// <summary>
        /// Strips every colon, so a "::"-separated string becomes bare hex digits.
        /// </summary>
        public static string MacAddressToLongString(String macaddress)
        {
            return macaddress.Replace(":", "");
        }

        #region Network

        public static string IntegerToBinaryString(long input)
        {
            return Convert.ToString(input, 2);
        }

        /// <summary>
        /// Parses base-2 digits into a long and returns it as decimal text.
        /// </summary>
        public static string BinaryToIntegerString(String input)
        {
            return string.Format("{0}", Convert.ToInt64(input, 2));
        }

        public static string LongToIPV4String(long longIP)
        {
            string ip = string.Empty;
            for (int i = 0; i < 4; i++)
            {
                int num = (int)(longIP / Math.Pow(256, (3 - i)));
                longIP = longIP - (long)(num * Math.Pow(256, (3 - i)));
                if (i == 0)
                    ip = num.ToString();
                else
                    ip = ip + "." + num.ToString();
            }
            return ip;
        }

        /// <summary>
        /// Same weighting as IP2Long, but the sum is returned as decimal text.
        /// </summary>
        public static string IPV4ToLongString(String ip)
        {
            string[] ipBytes;
            double num = 0;
            if (!string.IsNullOrEmpty(ip))
            {
                ipBytes = ip.Split(new char[] { '.' });
                for (var i = ipBytes.Length - 1; i >= 0; i--)
                {
                    num += ((int.Parse(ipBytes[i]) % 256) * Math.Pow(256, (3 - i)));
                }
            }
            return string.Format("{0}", ((long)num));
        }

        #endregion
    }
}
