/*
 * Feeds ESP3 frames one byte at a time into the EnOcean receive decoder and checks what it hands
 * back. The first test sends a command through EnOcean_rpc over a Wire pty pair, reads the frame
 * off the dongle end and feeds it back into the decoder. The second test builds frames with
 * Wire.Frame and Wire.Answer, corrupts them, and checks that each is refused. The decoder is
 * called statically and keeps its place between calls, so one Feed can finish a frame that an
 * earlier Feed began.
 */
using System.Linq;
using Xunit;

namespace IxneTo.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// Only the last byte's result is returned, so true means the array's final byte completed
        /// a packet.
        /// </summary>
        static bool Feed(byte[] frame)
        {
            bool complete = false;
            foreach (byte b in frame)
                complete = EnOcean_driver.enoceanCommandRcv(b);
            return complete;
        }

        [Fact]
        public void CommandSentOnThePortDecodesBack()
        {
            using (Wire wire = new Wire())
            {
                EnOcean_rpc.sendRPCCommand(0x01A2B3C4, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_DELAY, new byte[] { 0x00, 0x3C }, false);
                byte[] frame = wire.ReadFrame();

                // Header: sync 0x55, data length 0x0006 (two function bytes, 07 FF and the two
                // payload bytes), optional length 0x0A, then the packet type.
                Assert.Equal(new byte[] { 0x55, 0x00, 0x06, 0x0A, 0x07 }, frame.Take(5));
                Assert.True(Feed(frame));
                Assert.Equal(EnOceanPacketType.ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND, EnOcean_driver.getPacketType());
                Assert.Equal(new byte[] { 0x08, 0x0A, 0x07, 0xFF, 0x00, 0x3C }, EnOcean_driver.getRawData().Take(6));
                // The optional data of a sent command starts with the destination ID, while
                // Wire.Answer puts the source ID in optional bytes 4 to 7.
                Assert.Equal(new byte[] { 0x01, 0xA2, 0xB3, 0xC4, 0, 0, 0, 0, 0xFF, 0 }, EnOcean_driver.getRawOptionalData());

                // A command sent while an answer is half received leaves that answer's check alone.
                byte[] answer = Wire.Answer(0x01A2B3C4, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST, new byte[] { 1, 2, 3 });
                // Eight bytes are the six header bytes plus the two function bytes, so the decoder
                // stops inside the data part.
                Feed(answer.Take(8).ToArray());
                EnOcean_rpc.sendRPCCommand(0x01A2B3C4, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST, new byte[0], false);
                Assert.True(Feed(answer.Skip(8).ToArray()));
            }
        }

        [Fact]
        public void FramesWithBadChecksumOrLengthAreRefused()
        {
            byte[] good = Wire.Answer(0x01A2B3C4, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_ST, new byte[] { 1, 2, 3 });
            byte[] badData = (byte[])good.Clone();
            // Flipping the last byte breaks the data checksum only. The header and its checksum
            // stay valid.
            badData[badData.Length - 1] ^= 0xFF;
            byte[] badHeader = (byte[])good.Clone();
            // Byte 5 is the header checksum, which Wire.Frame computes over bytes 1 to 4.
            badHeader[5] ^= 0xFF;
            // Both checksums are right here, so only the 46-byte data length can cause the
            // refusal.
            byte[] tooLong = Wire.Frame(EnOceanPacketType.ENOCEAN_PACKET_TYPE_REMOTE_MAN_COMMAND, new byte[46], new byte[10]);

            Assert.False(Feed(badData));
            Assert.False(Feed(badHeader));
            Assert.False(Feed(tooLong));
            // After each refusal the decoder waits for the next sync byte and takes a good frame.
            Assert.True(Feed(good));
        }
    }
}
