/*
 * Holds a fixed-layout group of ping counters and fan, swath and transducer indices that can be
 * filled straight from record bytes by pointer marshalling, and prints them for inspection.
 */
using System;
using System.Runtime.InteropServices;
namespace KMALLWCDSPLIT.DatagramFormat
{
    /// <summary>
    /// Sequential layout with explicit U2 and U1 widths gives two 2-byte fields followed by eight
    /// single bytes, 12 bytes in all. Reordering a field or changing its type shifts the byte
    /// offset of every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EMdgmMbody_def
    {
        /** <! Number of bytes in the common part */
        [MarshalAs(UnmanagedType.U2)]
        public System.UInt16 numBytesCmnPart;
        /** <! Ping counter */
        [MarshalAs(UnmanagedType.U2)]
        public System.UInt16 pingCnt;
        /** <! Number of RX fans per ping */
        [MarshalAs(UnmanagedType.U1)]
        public System.Byte rxFansPerPing;
        /** <! Index of this RX fan */
        [MarshalAs(UnmanagedType.U1)]
        public System.Byte rxFanIndex;
        /** <! Number of Swaths per Ping */
        [MarshalAs(UnmanagedType.U1)]
        public System.Byte swathsPerPing;
        /** <! Swath number of series, along-profile, 0 based */
        [MarshalAs(UnmanagedType.U1)]
        public System.Byte swathAlongPosition;
        /** <! Index of the TX transducer */
        [MarshalAs(UnmanagedType.U1)]
        public System.Byte txTransducerInd;
        /** <! Index of the RX transducer */
        [MarshalAs(UnmanagedType.U1)]
        public System.Byte rxTransducerInd;
        /** <! Usually, 1 2 or 4  (e.g. for EM 2040 dual swath option) */
        [MarshalAs(UnmanagedType.U1)]
        public System.Byte numRxTransducers;
        /** <! Approach used in bathymetric detection - only used in bathymetric datagram*/
        [MarshalAs(UnmanagedType.U1)]
        public System.Byte algorithmType;

        /// <summary>
        /// Multi-line dump that pads each label with tabs to line up the values; every line, the
        /// last included, ends with Environment.NewLine.
        /// </summary>
        public override string ToString()
        {
            return "Number of bytes Common: \t"+ numBytesCmnPart.ToString() + 
                Environment.NewLine + "Ping count: \t\t\t" + pingCnt.ToString() + 
                Environment.NewLine + "RX Fans per ping: \t\t" + rxFansPerPing.ToString() + 
                Environment.NewLine + "RX Fan index: \t\t\t" + rxFanIndex.ToString() + 
                Environment.NewLine + "Swaths per ping: \t\t" + swathsPerPing.ToString() + 
                Environment.NewLine + "Swaths along position: \t\t" + swathAlongPosition.ToString() + 
                Environment.NewLine + "TX transducer index: \t\t" + txTransducerInd.ToString() + 
                Environment.NewLine + "RX transducer index: \t\t" + rxTransducerInd.ToString() + 
                Environment.NewLine + "Number RX transducer: \t\t" + numRxTransducers.ToString() + 
                Environment.NewLine + "Algorithm type: \t\t" + algorithmType.ToString() + Environment.NewLine;
        }
    }
}
