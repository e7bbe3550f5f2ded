/*
 * These tests check the device's command and reply frames, the byte-by-byte packet parser and the
 * lens model. The frame tests rely on a layout of start 0x5A, 0x77, 0xFF, two length bytes,
 * payload and an XOR checksum. The parser is fed one byte at a time into a caller's buffer and is
 * expected to report a complete, checked frame only on its last byte. The lens test checks where
 * each pixel of a 160 by 60 grid lands in space.
 */
using Xunit;

namespace _2006_ToFLiDAR
{
    public class FrameTests
    {
        [Fact]
        public void CommandFramesEndInTheXorOfLengthAndPayload()
        {
            foreach (byte[] frame in new[] { RenvitraCommand.DeviceInfo, RenvitraCommand.SendData2D, RenvitraCommand.SendData3D, RenvitraCommand.DualMode, RenvitraCommand.StopData, RenvitraCommand.Debug })
            {
                byte checksum = 0;
                // The XOR starts at index 3, so the three header bytes are left out and the two
                // length bytes are included.
                for (int i = 3; i < frame.Length - 1; i++)
                {
                    checksum ^= frame[i];
                }
                Assert.Equal(checksum, frame[frame.Length - 1]);
            }
        }

        [Fact]
        public void PacketParserReadsAVersionFrameAndRejectsAWrongChecksum()
        {
            // The checksum is 7 ^ 0 ^ 0x10 ^ 1 ^ 2 ^ 3 ^ 4 ^ 5 ^ 6: the payload bytes 1 to 6
            // cancel to 7, which cancels the length, leaving 0x10.
            byte[] frame = { 0x5A, 0x77, 0xFF, 7, 0, 0x10, 1, 2, 3, 4, 5, 6, 0x10 };
            byte[] buffer = new byte[frame.Length];

            for (int i = 0; i < frame.Length - 1; i++)
            {
                Assert.Equal(0, RenvitraPacket.Parser(buffer, frame[i]));
            }
            Assert.Equal(1, RenvitraPacket.Parser(buffer, frame[frame.Length - 1]));
            Assert.Equal(frame, buffer);

            for (int i = 0; i < frame.Length - 1; i++)
            {
                RenvitraPacket.Parser(buffer, frame[i]);
            }
            // 0x11 differs from the expected 0x10, so the same frame is rejected.
            Assert.Equal(0, RenvitraPacket.Parser(buffer, 0x11));

            // A length-0 frame is accepted while the DATA_INFO sizes are 0, then abandoned; the
            // version frame right after it is still read whole.
            foreach (byte b in new byte[] { 0x5A, 0x77, 0xFF, 0, 0, 0 })
            {
                RenvitraPacket.Parser(buffer, b);
            }
            for (int i = 0; i < frame.Length - 1; i++)
            {
                Assert.Equal(0, RenvitraPacket.Parser(buffer, frame[i]));
            }
            Assert.Equal(1, RenvitraPacket.Parser(buffer, frame[frame.Length - 1]));
        }

        [Fact]
        public void LensModelPutsEveryPixelOnItsRayAtTheGivenDistance()
        {
            var distortion = new Distortion();
            distortion.initLensDistortionTable();
            distortion.initLensTransform(0.02, 160, 60, 0, 0, 0);
            double x = 0, y = 0, z = 0;

            // The middle pixel should look almost straight ahead along z, with x and y near zero.
            distortion.transformPixel(80, 30, 1000, ref x, ref y, ref z);
            Assert.True(z > 999 && System.Math.Abs(x) < 20 && System.Math.Abs(y) < 20);

            distortion.transformPixel(0, 0, 1000, ref x, ref y, ref z);
            // A corner pixel ends up far to the side and well off the z axis, so the view is wide.
            Assert.True(x < -500 && y < 0 && z < 500);

            for (uint px = 0; px < 160; px++)
            {
                for (uint py = 0; py < 60; py++)
                {
                    distortion.transformPixel(px, py, 1000, ref x, ref y, ref z);
                    // Whatever the ray's direction, the point must lie 1000 from the origin,
                    // checked to six decimal places.
                    Assert.Equal(1000, System.Math.Sqrt(x * x + y * y + z * z), 6);
                }
            }
        }
    }
}
