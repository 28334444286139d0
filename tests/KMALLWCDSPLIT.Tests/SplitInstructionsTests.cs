/*
 * Pins down the decisions SplitInstructions makes and the length checks in the readers. Split is
 * true only for a known type whose box is unticked. Ping bounds are inclusive, and zero means no
 * bound. Frequency and depth mode must match exactly. A datagram whose length field is too small,
 * or whose bytes end early, raises InvalidDataException, on seekable and non-seekable input alike.
 */
using System.IO;
using KMALLWCDSPLITGUI;
using Xunit;

namespace KMALLWCDSPLIT.Tests
{
    public class SplitInstructionsTests
    {
        [Fact]
        public void SplitClaimsUntickedKnownTypesOnly()
        {
            var instructions = new SplitInstructions { MWC = true };

            Assert.False(instructions.Split("#MWC"));
            Assert.True(instructions.Split("#MRZ"));
            // #XYZ is not a known type, so it is not claimed even though it is unticked.
            Assert.False(instructions.Split("#XYZ"));
        }

        [Fact]
        public void PingCountBoundsAreInclusiveAndZeroIsNoLimit()
        {
            var instructions = new SplitInstructions { PingCountFrom = 100, PingCountTo = 200 };

            Assert.True(instructions.SplitOnPingCount(99));
            Assert.True(instructions.SplitOnPingCount(201));
            Assert.False(instructions.SplitOnPingCount(100));
            Assert.False(instructions.SplitOnPingCount(200));
            Assert.False(instructions.SplitOnPingCount(null));
            // Both bounds default to zero, so even 65535, the largest ushort count, is kept.
            Assert.False(new SplitInstructions().SplitOnPingCount(65535));
        }

        [Fact]
        public void FrequencyAndDepthModeMatchExactlyAndFrequencyNeedsAnActiveMode()
        {
            var instructions = new SplitInstructions();

            Assert.True(instructions.SplitOnMultiFrequency(250, 250, true));
            Assert.False(instructions.SplitOnMultiFrequency(250, 250, false));
            Assert.False(instructions.SplitOnMultiFrequency(250, 260, true));
            Assert.True(instructions.SplitOnDepthmode(101, 101));
            Assert.False(instructions.SplitOnDepthmode(101, 102));
        }

        [Fact]
        public void InvalidDatagramLengthIsRejected()
        {
            byte[] shortDatagram = Datagrams.Kmall("#SPO", 1, 0);
            // A length field of 10 is smaller than the 20-byte header it has to cover.
            System.BitConverter.GetBytes(10).CopyTo(shortDatagram, 0);
            byte[] truncated = Datagrams.Kmall("#SPO", 1, 0);
            // Cutting the 24-byte datagram to 22 bytes leaves its length field promising two bytes
            // that the stream does not hold.
            System.Array.Resize(ref truncated, 22);
            byte[] truncatedAll = Datagrams.All('P');
            // The .all length prefix announces 16 bytes after it, but only 8 remain.
            System.Array.Resize(ref truncatedAll, 12);

            Assert.Throws<InvalidDataException>(() => new KMALLSplitter().SplitStream(new MemoryStream(shortDatagram), new MemoryStream(), new MemoryStream(), new SplitInstructions()));
            Assert.Throws<InvalidDataException>(() => new KMALLModifier().ModifyTime(new MemoryStream(truncated), new MemoryStream(), new SplitInstructions()));
            Assert.Throws<InvalidDataException>(() => new ALLSplitter().SplitStream(new MemoryStream(truncatedAll), new MemoryStream(), new MemoryStream()));
            // A stream that can't tell its length is found short only while reading.
            Assert.Throws<InvalidDataException>(() => new KMALLSplitter().SplitStream(new Trickle(truncated) { Seekable = false }, new MemoryStream(), new MemoryStream(), new SplitInstructions()));
            Assert.Throws<InvalidDataException>(() => new ALLSplitter().SplitStream(new Trickle(truncatedAll) { Seekable = false }, new MemoryStream(), new MemoryStream()));
        }
    }
}
