/*
 * Maps the fixed header at the start of each datagram that ALLSplitter reads, and formats it as
 * text with its date and time decoded.
 */
using System.Text;
using KMALLWCDSPLIT.Parser;
using System.Runtime.InteropServices;
using System;

namespace KMALLWCDSPLITGUI
{
    /// <summary>
    /// The fields sit in declaration order with no padding, so Marshal.SizeOf gives 16 bytes: two
    /// bytes, a ushort, two uints and two ushorts.
    /// </summary>
    public struct EMxHeader_def
    {
        [MarshalAs(UnmanagedType.U1)]
        public byte stx;
        [MarshalAs(UnmanagedType.U1)]
        public byte type;
        [MarshalAs(UnmanagedType.U2)]
        public ushort model;
        [MarshalAs(UnmanagedType.U4)]
        public uint date;
        [MarshalAs(UnmanagedType.U4)]
        public uint time_sec;
        [MarshalAs(UnmanagedType.U2)]
        public ushort cnt;
        [MarshalAs(UnmanagedType.U2)]
        public ushort serial;

        /// <summary>
        /// Returns the type byte as a single ASCII character; bytes above 127 come back as '?'.
        /// </summary>
        public string GetDgmType()
        {
            return Encoding.ASCII.GetString(new byte[] { this.type });
        }

        public override string ToString()
        {
            DateTime dg = ParseTime(date, time_sec);
            return "Datagram: \t\t\t" + this.GetDgmType() + Environment.NewLine +
                   "Cnt: \t\t\t" + this.cnt + Environment.NewLine +
                   "Serial: \t\t\t" + this.serial + Environment.NewLine +
                   "Echo Sounder: \t\t\t" + this.model + Environment.NewLine +
                   "Date: \t\t\t\t" + dg.ToShortDateString() + Environment.NewLine +
                   "Time: \t\t\t\t" + dg.ToLongTimeString() + Environment.NewLine;
        }

        /// <summary>
        /// Takes the decimal digits of date as four year, two month and two day digits. A value
        /// with fewer than eight digits, or one that forms an impossible date, is reported on the
        /// error stream and yields default(DateTime).
        /// </summary>
        private DateTime ParseDate(uint date)
        {
            try
            {
                string sdate = date.ToString();
                return new DateTime(Convert.ToInt32(sdate.Substring(0, 4)), Convert.ToInt32(sdate.Substring(4, 2)), Convert.ToInt32(sdate.Substring(6, 2)));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message, e);
                return default(DateTime);
            }
        }

        /// <summary>
        /// time counts seconds after midnight of the parsed date, so 3600 gives 01:00:00.
        /// </summary>
        private DateTime ParseTime(uint date, uint time)
        {
            return this.ParseDate(date).AddSeconds(time);
        }

    }
}
