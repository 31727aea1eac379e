/*
 * Holds one device reading: its timestamp and unsigned value.
 */
using System;

namespace rae2_reader {
    public class LogData {
        public DateTime time { get; set; }
        public UInt32 value { get; set; }
    }
}
