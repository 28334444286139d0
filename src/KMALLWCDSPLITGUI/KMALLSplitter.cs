/*
 * Routes a stream of datagrams to output streams using rules from SplitInstructions. Each public
 * method runs the same read loop: take the 4-byte length, which counts itself, check it, read the
 * rest and parse the header. For types beginning with #M it also parses the partition, body and
 * 152-byte ping info blocks to get the ping count, frequencies, depth mode or active modes.
 * SplitStream sends each datagram to either a master or a split stream. DepthmodeSplit and
 * MultiFrequencySplit fan datagrams out to keyed streams, then close them and delete the files,
 * and any emptied directories, for keys that received no #M datagram.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using KMALLWCDSPLIT.Parser;
using log4net;
using System.Reflection;
using KMALLWCDSPLIT;
using KMALLWCDSPLIT.DatagramFormat;

namespace KMALLWCDSPLITGUI
{
    public class KMALLSplitter
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Unmanaged size of EMdgmHeader_def; it is both the minimum datagram length and the offset
        /// where the partition info starts.
        /// </summary>
        int headerSize;
        /// <summary>
        /// Number of bytes GetChildPartitions drops from the end of each part's body.
        /// </summary>
        int trailingBytes = 4;

        public KMALLSplitter()
        {
            headerSize = Marshal.SizeOf(typeof(EMdgmHeader_def));
        }

        /// <summary>
        /// Throws InvalidDataException for a length under minimum or, on seekable input, for one
        /// whose unread part exceeds the bytes left. Callers pass alreadyRead 4, so length 500
        /// needs at least 496 bytes remaining.
        /// </summary>
        private static void CheckDatagramLength(Stream input, int datagramLength, int minimum, int alreadyRead)
        {
            if (datagramLength < minimum || (input.CanSeek && (long)datagramLength - alreadyRead > input.Length - input.Position))
            {
                throw new InvalidDataException("Invalid datagram length " + datagramLength);
            }
        }

        /// <summary>
        /// depthmodestreams maps a depth-mode key to its output. Each stream must be a FileStream,
        /// because its file name is taken for deletion. splitStream receives whatever the
        /// instructions route away from the keyed streams.
        /// </summary>
        public void DepthmodeSplit(Stream input, Dictionary<int, Stream> depthmodestreams, Stream splitStream, SplitInstructions instructions)
        {
            // Counts the #M datagrams written to each key; a count still at zero after the loop
            // marks that key's file for deletion.
            Dictionary<int, int> depthmodestreamCount = new Dictionary<int, int>();
            foreach (int mode in depthmodestreams.Keys)
            {
                depthmodestreamCount.Add(mode, 0);
            }

            log.Debug("Depthmode split");
            Stopwatch timer = new Stopwatch();
            timer.Start();

            byte[] packet = new byte[4];
            int counter = ParseHelper.ReadFully(input, packet, 0, 4);
            while (counter > 0)
            {
                Int32 datagramLength = BitConverter.ToInt32(packet, 0);
                CheckDatagramLength(input, datagramLength, headerSize, 4);
                byte[] kmallData = new byte[datagramLength];
                // The prefix is copied in first and the remaining length-4 bytes are read after
                // it, so the buffer holds the datagram exactly as it was in the input.
                Array.Copy(packet, 0, kmallData, 0, 4);
                ParseHelper.ReadExactly(input, kmallData, 4, datagramLength - 4);

                EMdgmHeader_def _head = ParseHelper.ParseObject<EMdgmHeader_def>(kmallData);

                int headerPos = headerSize;
                int? pingCnt = null;
                // 99 marks a datagram with no ping info; #M datagrams overwrite it with the depth
                // mode they carry.
                byte depthMode = 99;
                if (_head.GetDgmType().StartsWith("#M"))
                {
                    // headerPos is moved past the partition and body blocks and then points at the
                    // ping info, copied as a fixed 152 bytes; a shorter datagram makes Array.Copy
                    // throw.
                    EMdgmMpartition_def part = ParseHelper.ParseFromSource<EMdgmMpartition_def>(kmallData, ref headerPos);
                    EMdgmMbody_def head = ParseHelper.ParseFromSource<EMdgmMbody_def>(kmallData, ref headerPos);

                    pingCnt = Convert.ToInt32(head.pingCnt);
                    Console.Out.WriteLine(_head.GetDgmType() + "@" + pingCnt);
                    Int32 pingLength = 152;
                    byte[] pingData = new byte[pingLength];
                    Array.Copy(kmallData, headerPos, pingData, 0, pingLength);
                    EMdgmMRZ_pingInfo_def ping = ParseHelper.ParseObject<EMdgmMRZ_pingInfo_def>(pingData);
                    depthMode = ping.depthMode;
                }


                String dgmType = _head.GetDgmType();
                // A datagram goes to the keyed streams only when depth-mode splitting is on and
                // neither the type rule nor the ping-count rule claims it; otherwise it goes to
                // splitStream.
                if (instructions.DepthmodeSplit && !instructions.Split(dgmType) && !instructions.SplitOnPingCount(pingCnt))
                {
                    foreach (KeyValuePair<int, Stream> kvp in depthmodestreams)
                    {
                        if (depthMode == 99) //In case of a non-mrz datagram, we write it to all the streams
                        {
                            // These writes are not counted, so a stream that receives only such
                            // datagrams still ends with a zero count and is deleted.
                            kvp.Value.Write(kmallData, 0, kmallData.Length);
                        }
                        else if (instructions.SplitOnDepthmode(kvp.Key, depthMode))
                        {
                            // A datagram can match several keys; it is then written to each of
                            // them and counted for each.
                            kvp.Value.Write(kmallData, 0, kmallData.Length);
                            depthmodestreamCount[kvp.Key] = depthmodestreamCount[kvp.Key] + 1;
                        }
                    }
                }
                else
                {
                    splitStream.Write(kmallData, 0, kmallData.Length);
                }

                // splitStream is flushed on every pass but left open; the caller closes it.
                splitStream.Flush();

                counter = ParseHelper.ReadFully(input, packet, 0, 4);
            }

            // Both queries are evaluated lazily, when the deletion loop enumerates them, by which
            // point every count is final.
            var unfoundmodes = from a in depthmodestreamCount where a.Value == 0 select a.Key;
            var removablestreams = from f in depthmodestreams where unfoundmodes.Contains(f.Key) select f;

            // Every keyed stream, including those about to be deleted, is closed first, so no file
            // is still held open at deletion.
            foreach (KeyValuePair<int, Stream> kvp in depthmodestreams)
            {
                kvp.Value.Flush();
                kvp.Value.Close();
            }

            foreach (KeyValuePair<int, Stream> f in removablestreams)
            {
                // The cast requires each keyed stream to be a FileStream; any other kind throws
                // InvalidCastException here.
                string removeFileName = ((FileStream)f.Value).Name;
                File.Delete(removeFileName);
                DirectoryInfo di = Directory.GetParent(removeFileName);
                var files = Directory.GetFiles(di.FullName);
                // The parent is removed only when it holds no files. Directory.Delete without
                // recursion throws IOException if subdirectories remain.
                if (!files.Any())
                {
                    Directory.Delete(di.FullName);
                }
            }
        }

        /// <summary>
        /// Same flow as DepthmodeSplit, keyed by frequency in kHz. A datagram goes to the keyed
        /// streams only when multi-frequency splitting is on and none of the type, ping-count and
        /// frequency-range rules claims it.
        /// </summary>
        public void MultiFrequencySplit(Stream input, Dictionary<int, Stream> frequencyStreams, Stream splitStream, SplitInstructions instructions)
        {
            Dictionary<int, int> frequencyCounts = new Dictionary<int, int>();
            foreach (int frequency in frequencyStreams.Keys)
            {
                frequencyCounts.Add(frequency, 0);
            }

            log.Debug("Multifrequency split");
            Stopwatch timer = new Stopwatch();
            timer.Start();

            byte[] packet = new byte[4];
            int counter = ParseHelper.ReadFully(input, packet, 0, 4);
            while (counter > 0)
            {
                Int32 datagramLength = BitConverter.ToInt32(packet, 0);
                CheckDatagramLength(input, datagramLength, headerSize, 4);
                byte[] kmallData = new byte[datagramLength];
                Array.Copy(packet, 0, kmallData, 0, 4);
                ParseHelper.ReadExactly(input, kmallData, 4, datagramLength - 4);

                EMdgmHeader_def _head = ParseHelper.ParseObject<EMdgmHeader_def>(kmallData);
                int headerPos = headerSize;
                int? pingCnt = null;
                // 0 marks a datagram with no ping info. An #M datagram whose frequency is below
                // 1000 Hz also ends up as 0 and is then written to every stream.
                int frequencyMode = 0;
                int? freqHi = null;
                int? freqLo = null;
                ushort activemodes = 0;
                if (_head.GetDgmType().StartsWith("#M"))
                {
                    EMdgmMpartition_def part = ParseHelper.ParseFromSource<EMdgmMpartition_def>(kmallData, ref headerPos);
                    EMdgmMbody_def head = ParseHelper.ParseFromSource<EMdgmMbody_def>(kmallData, ref headerPos);


                    pingCnt = Convert.ToInt32(head.pingCnt);
                    Console.Out.WriteLine(_head.GetDgmType() + "@" + pingCnt);
                    Int32 pingLength = 152;
                    byte[] pingData = new byte[pingLength];
                    Array.Copy(kmallData, headerPos, pingData, 0, pingLength);
                    EMdgmMRZ_pingInfo_def ping = ParseHelper.ParseObject<EMdgmMRZ_pingInfo_def>(pingData);
                    // The cast happens before the division, so each value becomes whole kHz by
                    // integer division: 300000 Hz gives 300 and 1500 Hz gives 1.
                    frequencyMode = (int)ping.frequencyMode_Hz / 1000;
                    freqLo = (int)ping.freqRangeLowLim_Hz / 1000;
                    freqHi = (int)ping.freqRangeHighLim_Hz / 1000;
                    // activeModes comes from the last two bytes of the 152-byte block, and only
                    // whether it is nonzero is passed on.
                    ping.activeModes = System.BitConverter.ToUInt16(pingData, pingLength - 2);
                    activemodes = ping.activeModes;
                }


                String dgmType = _head.GetDgmType();
                if (instructions.MultiFrequencySplit && !instructions.Split(dgmType) && !instructions.SplitOnPingCount(pingCnt)
                    && !instructions.SplitOnFrequency(freqLo, freqHi))
                {
                    foreach (KeyValuePair<int, Stream> kvp in frequencyStreams)
                    {
                        if (frequencyMode == 0) //In case of a non-mrz datagram, we write it to all the streams
                        {
                            kvp.Value.Write(kmallData, 0, kmallData.Length);
                        }
                        else if (instructions.SplitOnMultiFrequency(kvp.Key, frequencyMode, activemodes>0))
                        {
                            // SplitOnMultiFrequency decides per key from the kHz mode and the
                            // active-mode flag; each key that matches counts the datagram.
                            kvp.Value.Write(kmallData, 0, kmallData.Length);
                            frequencyCounts[kvp.Key] = frequencyCounts[kvp.Key] + 1;
                        }
                    }
                }
                else
                {
                    splitStream.Write(kmallData, 0, kmallData.Length);
                }

                splitStream.Flush();

                counter = ParseHelper.ReadFully(input, packet, 0, 4);
            }

            // Evaluated lazily by the deletion loop below, after all counts are final.
            var unfoundfrequencies = from a in frequencyCounts where a.Value == 0 select a.Key;
            var removablestreams = from f in frequencyStreams where unfoundfrequencies.Contains(f.Key) select f;

            foreach (KeyValuePair<int, Stream> kvp in frequencyStreams)
            {
                kvp.Value.Flush();
                kvp.Value.Close();
            }

            foreach (KeyValuePair<int, Stream> f in removablestreams)
            {
                // As in DepthmodeSplit, a keyed stream that is not a FileStream throws
                // InvalidCastException here.
                string removeFileName = ((FileStream)f.Value).Name;
                File.Delete(removeFileName);
                DirectoryInfo di = Directory.GetParent(removeFileName);
                var files = Directory.GetFiles(di.FullName);
                if (!files.Any())
                {
                    Directory.Delete(di.FullName);
                }
            }
        }

        /// <summary>
        /// Each datagram goes to exactly one output: splitStream when the type, ping-count or
        /// frequency-range rule claims it, masterStream otherwise. Non-#M datagrams pass a null
        /// ping count and null frequencies to those rules. Neither output is closed here.
        /// </summary>
        public void SplitStream(Stream input, Stream masterStream, Stream splitStream, SplitInstructions instructions)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();

            byte[] packet = new byte[4];
            int counter = ParseHelper.ReadFully(input, packet, 0, 4);
            while (counter > 0)
            {
                Int32 datagramLength = BitConverter.ToInt32(packet, 0);
                CheckDatagramLength(input, datagramLength, headerSize, 4);
                byte[] kmallData = new byte[datagramLength];
                Array.Copy(packet, 0, kmallData, 0, 4);
                ParseHelper.ReadExactly(input, kmallData, 4, datagramLength - 4);

                EMdgmHeader_def _head = ParseHelper.ParseObject<EMdgmHeader_def>(kmallData);

                int headerPos = headerSize;
                int? pingCnt = null;
                int? freqLo = null;
                int? freqHi = null;
                if (_head.GetDgmType().StartsWith("#M"))
                {
                    EMdgmMpartition_def part = ParseHelper.ParseFromSource<EMdgmMpartition_def>(kmallData, ref headerPos);
                    EMdgmMbody_def head = ParseHelper.ParseFromSource<EMdgmMbody_def>(kmallData, ref headerPos);

                    pingCnt = Convert.ToInt32(head.pingCnt);
                    Console.Out.WriteLine(_head.GetDgmType() + "@" + pingCnt);
                    Int32 pingLength = 152;
                    byte[] pingData = new byte[pingLength];
                    Array.Copy(kmallData, headerPos, pingData, 0, pingLength);
                    EMdgmMRZ_pingInfo_def ping = ParseHelper.ParseObject<EMdgmMRZ_pingInfo_def>(pingData);
                    freqLo = (int)ping.freqRangeLowLim_Hz / 1000;
                    freqHi = (int)ping.freqRangeHighLim_Hz / 1000;
                }


                String dgmType = _head.GetDgmType();
                if (!instructions.Split(dgmType) && !instructions.SplitOnPingCount(pingCnt) && !instructions.SplitOnFrequency(freqLo,freqHi))
                {
                    masterStream.Write(kmallData, 0, kmallData.Length);
                }
                else
                {
                    splitStream.Write(kmallData, 0, kmallData.Length);
                }

                // Both outputs are flushed after every datagram, so a failure partway through
                // leaves everything already routed in the outputs.
                masterStream.Flush();
                splitStream.Flush();

                counter = ParseHelper.ReadFully(input, packet, 0, 4);
            }
        }
        /// <summary>
        /// dir\a.kmall with split false gives dir//amaster_split.kmall.
        /// </summary>
        private string getFileName(string fileName, bool split)
        {
            String dir = Path.GetDirectoryName(fileName);
            if (!split)
                return dir + "//" + Path.GetFileNameWithoutExtension(fileName) + "master_split.kmall";
            else return dir + "//" + Path.GetFileNameWithoutExtension(fileName) + "removed_split.kmall";
        }

        /// <summary>
        /// Collects the bodies of the later parts of a partitioned datagram with the given type and
        /// seconds value. Scanning starts at startPosition and stops once numberOfChildren parts
        /// are found or the buffer ends.
        /// </summary>
        private IEnumerable<byte[]> GetChildPartitions(byte[] kmalldata, int startPosition, uint headerTime, string dgmType, int numberOfChildren)
        {
            int childCount = 0;
            byte[][] data = new byte[numberOfChildren][];
            int position = startPosition;
            while (position < kmalldata.Length)
            {
                // Each size includes its own prefix, so adding it to position lands on the next
                // datagram.
                int dgmSize = BitConverter.ToInt32(kmalldata, position);
                byte[] packet = new byte[dgmSize];
                Array.Copy(kmalldata, position, packet, 0, dgmSize);
                EMdgmHeader_def header = ParseHelper.ParseObject<EMdgmHeader_def>(packet);

                if (header.GetDgmType().Equals(dgmType) && header.time_sec.Equals(headerTime))
                {
                    int bodyPosition = headerSize;
                    EMdgmMpartition_def part = ParseHelper.ParseFromSource<EMdgmMpartition_def>(packet, ref bodyPosition);
                    if (part.numOfDgms > 1 && part.dgmNum != 1)
                    {
                        // Keeps the body after the partition info minus the last
                        // trailingBytes. Part n goes to slot n-2, so part 2 fills slot 0.
                        byte[] content = new byte[dgmSize - bodyPosition - trailingBytes];
                        Array.Copy(packet, bodyPosition, content, 0, content.Length);
                        data[part.dgmNum - 2] = content;
                        childCount++;
                        if (childCount == numberOfChildren)
                        {
                            return data;
                        }
                    }
                }
                position = position + dgmSize;
            }
            // Reached only when the buffer ends before all parts are found; slots for missing
            // parts stay null.
            log.Error("Missed packages  only found " + childCount + " out of " + numberOfChildren);
            Console.Error.WriteLine("Missed packages  only found " + childCount + " out of " + numberOfChildren);
            return data;
        }
    }
}
