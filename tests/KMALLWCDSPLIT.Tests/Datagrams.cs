/*
 * Builds small datagrams for the tests: .kmall datagrams with a 20-byte header and, for #M types,
 * partition, body and ping info blocks; .all datagrams with a length prefix and a 16-byte header.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace KMALLWCDSPLIT.Tests
{
    internal static class Datagrams
    {
        public static byte[] Kmall(string type, uint sec, uint nanosec, ushort ping = 0, byte depthMode = 0, float frequencyHz = 0, ushort activeModes = 0)
        {
            byte[] data = new byte[type.StartsWith("#M") ? 20 + 4 + 12 + 152 : 24];
            BitConverter.GetBytes(data.Length).CopyTo(data, 0);
            Encoding.ASCII.GetBytes(type).CopyTo(data, 4);
            BitConverter.GetBytes(sec).CopyTo(data, 12);
            BitConverter.GetBytes(nanosec).CopyTo(data, 16);
            if (type.StartsWith("#M"))
            {
                data[20] = 1;
                data[21] = 1;
                BitConverter.GetBytes(ping).CopyTo(data, 24 + 2);
                int info = 20 + 4 + 12;
                data[info + 9] = depthMode;
                BitConverter.GetBytes(frequencyHz).CopyTo(data, info + 16);
                BitConverter.GetBytes(activeModes).CopyTo(data, info + 150);
            }
            return data;
        }

        public static byte[] All(char type)
        {
            byte[] data = new byte[4 + 16];
            BitConverter.GetBytes(16).CopyTo(data, 0);
            data[4] = 2;
            data[5] = (byte)type;
            return data;
        }

        public static Trickle Stream(params byte[][] datagrams)
        {
            return new Trickle(Join(datagrams));
        }

        public static byte[] Join(params byte[][] datagrams)
        {
            return datagrams.SelectMany(d => d).ToArray();
        }
    }

    /// <summary>
    /// Hands out at most 3 bytes a read, as a pipe may, so a reader must read on until it has a
    /// whole datagram. Seekable unless told otherwise.
    /// </summary>
    internal class Trickle : MemoryStream
    {
        public bool Seekable = true;

        public Trickle(byte[] data) : base(data) { }

        public override bool CanSeek => Seekable;

        public override int Read(byte[] buffer, int offset, int count)
        {
            return base.Read(buffer, offset, Math.Min(count, 3));
        }
    }
}
