using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using EventType = rae2_reader.DoseRae2Dispatcher.EventType;

// ToolLog's delegate, the current directory and Packet.ErrorCode are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rae2_reader.Tests {
    /// <summary>
    /// Each test joins a new DoseRae2Dispatcher as MainWindow does, on its own socat pty pair whose
    /// one end the device stand-in holds and the other the program.
    /// </summary>
    public class DeviceJobTests : IDisposable {
        /// <summary>
        /// A GUID in N form is 32 hex digits without dashes, so each test instance gets its own
        /// directory.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "rae2_" + Guid.NewGuid().ToString("N"));
        readonly string oldDirectory = Directory.GetCurrentDirectory();
        readonly Process socat;
        readonly string devicePort, programPort;
        readonly DoseRae2Device.DoseRae2Device device;
        readonly DoseRae2Dispatcher dispatcher;
        readonly Thread dispatcherThread;
        readonly BlockingCollection<(EventType type, object arg)> events = new BlockingCollection<(EventType, object)>();
        readonly ConcurrentQueue<string> logLines = new ConcurrentQueue<string>();

        public DeviceJobTests() {
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            devicePort = Path.Combine(dir, "device");
            programPort = Path.Combine(dir, "program");
            var start = new ProcessStartInfo("socat", $"-d -d pty,raw,echo=0,link={devicePort} pty,raw,echo=0,link={programPort}");
            start.RedirectStandardError = true;
            socat = Process.Start(start);
            string line;
            while ((line = socat.StandardError.ReadLine()) != null && !line.Contains("starting data transfer loop")) {
            }
            device = new DoseRae2Device.DoseRae2Device(devicePort);

            ToolLog.GetInstance().SetDelegate(message => logLines.Enqueue(message));
            dispatcher = new DoseRae2Dispatcher((type, arg) => events.Add((type, arg)));
            dispatcherThread = new Thread(dispatcher.dispatch);
            dispatcherThread.Start();
        }

        public void Dispose() {
            dispatcher.Stop();
            dispatcherThread.Join();
            device.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.SetCurrentDirectory(oldDirectory);
            Directory.Delete(dir, true);
        }

        /// <summary>Skips events up to the next one of this type and returns its argument.</summary>
        object Next(EventType type, int seconds = 30) {
            // Take throws OperationCanceledException once the time runs out, which fails the test;
            // events of other types are dropped for good, so a later Next cannot see them.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds))) {
                while (true) {
                    var e = events.Take(timeout.Token);
                    if (e.type == type) {
                        return e.arg;
                    }
                }
            }
        }

        void Connect() {
            device.Open();
            dispatcher.PortOpenASync(programPort);
            Assert.True((bool)Next(EventType.OPENPORT));
            Next(EventType.UNLOCKBUTTON);
        }

        string[] CsvFiles() {
            return Directory.GetFiles(dir, "*.csv");
        }

        /// <summary>
        /// Builds the expected CSV rows: the reading at index i is stamped interval*(i+1) seconds
        /// after the record time, so 05:06:07 with interval 30 and readings 11 and 12 gives
        /// 2026/03/04 05:06:37,11 and 2026/03/04 05:07:07,12.
        /// </summary>
        static string[] Lines(DateTime time, int interval, uint[] readings) {
            return readings.Select((value, i) => time.AddSeconds(interval * (i + 1)).ToString("yyyy/MM/dd HH:mm:ss") + "," + value).ToArray();
        }

        [Fact]
        public void ConnectAndDisconnect() {
            Connect();
            dispatcher.PortCloseASync();
            Assert.True((bool)Next(EventType.CLOSEPORT));

            dispatcher.PortOpenASync(null);
            Assert.False((bool)Next(EventType.OPENPORT));
            Assert.Contains("ポートが選択されていません", logLines);
            dispatcher.PortOpenASync(Path.Combine(dir, "none"));
            Assert.False((bool)Next(EventType.OPENPORT));
            Assert.Contains("シリアルポートのオープンに失敗しました", logLines);
        }

        [Fact]
        public void SaveLogWritesEveryReadingAsShiftJisCsv() {
            var first = new DateTime(2026, 1, 2, 3, 4, 5);
            var second = new DateTime(2026, 12, 31, 23, 59, 0);
            uint[] firstReadings = Enumerable.Range(1, 30).Select(i => (uint)i * 1000).ToArray();
            uint[] secondReadings = { 7, 0x01020304, 9 };
            device.AddRecord(first, 60, firstReadings);
            device.AddRecord(second, 10, secondReadings);
            Connect();

            dispatcher.AllLogSaveAsync();
            Next(EventType.UNLOCKBUTTON);

            string csv = Assert.Single(CsvFiles());
            Assert.Matches(@"logs\\rae2_\d{14}\.csv$", csv);
            Assert.Equal(Lines(first, 60, firstReadings).Concat(Lines(second, 10, secondReadings)),
                         File.ReadAllLines(csv, Encoding.GetEncoding("Shift_JIS")));
        }

        [Fact]
        public void ClearLogEmptiesTheDeviceLog() {
            var time = new DateTime(2026, 5, 6, 7, 8, 9);
            uint[] readings = Enumerable.Range(1, 300).Select(i => (uint)i).ToArray();
            device.AddRecord(time, 60, readings);
            Connect();

            // Clear Log right after Save Log waits until the save has written every reading.
            dispatcher.AllLogSaveAsync();
            dispatcher.CommandClearLogSync();

            Assert.Equal(Lines(time, 60, readings), File.ReadAllLines(Assert.Single(CsvFiles()), Encoding.GetEncoding("Shift_JIS")));
            Assert.Contains("デバイスのログをクリアしました", logLines);
            Assert.Empty(dispatcher.CommandGetAllDataSync());
        }

        [Fact]
        public void ClearDResetsTheAccumulatedDose() {
            device.AddRecord(new DateTime(2026, 5, 6, 7, 8, 9), 60, 5);
            Connect();

            dispatcher.CommandClearDSync();

            Assert.Contains("デバイスの累積値をクリアしました", logLines);
            Assert.Equal(0, device.AccumulatedDose);
        }

        [Fact]
        public void AutoSavesClearsRunsTheProgramAndRetriesAfterAFailure() {
            string script = Path.Combine(dir, "record.sh");
            string argFile = Path.Combine(dir, "arg.txt");
            File.WriteAllText(script, $"#!/bin/sh\nprintf '%s' \"$1\" > '{argFile}'\n");
            Process.Start("chmod", new[] { "+x", script }).WaitForExit();
            uint[] readings = { 11, 12 };
            var time = new DateTime(2026, 3, 4, 5, 6, 7);
            device.AddRecord(time, 30, readings);
            Connect();

            // An unclosed bracket is not a valid regular expression; the test expects 00:00 as the
            // next time in that case, then turns the mode off.
            dispatcher.SetAutoMode(true, "[", script);
            Assert.Equal("00:00", Next(EventType.CHANGENEXTTIME));
            dispatcher.SetAutoMode(false, "[", script);

            // Within the last five seconds of a minute, sleeps until one second into the next
            // minute, leaving at least 55 seconds before run's minute begins; at :57 this sleeps 4
            // seconds.
            if (DateTime.Now.Second >= 55) {
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            }
            DateTime run = DateTime.Now.AddMinutes(1);
            DateTime retry = run.AddMinutes(1);
            dispatcher.SetAutoMode(true, $"^({run:HH:mm}|{retry:HH:mm})$", script);
            Assert.Equal(run.ToString("HH:mm"), Next(EventType.CHANGENEXTTIME));

            // After the job at run's minute, the next time becomes retry; 80 seconds covers the
            // wait for that minute plus the job.
            Assert.Equal(retry.ToString("HH:mm"), Next(EventType.CHANGENEXTTIME, 80));
            string csv = Assert.Single(CsvFiles());
            Assert.Equal(Lines(time, 30, readings), File.ReadAllLines(csv, Encoding.GetEncoding("Shift_JIS")));
            Assert.Empty(dispatcher.CommandGetAllDataSync());
            SpinWait.SpinUntil(() => File.Exists(argFile), 10000);
            Assert.Equal(csv, File.ReadAllText(argFile));

            // At the second matching minute the device does not answer, so the run moves 30 minutes on.
            device.Close();
            // 90 seconds covers the wait for retry's minute and the unanswered request; the single
            // CSV shows nothing more was saved.
            Assert.Equal(retry.AddMinutes(30).ToString("HH:mm"), Next(EventType.CHANGENEXTTIME, 90));
            Assert.Single(CsvFiles());
        }

        [Fact]
        public void BadFrameReopensThePortAndSaveLogWorksAfter() {
            device.AddRecord(new DateTime(2026, 8, 9, 10, 11, 12), 60, 42);
            dispatcher.PortOpenASync(programPort);
            Assert.True((bool)Next(EventType.OPENPORT));
            var other = new SerialPort(devicePort, 38400);
            other.Open();
            other.Write(new byte[] { 0x7b, 0x3c, 0x07, 0x00, 0x01, 0x00, 0x01, 0x21, 0x00, 0x7d }, 0, 10);
            other.Close();

            Assert.True((bool)Next(EventType.OPENPORT));
            Assert.Contains("パケットの受け取りに失敗しました(-2)", logLines);

            device.Open();
            dispatcher.AllLogSaveAsync();
            Next(EventType.UNLOCKBUTTON);
            Assert.Equal(Lines(new DateTime(2026, 8, 9, 10, 11, 12), 60, new uint[] { 42 }),
                         File.ReadAllLines(Assert.Single(CsvFiles()), Encoding.GetEncoding("Shift_JIS")));
        }
    }
}
