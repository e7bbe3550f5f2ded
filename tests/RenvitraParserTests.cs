/*
 * These tests drive the parser with whole frames that the Frame helper builds, and they use two
 * buffers that take turns. The parser and buffers are fields, so parser state and the current
 * buffer index carry over between Feed calls within one test. Each test checks what comes back:
 * how many frames, which bytes and at which index.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Fendefen
{
    public class RenvitraParserTests
    {
        private readonly RenvitraParser parser = new RenvitraParser();
        /// <summary>
        /// Each buffer holds 20000 bytes, which is room for the 14407-byte 3D frame below.
        /// </summary>
        private readonly byte[][] buffers = { new byte[20000], new byte[20000] };
        /// <summary>
        /// This is the index of the buffer the parser is writing into now.
        /// </summary>
        private int editable = 0;

        // A frame as the device sends it: start, device, ID, length LSB and MSB, payload, XOR checksum.
        private static byte[] Frame(params byte[] payload)
        {
            // The checksum starts as the XOR of both length bytes, for example 7 for a seven-byte
            // payload.
            byte checksum = (byte)(payload.Length & 0xFF);
            checksum ^= (byte)(payload.Length >> 8);
            foreach (byte b in payload)
            {
                checksum ^= b;
            }
            return new byte[] { 0x5A, 0x77, 0xFF, (byte)(payload.Length & 0xFF), (byte)(payload.Length >> 8) }
                .Concat(payload).Append(checksum).ToArray();
        }

        // Feeds the bytes as MainWindow.Trigger does, the two buffers taking turns after each frame.
        private List<byte[]> Feed(IEnumerable<byte> bytes)
        {
            var found = new List<byte[]>();
            foreach (byte b in bytes)
            {
                if (parser.Parser(b, ref buffers[editable]) == 1)
                {
                    // The buffer itself is stored, not a copy. A third frame would write into the
                    // buffer of the first one.
                    found.Add(buffers[editable]);
                    editable = 1 - editable;
                }
            }
            return found;
        }

        [Fact]
        public void VersionThen2DFrameAreFoundInTurnWithTypeLengthAndData()
        {
            byte[] version = Frame(0x10, 1, 2, 3, 4, 5, 6);
            byte[] scan = Frame(0x01, 0x0B, 0xB8, 0x3E, 0x80);

            var found = Feed(version.Concat(scan));

            Assert.Equal(2, found.Count);
            Assert.NotSame(found[0], found[1]);
            // The buffers are larger than the frames, so only the frame's length is compared.
            // Index 5 is the first payload byte.
            Assert.Equal(version, found[0].Take(version.Length));
            Assert.Equal(0x10, found[0][5]);
            Assert.Equal(scan, found[1].Take(scan.Length));
            Assert.Equal(0x01, found[1][5]);
        }

        [Fact]
        public void A3DFrameTakesBothLengthBytes()
        {
            byte[] payload = new byte[14401];
            payload[0] = 0x08;
            for (int i = 1; i < payload.Length; i++)
            {
                // Each payload byte is set to a different value, so the checksum depends on the
                // whole payload.
                payload[i] = (byte)i;
            }
            byte[] depth = Frame(payload);

            var found = Feed(depth);

            Assert.Single(found);
            // 14401 is 0x3841, so the low length byte is 0x41 and the high one is 0x38.
            Assert.Equal(0x41, found[0][3]);
            Assert.Equal(0x38, found[0][4]);
            Assert.Equal(depth, found[0].Take(depth.Length));
        }

        [Fact]
        public void FramesAfterStrayBytesOrABrokenFrameAreStoredFromIndexZero()
        {
            byte[] version = Frame(0x10, 1, 2, 3, 4, 5, 6);
            byte[] broken = Frame(0x10, 9, 9, 9, 9, 9, 9);
            // The real checksum would be 0x17, because the six nines cancel. Putting 0x5A there
            // makes the failed byte also the start of the next frame, so Skip(1) leaves it out.
            broken[broken.Length - 1] = 0x5A;

            var afterStray = Feed(new byte[] { 0x33, 0x44 }.Concat(version));
            var afterBroken = Feed(broken.Concat(version.Skip(1)));

            Assert.Equal(version, afterStray.Single().Take(version.Length));
            Assert.Equal(version, afterBroken.Single().Take(version.Length));
        }

        [Fact]
        public void WrongChecksumReturnsZero()
        {
            byte[] version = Frame(0x10, 1, 2, 3, 4, 5, 6);
            // Flipping every bit turns 0x10 into 0xEF.
            version[version.Length - 1] ^= 0xFF;

            Assert.Empty(Feed(version));
        }
    }
}
