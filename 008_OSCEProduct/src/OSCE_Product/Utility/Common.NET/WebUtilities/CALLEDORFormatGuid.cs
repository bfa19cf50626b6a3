/*
 * Converts Guid text between the standard 8-4-4-4-12 grouping and a 12-8-4-4-4 grouping, and
 * creates new Guids in the latter form. Each conversion removes every hyphen and inserts four new
 * ones. Null input throws at Split. Input with too few digits throws ArgumentOutOfRangeException
 * at Insert.
 */
using System;
using System.Runtime.InteropServices;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CALLEDORFormatGuid 
    {
        #region private mothods
        private static string ConvertNativeGuidFormatToCMGuidFormat(string nativeGuid)
        {
            string CMGuidString = null;
            foreach (string val in nativeGuid.Split("-".ToCharArray()))
            {
                CMGuidString += val;
            }//end foreach.

            // Each position counts the hyphens already inserted. For example,
            // 00112233445566778899aabbccddeeff becomes 001122334455-66778899-aabb-ccdd-eeff.
            CMGuidString = CMGuidString.Insert(12, "-");

            CMGuidString = CMGuidString.Insert(21, "-");

            CMGuidString = CMGuidString.Insert(26, "-");

            CMGuidString = CMGuidString.Insert(31, "-");

            return CMGuidString;
        }
        #endregion

        #region public methods

        public static string ConvertCMGuidFormatToNativeGuidFormat(string cmGuidFormat)
        {
            string nativeGuidFormat = null;
            foreach (string val in cmGuidFormat.Split("-".ToCharArray()))
            {
                nativeGuidFormat += val;
            }//end foreach

            // Positions 8, 13, 18 and 23 restore the 8-4-4-4-12 layout, so a round trip returns
            // the original Guid.ToString text.
            nativeGuidFormat = nativeGuidFormat.Insert(8, "-");

            nativeGuidFormat = nativeGuidFormat.Insert(13, "-");

            nativeGuidFormat = nativeGuidFormat.Insert(18, "-");

            nativeGuidFormat = nativeGuidFormat.Insert(23, "-");

            return nativeGuidFormat;
        }

        public static string NewGuid()
        {
            string newGuid = Guid.NewGuid().ToString();
            return ConvertNativeGuidFormatToCMGuidFormat(newGuid);
        }
        #endregion
    }
}
