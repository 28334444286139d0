/*
 * Copies a stream of datagrams to an output and moves each header's seconds and nanoseconds by
 * SplitInstructions.TimeToMove. ModifyTime reads each datagram whole, using a length that counts
 * its own 4-byte prefix, and checks that length with CheckDatagramLength. For types beginning with
 * #M it also parses the partition, body and ping info blocks. The input must be seekable. The
 * output is flushed and closed once the input runs out.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using KMALLWCDSPLIT.Parser;


namespace KMALLWCDSPLITGUI
{
    public class KMALLModifier
    {  
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        int headerSize;
        int trailingBytes = 4;
        public KMALLModifier()
        {
            headerSize = Marshal.SizeOf(typeof(KMALLWCDSPLIT.DatagramFormat.EMdgmHeader_def));

        }

        /// <summary>
        /// Throws InvalidDataException for a length under minimum or, on seekable input, for one
        /// longer than the bytes left. alreadyRead is 0 here because the stream is first rewound to
        /// the prefix.
        /// </summary>
        private static void CheckDatagramLength(Stream input, int datagramLength, int minimum, int alreadyRead)
        {
            if (datagramLength < minimum || (input.CanSeek && (long)datagramLength - alreadyRead > input.Length - input.Position))
            {
                throw new InvalidDataException("Invalid datagram length " + datagramLength);
            }
        }

        public void ModifyTime(Stream input, Stream output, KMALLWCDSPLIT.SplitInstructions instructions)
        {
            log.Debug("Modifying");
            Stopwatch timer = new Stopwatch();
            timer.Start();

        
            byte[] packet = new byte[4];
            int counter = ParseHelper.ReadFully(input, packet, 0, 4);
            while (counter > 0)
            {
                // Steps back over the length so the full datagram, prefix included, is read into
                // one buffer.
                input.Position -= 4;
                int  datagramLength = BitConverter.ToInt32(packet, 0);
                CheckDatagramLength(input, datagramLength, headerSize, 0);
                byte[] kmallData = new byte[datagramLength];
                ParseHelper.ReadExactly(input, kmallData, 0, datagramLength);

                KMALLWCDSPLIT.DatagramFormat.EMdgmHeader_def _head = ParseHelper.ParseObject<KMALLWCDSPLIT.DatagramFormat.EMdgmHeader_def>(kmallData);

                int headerPos = headerSize;
                int? pingCnt = null;
                // ParseFromSource moves headerPos past each block it reads. After the partition
                // and body it points at the ping info, which is copied out as a fixed 152 bytes; a
                // shorter datagram makes Array.Copy throw.
                if (_head.GetDgmType().StartsWith("#M"))
                {
                    KMALLWCDSPLIT.DatagramFormat.EMdgmMpartition_def part = ParseHelper.ParseFromSource<KMALLWCDSPLIT.DatagramFormat.EMdgmMpartition_def>(kmallData, ref headerPos);
                    KMALLWCDSPLIT.DatagramFormat.EMdgmMbody_def head = ParseHelper.ParseFromSource<KMALLWCDSPLIT.DatagramFormat.EMdgmMbody_def>(kmallData, ref headerPos);

                    pingCnt = Convert.ToInt32(head.pingCnt);
                    Console.Out.WriteLine(_head.GetDgmType() + "@" + pingCnt);
                    Int32 pingLength = 152;
                    byte[] pingData = new byte[pingLength];
                    Array.Copy(kmallData, headerPos, pingData, 0, pingLength);
                    KMALLWCDSPLIT.DatagramFormat.EMdgmMRZ_pingInfo_def ping = ParseHelper.ParseObject<KMALLWCDSPLIT.DatagramFormat.EMdgmMRZ_pingInfo_def>(pingData);
                    
                    ping.activeModes = System.BitConverter.ToUInt16(pingData, pingLength - 2);
                }
                Console.WriteLine(_head);

                String dgmType = _head.GetDgmType();
                if (instructions.TimeToMove!=0) {
                    // TimeToMove is split into whole thousands and a remainder, and the remainder
                    // times 1000000 is added to the nanoseconds. For example, 2500 adds 2 seconds and
                    // 500000000, and -2500 subtracts both because C# % keeps the sign. Nanoseconds
                    // outside 0..999999999 carry a second into the seconds.
                    long newSec = _head.time_sec + instructions.TimeToMove / 1000;
                    long newNanoSec = _head.time_nanosec + (instructions.TimeToMove % 1000) * 1000000;
                    if (newNanoSec < 0) { newNanoSec += 1000000000; newSec--; }
                    else if (newNanoSec > 999999999) { newNanoSec -= 1000000000; newSec++; }
                    int pos = 12;
                    int nanoPos = 16;
                    byte[] newsec = BitConverter.GetBytes(newSec);
                    byte[] nanosec = BitConverter.GetBytes(newNanoSec);
                    // Only the first 4 bytes of each long are written, at offsets 12 and 16;
                    // on a little-endian machine these are the low bytes. The header is then
                    // parsed again and printed to show the result.
                    Array.Copy(newsec, 0, kmallData, pos, 4);
                    Array.Copy(nanosec, 0, kmallData, nanoPos, 4);
                    KMALLWCDSPLIT.DatagramFormat.EMdgmHeader_def head = ParseHelper.ParseObject<KMALLWCDSPLIT.DatagramFormat.EMdgmHeader_def>(kmallData);
                    Console.WriteLine(head);
                }
                output.Write(kmallData, 0, kmallData.Length);


                counter = ParseHelper.ReadFully(input, packet, 0, 4);
            }
            output.Flush();
            // Closing here ends the caller's use of output; input is left open.
            output.Close();
        }
    }
}
