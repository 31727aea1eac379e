/*
 * Builds frames with Frame and checks that Packet.Analyze reads a valid one field by field and
 * rejects five faulty ones, each with its own value in the static Packet.ErrorCode.
 */
using System.Linq;
using Xunit;

namespace rae2_reader.Tests {
    public class PacketTests {
        // 0x7b, target 0x3c, length, value1 0x0102, value2 0x0304, command 0x21, payload, checksum, 0x7d.
        static byte[] Frame(params byte[] payload) {
            byte[] frame = new byte[] { 0x7b, 0x3c, (byte)(7 + payload.Length), 0x01, 0x02, 0x03, 0x04, 0x21 }.Concat(payload).ToArray();
            return frame.Concat(new byte[] { (byte)(0x100 - frame.Sum(b => b) % 0x100), 0x7d }).ToArray();
        }

        [Fact]
        public void AnalyzeReadsGoodFramesAndNamesEachFault() {
            Packet p = Packet.Analyze(Frame(0x83, 0x00, 0x10));
            Assert.Equal(0, Packet.ErrorCode);
            Assert.Equal(0x3c, p.Target);
            Assert.Equal(0x0102, p.Value1);
            Assert.Equal(0x0304, p.Value2);
            Assert.Equal(0x21, p.Command);
            Assert.Equal(new byte[] { 0x83, 0x00, 0x10 }, p.Contents);

            byte[] checksum = Frame(0x83);
            checksum[8] ^= 0x01;
            byte[] start = Frame(0x83);
            start[0] = 0x7a;
            start[1] = 0x3d;
            byte[] length = Frame(0x83);
            length[2] = 9;
            length[3] = 0x00;
            byte[] end = Frame(0x83);
            end[end.Length - 1] = 0x7e;
            // Each faulty frame breaks one rule: 9 bytes of a 10-byte frame, a flipped payload
            // bit, or a changed start marker, length byte or end marker. For the start and length
            // cases, paired edits (0x7b-1 with 0x3c+1, 8+1 with 1-1) keep the byte sum intact.
            foreach (var (frame, code) in new[] { (Frame().Take(9).ToArray(), -1), (checksum, -2), (start, -3), (length, -4), (end, -5) }) {
                Assert.Null(Packet.Analyze(frame));
                Assert.Equal(code, Packet.ErrorCode);
            }
        }
    }
}
