/*
 * Checks that EMdgmMRZ_pingInfo_def marshals to exactly 152 bytes, and that
 * ParseHelper.ParseObject reads latitude, longitude, ellipsoid height and active modes from the
 * fixed offsets where the test writes them into a zeroed block.
 */
using System;
using System.Runtime.InteropServices;
using KMALLWCDSPLIT.DatagramFormat;
using KMALLWCDSPLIT.Parser;
using Xunit;

namespace KMALLWCDSPLIT.Tests
{
    public class DatagramFormatTests
    {
        [Fact]
        public void PingInfoReadsThePositionAtItsStoredOffsets()
        {
            byte[] data = new byte[152];
            BitConverter.GetBytes(59.5).CopyTo(data, 124);
            BitConverter.GetBytes(10.25).CopyTo(data, 132);
            BitConverter.GetBytes(42.5f).CopyTo(data, 140);
            // activeModes fills the last two bytes, 150 and 151, so the block must be exactly 152
            // bytes long for it to fit.
            BitConverter.GetBytes((ushort)1).CopyTo(data, 150);

            EMdgmMRZ_pingInfo_def ping = ParseHelper.ParseObject<EMdgmMRZ_pingInfo_def>(data);

            Assert.Equal(152, Marshal.SizeOf(typeof(EMdgmMRZ_pingInfo_def)));
            Assert.Equal(59.5, ping.latitude_deg);
            Assert.Equal(10.25, ping.longitude_deg);
            Assert.Equal(42.5f, ping.ellipsoidHeightReRefPoint_m);
            Assert.Equal(1, ping.activeModes);
        }
    }
}
