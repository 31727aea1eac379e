// Stand-in for the DoseRae2 device, not the device itself: it answers, on a serial port, the
// frames that rae2_reader's DoseRae2Communicator sends (connect, log size, log blocks, clear log,
// clear accumulated dose), and serves a log encoded from the readings it is given.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace DoseRae2Device {
    public class DoseRae2Device {
        // Log bytes sent in one reply; with the 4 header bytes the frame's length byte stays under 255.
        const int BlockSize = 240;

        private SerialPort port;
        private List<byte> received = new List<byte>();
        private List<byte> log = new List<byte>();
        private byte[] settings = new byte[228];

        public long AccumulatedDose { get; private set; }

        public DoseRae2Device(string portName) {
            port = new SerialPort(portName, 38400);
            port.DataReceived += DataReceived;
        }

        public static void Main(string[] args) {
            if (args.Length == 0) {
                Console.WriteLine("usage: DoseRae2Device PORT [READING ...]");
                return;
            }
            DoseRae2Device device = new DoseRae2Device(args[0]);
            uint[] readings = args.Skip(1).Select(uint.Parse).ToArray();
            device.AddRecord(DateTime.Now.AddMinutes(-readings.Length), 60, readings);
            device.Open();
            Console.WriteLine("DoseRae2 stand-in on {0}, {1} readings; Enter ends it.", args[0], readings.Length);
            Console.ReadLine();
            device.Close();
        }

        public void Open() {
            port.Open();
        }

        public void Close() {
            lock (received) {
                port.Close();
            }
        }

        /// <summary>
        /// Appends one record: its header, then each reading in 4 big-endian bytes.
        /// </summary>
        public void AddRecord(DateTime time, int interval, params uint[] readings) {
            lock (received) {
                byte[] date = { (byte)(time.Year - 2000), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second };
                log.AddRange(new byte[] { 0xfd, 0xfd });
                log.AddRange(new byte[1 + 5 + 16]);
                log.AddRange(date);
                log.AddRange(date);
                log.AddRange(BigEndian(interval, 2));
                log.AddRange(new byte[21]);
                log.AddRange(BigEndian(readings.Length, 4));
                log.AddRange(new byte[41]);
                foreach (uint reading in readings) {
                    log.AddRange(BigEndian(reading, 4));
                    AccumulatedDose += reading;
                }
            }
        }

        private static byte[] BigEndian(long value, int size) {
            byte[] bytes = new byte[size];
            for (int i = size - 1; i >= 0; i--) {
                bytes[i] = (byte)value;
                value >>= 8;
            }
            return bytes;
        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e) {
            lock (received) {
                if (!port.IsOpen) {
                    return;
                }
                byte[] buffer = new byte[port.BytesToRead];
                port.Read(buffer, 0, buffer.Length);
                received.AddRange(buffer);
                while (received.Count > 0) {
                    if (received[0] != 0x7b) {
                        received.RemoveAt(0);
                        continue;
                    }
                    if (received.Count < 3 || received.Count < received[2] + 3) {
                        return;
                    }
                    byte[] frame = received.Take(received[2] + 3).ToArray();
                    received.RemoveRange(0, frame.Length);
                    int sum = frame.Take(frame.Length - 1).Sum(b => b);
                    if (frame.Length >= 10 && sum % 0x100 == 0 && frame[frame.Length - 1] == 0x7d) {
                        Answer(frame, frame.Skip(8).Take(frame.Length - 10).ToArray());
                    }
                }
            }
        }

        private void Answer(byte[] frame, byte[] payload) {
            byte target = frame[1];
            byte command = frame[7];
            byte first = payload.Length > 0 ? payload[0] : (byte)0;
            if (target == 0x38 && command == 0x3a) {
                Reply(frame, command, settings);
            } else if (target == 0x38 && command == 0x3b && payload.Length == settings.Length) {
                settings = payload;
                Reply(frame, command, new byte[0]);
            } else if (target == 0x3c && command == 0x20 && first == 0x83) {
                Reply(frame, 0x21, new byte[] { 0x83 }.Concat(BigEndian(log.Count, 4)).ToArray());
            } else if (target == 0x3c && command == 0x20 && first == 0x84 && payload.Length == 3) {
                int start = (payload[1] * 0x100 + payload[2]) * BlockSize;
                byte last = (byte)(start + BlockSize >= log.Count ? 0x01 : 0x00);
                byte[] part = log.Skip(start).Take(BlockSize).ToArray();
                Reply(frame, 0x21, new byte[] { 0x84, last, 0x00, 0x00 }.Concat(part).ToArray());
            } else if (target == 0x3c && command == 0x22 && first == 0x88) {
                log.Clear();
                Reply(frame, 0x23, new byte[0]);
            } else if (target == 0x3c && command == 0x60 && first == 0x5f) {
                AccumulatedDose = 0;
                Reply(frame, 0x61, new byte[0]);
            }
        }

        /// <summary>
        /// Sends a frame to the same target with the request's two values, the given command and
        /// payload, and the checksum that brings the sum from 0x7b through it to 0 modulo 256.
        /// </summary>
        private void Reply(byte[] request, byte command, byte[] payload) {
            List<byte> frame = new List<byte> { 0x7b, request[1], (byte)(7 + payload.Length) };
            frame.AddRange(request.Skip(3).Take(4));
            frame.Add(command);
            frame.AddRange(payload);
            frame.Add((byte)(0x100 - frame.Sum(b => b) % 0x100));
            frame.Add(0x7d);
            port.Write(frame.ToArray(), 0, frame.Count);
        }
    }
}
