/*
 * Checks Global's byte helpers: 0x012345 is written big-endian from POSITION_LENGTH, two bytes
 * read from offset 3 give 0x2345, and Grüß gets a length of 6 because ü and ß take two UTF-8 bytes
 * each.
 */
using System.Linq;
using PPTRemote;
using Xunit;

namespace Tests
{
    public class GlobalTests
    {
        [Fact]
        public void LengthsAreBigEndianAndTextsAreCountedInUtf8Bytes()
        {
            byte[] packet = new byte[13];
            Global.setLengthAtPosLong(packet, Global.POSITION_LENGTH, 0x012345);
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45 }, packet.Skip(2).Take(3));
            Assert.Equal(0x2345, Global.getLengthAtPos(packet, 3));

            Assert.Equal(6, Global.copyDataAndLenToPos(packet, Global.POSITION_DATA, "Grüß"));
            Assert.Equal(new byte[] { 0, 6, (byte)'G', (byte)'r', 0xC3, 0xBC, 0xC3, 0x9F }, packet.Skip(5));
        }
    }
}
