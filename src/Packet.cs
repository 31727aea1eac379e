/*
 * Holds the fields of one device frame and parses received bytes into them. A frame is start byte
 * 0x7b, target, length, two big-endian 16-bit values, a command, an optional payload, a checksum
 * and end byte 0x7d. Analyze returns null and sets ErrorCode to a distinct negative value at the
 * first failed check, or 0 on success.
 */
using System;

namespace rae2_reader {
    class Packet {
        public byte Target { get; set; }
        public ushort Value1 { get; set; }
        public ushort Value2 { get; set; }
        public byte Command { get; set; }
        private byte[] contents;
        public byte[] Contents {
            get {
                return contents;
            }
            // Stores a copy of a non-null array, so later changes to the caller's array do not
            // alter the packet.
            set {
                if (value == null) {
                    contents = value;
                } else {
                    contents = (byte[])value.Clone();
                }
            }
        }

        public int ContentsLength() {
            if (contents == null) {
                return 0;
            }
            return contents.Length;
        }

        public Packet() {
            Target = 0x00;
            Value1 = 0x0001;
            Value2 = 0x0001;
            Command = 0x00;
            Contents = null;
        }

        public Packet(byte target, ushort value1, ushort value2, byte command, byte[] message) {
            Target = target;
            Value1 = value1;
            Value2 = value2;
            Command = command;
            Contents = message;
        }

        private static int errorCode;

        public static int ErrorCode {
            get {
                return errorCode;
            }
        }

        public static Packet Analyze(byte[] buffer) {
            // The error code is static, so it reflects only the most recent Analyze call.
            errorCode = 0;
            if (buffer.Length < 10) {
                errorCode = -1;
                return null;
            }
            // Adds every byte except the end byte, checksum included, and requires the low byte to
            // be 0. If the other bytes total 0x1F3, the checksum must be 0x0D.
            int checkSum = 0;
            for (int i = 0; i < buffer.Length - 1; i++) {
                checkSum += buffer[i];
                checkSum = checkSum % 0x100;
            }
            if (checkSum % 0x100 != 0) {
                errorCode = -2;
                return null;
            }
            Packet ret = new Packet();
            int ptr = 0;
            if (buffer[ptr++] != 0x7b) {
                errorCode = -3;
                return null;
            }
            ret.Target = buffer[ptr++];
            int length = buffer[ptr++];
            // The length byte counts every byte after itself through the end byte, so it must
            // equal total minus 3; a 10-byte frame carries length 7 and no payload.
            if (length + 3 != buffer.Length) {
                errorCode = -4;
                return null;
            }
            // High byte first: 0x01 followed by 0x02 gives 0x0102, which is 258.
            ret.Value1 = (ushort)(buffer[ptr] * 0x100 + buffer[ptr+1]);
            ptr += 2;
            ret.Value2 = (ushort)(buffer[ptr] * 0x100 + buffer[ptr+1]);
            ptr += 2;
            ret.Command = buffer[ptr++];
            // Length 7 leaves no payload, so Contents stays null. Length 9 gives a 2-byte payload.
            if (length - 7 == 0) {
                ret.Contents = null;
            } else {
                byte[] contents = new byte[length - 7];
                for (int i = 0; i < length - 7; i++) {
                    contents[i] = buffer[ptr++];
                }
                ret.Contents = contents;
            }
            byte recieveCheckSum = buffer[ptr++];
            // After the checksum is read, ptr points at the last byte, which must be the end
            // marker.
            if (buffer[ptr] != 0x7d) {
                errorCode = -5;
                return null;
            }
            return ret;
        }

    }
}
