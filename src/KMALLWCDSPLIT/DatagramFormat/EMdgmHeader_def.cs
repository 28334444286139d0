/*
 * Mirrors the common header that opens each record: total size, a 4-byte type code, version, IDs
 * and a UTC time split into seconds and nanoseconds. GetDgmType decodes the type code, and
 * ToString renders the time through FromUnixTime.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace KMALLWCDSPLIT.DatagramFormat
{
    public struct EMdgmHeader_def
    {
        [MarshalAs(UnmanagedType.U4)] public uint numBytesDgm; /*uint32*/
        /// <summary>
        /// ByValArray with SizeConst 4 marshals the type as an inline 4-byte field, which
        /// GetDgmType decodes as ASCII.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] dgmType;
        [MarshalAs(UnmanagedType.U1)] public byte dgmVersion; /*uint8*/
        [MarshalAs(UnmanagedType.U1)] public byte systemID; /*uint8*/
        [MarshalAs(UnmanagedType.U2)] public ushort echoSounderID; /*uint16*/
        [MarshalAs(UnmanagedType.U4)] public uint time_sec; /*uint32*/ /* in UTC FROM 1.1.1970 in seconds	*/
        [MarshalAs(UnmanagedType.U4)] public uint time_nanosec; /*uint32*/ /* NSEC shows the nanosecond part of the time in UTC.*/

        public String GetDgmType()
        {
            return Encoding.ASCII.GetString(dgmType);
        }

        public uint GetDgmSize()
        {
            return numBytesDgm;
        }

        static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Adds whole seconds to the UTC epoch; for example, 86400 gives exactly one day after it.
        /// </summary>
        public static DateTime FromUnixTime(long unixTime)
        {
            return epoch.AddSeconds(unixTime);
        }

        public override string ToString()
        {
            // The uint seconds widen to long without loss. The nanoseconds are appended after a
            // dot as nine digits, so 500 prints ".000000500".
            DateTime dttime = FromUnixTime(time_sec);

            return "Datagram: \t\t\t" + GetDgmType() + Environment.NewLine +
                "Length: \t\t\t" + numBytesDgm + Environment.NewLine +
                "Version: \t\t\t" + dgmVersion + Environment.NewLine +
                "System ID: \t\t\t" + systemID + Environment.NewLine +
                "Echo Sounder: \t\t\t" + echoSounderID + Environment.NewLine +
                "Date: \t\t\t\t" + dttime.ToShortDateString() + Environment.NewLine +
                "Time: \t\t\t\t" + dttime.ToLongTimeString() + "." + time_nanosec.ToString("D9") + Environment.NewLine;
        }
    }
}
