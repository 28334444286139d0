/*
 * Maps raw bytes onto marshalable structs. ParseFromSource copies a slice that starts at a cursor
 * into a fresh array and advances the cursor. ParseObject then pins that array and lets
 * Marshal.PtrToStructure build T from its bytes, so successive calls walk through a buffer one
 * struct at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace KMALLWCDSPLIT.Parser
{
    public class ParseHelper
    {
        /// <summary>
        /// Takes a byte array and maps it to a object of type T
        /// </summary>
        /// <typeparam name="T">The object structure to map the data to</typeparam>
        /// <param name="inputBuffer">The byte data to map to T</param>
        /// <returns> An object mapping the T structure to the data</returns>
        public static T ParseObject<T>(byte[] inputBuffer)
        {
            // Pinning keeps the garbage collector from moving the array while its address is in
            // use; Free releases the pin right after the copy into T.
            GCHandle gcHandle = GCHandle.Alloc(inputBuffer, GCHandleType.Pinned);
            // T must be a type PtrToStructure can build, such as a sequential struct; it reads
            // Marshal.SizeOf(T) bytes from the start of the buffer.
            T streamData = (T)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(T));
            gcHandle.Free();
            return streamData;
        }
        /// <summary>
        /// Takes an array of bytes, and returns a mapped object of type T, For n bytes in inputdata. Handles only one mapping. so if there are more than one datagram
        /// of same type, set start position after calling to skip all datagrams of the particular type, to avoid reading only first datagram type when one type mapping is called.
        /// </summary>
        /// <typeparam name="T">The type to create and map with the data</typeparam>
        /// <param name="inputData">An array of bytes to mapp the object to</param>
        /// <param name="startPosition"> Int and referenced to at what position to start mapping. Will be increased with the size of the object when returned.</param>
        /// <returns>Returns an object of type T, mapped with data from inputdata array with an offset of startposition</returns>
        public static T ParseFromSource<T>(byte[] inputData, ref int startPosition)
        {
            // Example: for the 12-byte EMdgmMbody_def with startPosition 20, bytes 20 through 31
            // are mapped and startPosition becomes 32.
            int structSize = Marshal.SizeOf(typeof(T));
            byte[] structByteData = new byte[structSize];
            // Array.Copy throws ArgumentException when fewer than structSize bytes remain after
            // startPosition, and the cursor then stays unchanged.
            Array.Copy(inputData, startPosition, structByteData, 0, structSize);
            T temp = ParseObject<T>(structByteData);
            startPosition += structSize;
            return temp;
        }
        /// <summary>
        /// Takes an array of bytes, and returns a mapped object of type T, For n bytes in inputdata. Handles only one mapping. so if there are more than one datagram
        /// of same type, set start position after calling to skip all datagrams of the particular type, to avoid reading only first datagram type when one type mapping is called.
        /// </summary>
        /// <typeparam name="T">The type to create and map with the data</typeparam>
        /// <param name="inputData">An array of bytes to mapp the object to</param>
        /// <param name="startPosition"> Int and referenced to at what position to start mapping. Will be increased with the size of the object when returned.</param>
        /// <param name="bufferSize">Specifies the amount of bytes to parse from the input buffer.</param>
        /// <returns>Returns an object of type T, mapped with data from inputdata array with an offset of startposition</returns>
        public static T ParseFromSource<T>(byte[] inputData, ref int startPosition, int bufferSize)
        {
            // The cursor moves by bufferSize, not by the struct size, so a larger value skips
            // trailing bytes. PtrToStructure still reads Marshal.SizeOf(T) bytes from the copy, so
            // bufferSize must be at least that large.
            byte[] structByteData = new byte[bufferSize];
            Array.Copy(inputData, startPosition, structByteData, 0, bufferSize);
            T temp = ParseObject<T>(structByteData);
            startPosition += bufferSize;
            return temp;
        }
        /// <summary>
        /// Reads until count bytes stand in buffer from offset or the input ends, as one Read may
        /// hand out fewer bytes than asked for.
        /// </summary>
        /// <returns>The number of bytes read, less than count only at the end of the input</returns>
        public static int ReadFully(Stream input, byte[] buffer, int offset, int count)
        {
            int total = 0;
            int read;
            while (total < count && (read = input.Read(buffer, offset + total, count - total)) > 0)
                total += read;
            return total;
        }
        /// <summary>
        /// ReadFully for the rest of a datagram, whose length sized buffer: input that ends first
        /// throws InvalidDataException, as the length names more bytes than stand in the input.
        /// </summary>
        /// <returns>count</returns>
        public static int ReadExactly(Stream input, byte[] buffer, int offset, int count)
        {
            if (ReadFully(input, buffer, offset, count) < count)
            {
                throw new InvalidDataException("Invalid datagram length " + buffer.Length);
            }
            return count;
        }
    }
}
