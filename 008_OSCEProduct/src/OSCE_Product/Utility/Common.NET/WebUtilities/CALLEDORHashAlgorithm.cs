using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CALLEDORHashAlgorithm
    {
        /// <summary>
        /// On .NET Framework, Encoding.Default is the system ANSI code page, so non-ASCII input can
        /// hash differently on different machines. The output is always 32 lowercase hex digits,
        /// and null input throws.
        /// </summary>
        public static string GetMD5Hash(string inputString)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash.
                byte[] data = md5Hash.ComputeHash(Encoding.Default.GetBytes(inputString));

                // Create a new Stringbuilder to collect the bytes
                // and create a string.
                StringBuilder sb = new StringBuilder();

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < data.Length; i++)
                {
                    // The x2 format keeps the leading zero, e.g. the byte 10 becomes 0a.
                    sb.Append(data[i].ToString("x2"));
                }

                // Return the hexadecimal string.
                return sb.ToString();
            }
        }

        /// <summary>
        /// The key and the data go through the same Encoding.Default conversion. The result is 32
        /// lowercase hex digits.
        /// </summary>
        public static string GetHMACMD5Hash(string data, string key)
        {
            HMACMD5 hmacMd5 = new HMACMD5(Encoding.Default.GetBytes(key));

            byte[] HmacData = hmacMd5.ComputeHash(Encoding.Default.GetBytes(data));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sb = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < HmacData.Length; i++)
            {
                sb.Append(HmacData[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sb.ToString();
        }
    }
}
