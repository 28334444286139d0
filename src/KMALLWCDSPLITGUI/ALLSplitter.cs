/*
 * Reads a stream of datagrams, each led by a 4-byte length that does not count itself, and sends
 * each one to a master output, a split output or both according to its one-character type.
 * SplitStream drives the loop and uses CheckDatagramLength to reject lengths shorter than the
 * header or longer than what is left in a seekable input. GetChildPartitions collects the later
 * parts of a partitioned datagram from a buffer. getFileName derives output names. The constructor
 * sets a header size and a trailing-byte count that GetChildPartitions relies on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using log4net;
using KMALLWCDSPLIT.Parser;
using KMALLWCDSPLIT;
using KMALLWCDSPLIT.DatagramFormat;

namespace KMALLWCDSPLITGUI
{
    public class ALLSplitter
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Unmanaged size of EMdgmHeader_def; GetChildPartitions uses it as the offset where the
        /// partition info starts in each datagram.
        /// </summary>
        int headerSize;
        /// <summary>
        /// Number of bytes that GetChildPartitions leaves off the end of each part's body.
        /// </summary>
        int trailingBytes = 4;

        public ALLSplitter()
        {
            headerSize = Marshal.SizeOf(typeof(EMdgmHeader_def));

        }

        /// <summary>
        /// Throws InvalidDataException when the length is under minimum or, for seekable input,
        /// when the bytes still to read (length minus alreadyRead) exceed what is left. For
        /// example, length 100 with alreadyRead 0 and 60 bytes left throws. The long cast keeps the
        /// subtraction from overflowing. Non-seekable input gets only the minimum check.
        /// </summary>
        private static void CheckDatagramLength(Stream input, int datagramLength, int minimum, int alreadyRead)
        {
            if (datagramLength < minimum || (input.CanSeek && (long)datagramLength - alreadyRead > input.Length - input.Position))
            {
                throw new InvalidDataException("Invalid datagram length " + datagramLength);
            }
        }
        public void SplitStream(Stream input, Stream masterStream, Stream splitStream)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();
            int numberofDatagrams = 0;
            // Starts positive so the loop runs at least once; after that it holds the byte count
            // of the last body read.
            int readPos = 4;
            while (readPos > 0)
            {
                // A fresh zeroed buffer on each pass means that at end of input, where Read fills
                // nothing, the length reads as 0 and the break below ends the loop.
                byte[] sizebuffer = new byte[4];
                ParseHelper.ReadFully(input, sizebuffer, 0, 4);
                Int32 datagramLength = BitConverter.ToInt32(sizebuffer, 0);
                if (datagramLength == 0) break;
                numberofDatagrams = numberofDatagrams + 1;
                // The minimum is the 16-byte EMxHeader_def size, and alreadyRead is 0 because the
                // length excludes its own 4-byte prefix.
                CheckDatagramLength(input, datagramLength, Marshal.SizeOf(typeof(EMxHeader_def)), 0);
                byte[] kmallData = new byte[datagramLength];
                readPos = ParseHelper.ReadExactly(input, kmallData, 0, datagramLength);
                EMxHeader_def _head = ParseHelper.ParseObject<EMxHeader_def>(kmallData);

                String dgmType = _head.GetDgmType();
                // Puts the length prefix back in front of the body so the outputs keep the same
                // framing as the input.
                byte[] packet = new byte[datagramLength + 4];
                sizebuffer.CopyTo(packet, 0);
                kmallData.CopyTo(packet, 4);
                bool remove = false;
                bool toSplit = false;
                // Type k goes only to the split output, types i, I, U and R go to both outputs,
                // and every other type goes only to the master output.
                switch (dgmType)
                {
                    case "k":
                        remove = true;
                        break;
                    case "i":
                        toSplit = true;
                        break;
                    case "I":
                        toSplit = true;
                        break;
                    case "U":
                        toSplit = true;
                        break;
                    case "R":
                        toSplit = true;
                        break;
                }
                if (toSplit) 
                {
                    masterStream.Write(packet, 0, packet.Length);
                    splitStream.Write(packet, 0, packet.Length);
                }
                else if (!remove) masterStream.Write(packet, 0, packet.Length);
                else  splitStream.Write(packet, 0, packet.Length);
                masterStream.Flush();
                splitStream.Flush();
            }
            
            Console.Out.WriteLine("Datagram count " + numberofDatagrams);
        }

        /// <summary>
        /// Appends master_split or removed_split and .kmall to the bare file name, joined to its
        /// directory with //. For example, dir\a.kmall with split true gives
        /// dir//aremoved_split.kmall.
        /// </summary>
        private string getFileName(string fileName, bool split)
        {
            String dir = Path.GetDirectoryName(fileName);
            if (!split)
                return dir + "//" + Path.GetFileNameWithoutExtension(fileName)+ "master_split.kmall";
            else return dir + "//" + Path.GetFileNameWithoutExtension(fileName) + "removed_split.kmall";
        }

        /// <summary>
        /// Walks datagrams from startPosition; each is led by an int32 size that includes itself.
        /// It keeps those that match dgmType and headerTime and whose partition info shows more
        /// than one part and not part 1. Part n's body lands in slot n-2, so part 2 fills slot 0.
        /// The method returns as soon as numberOfChildren parts are found. Otherwise it logs the
        /// shortfall and returns the array with null slots.
        /// </summary>
        private IEnumerable<byte[]> GetChildPartitions(byte[] kmalldata, int startPosition, uint headerTime, string dgmType, int numberOfChildren)
        {
            int childCount = 0;
            byte[][] data = new byte[numberOfChildren][];
            int position = startPosition;
            while (position < kmalldata.Length)
            {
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
            log.Error("Missed packages  only found " + childCount + " out of " + numberOfChildren);
            Console.Error.WriteLine("Missed packages  only found " + childCount + " out of " + numberOfChildren);
            return data;
        }
    }
}
