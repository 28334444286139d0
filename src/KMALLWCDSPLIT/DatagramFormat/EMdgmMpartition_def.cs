/*
 * Holds the counters telling how many records a split record spans and which one this is, printed
 * as two lines.
 */
using System;
using System.Runtime.InteropServices;

namespace KMALLWCDSPLIT.DatagramFormat
{
    public struct EMdgmMpartition_def
    {
        [MarshalAs(UnmanagedType.U2)] public ushort numOfDgms; /*uint16*/
        [MarshalAs(UnmanagedType.U2)] public ushort dgmNum; /*uint16*/

        public override string ToString()
        {
            return "Number Datagrams: \t\t" + numOfDgms + Environment.NewLine + "Datagram number: \t\t" + dgmNum + Environment.NewLine;
        }
    }
}
