/*
 * Runs one worker loop that carries out serial-device requests and reports back to the window
 * through a single event delegate. Window-thread methods add requests to a locked queue, which
 * locks the buttons at once; the loop takes one request at a time, runs it, and unlocks the
 * buttons only when the queue is idle and auto mode is off. In auto mode the loop checks the clock
 * once per minute against a next run time, which is found by testing each "HH:mm" of the coming
 * day against a user regex. A due run saves and clears the log, may start an external program with
 * the CSV path, and then picks the next time. A failed run moves the target 30 minutes later. The
 * Sync methods instead wait for the queue to drain and then talk to the device on the caller's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

using System.Text.RegularExpressions;


using System.Xml.Schema;
using System.Xml.Serialization;

namespace rae2_reader {
    /// <summary>
    /// Owns the device communicator and the command queue; dispatch must run on its own thread, and
    /// Stop ends it.
    /// </summary>
    public class DoseRae2Dispatcher {

        private DoseRae2Communicator doseRae2 = null;
        /// <summary>
        /// Written by Stop on the window thread and read on every pass of the dispatch loop, so it
        /// is volatile.
        /// </summary>
        private volatile bool doseRae2dispatchStop = false;
        private RecvDispatcherEventDelegate SendEvent = null;

        public enum EventType {
            LOCKBUTTON,
            UNLOCKBUTTON,
            OPENPORT,
            CLOSEPORT,
            CHANGENEXTTIME,
        }

        public DoseRae2Dispatcher(RecvDispatcherEventDelegate sendEventDelegate) {
            // Makes code pages such as Shift_JIS reachable through Encoding.GetEncoding, which the
            // CSV writer uses; on runtimes without built-in code pages that call would otherwise
            // throw.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            doseRae2 = new DoseRae2Communicator();
            // The queue gets the same delegate so Enqueue and SetAutoMode can send LOCKBUTTON and
            // UNLOCKBUTTON themselves.
            cq = new CommandQueue(sendEventDelegate);
            SendEvent = sendEventDelegate;
        }

        /// <summary>
        /// Only raises the flag, so dispatch ends after finishing its current pass, which may
        /// include a device exchange.
        /// </summary>
        public void Stop() {
            doseRae2dispatchStop = true;
            if (doseRae2 != null) {
                doseRae2.Stop();
            }
        }

        public void dispatch() {
            // Starts at tick 0, which reads as 00:00, so the first pass counts as a new minute
            // unless the clock is at 00:00.
            DateTime lastTime = new DateTime(0);
            while (!doseRae2dispatchStop) {
                QueueItem currentItem = cq.Dequeue();
                if (currentItem != null) {
                    switch (currentItem.Type) {
                        case QueueItem.RequestType.ALLLOGSAVE:
                            allLogSaveProcess(null);
                            break;
                        case QueueItem.RequestType.PORTOPEN:
                            PortOpen(currentItem.Argument);
                            break;
                        case QueueItem.RequestType.PORTCLOSE:
                            PortClose();
                            break;
                    }
                    // EndProcessing comes before the idle test below; otherwise the item just run
                    // would still count as in progress and the buttons would stay locked.
                    cq.EndProcessing();
                    if (cq.QueueIsEmptyAndNotAutoMode()) {
                        SendEvent(DoseRae2Dispatcher.EventType.UNLOCKBUTTON, null);
                    }
                }
                DateTime now = DateTime.Now;
                if (cq.AutoMode()) {
                    // The loop wakes about every millisecond, so acting only when hour or minute
                    // changes makes each target minute fire at most once.
                    if (now.Hour != lastTime.Hour || now.Minute != lastTime.Minute) {
                        if (now.Hour == autoModeNextHour && now.Minute == autoModeNextMin) {
                            bool changeNextTime = false;
                            // Passing true makes the save clear the device log once the file is
                            // written; a null result means the connect or the read failed.
                            String path = allLogSaveProcess(true);
                            if (path != null) {
                                if (autoModeProcessString != null && autoModeProcessString.Length > 0) { 
                                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                                    p.StartInfo.FileName = autoModeProcessString;
                                    //ファイル名の引数を渡します
                                    path = path.Replace("\"", "\\\"");
                                    p.StartInfo.Arguments = "\"" + path + "\"";
                                    try {
                                        p.Start();
                                    } catch (System.Exception) {
                                        ToolLog.GetInstance().Add("外部実行ファイルの実行に失敗しました");
                                    }
                                }
                                changeNextTime = true;
                            } else {
                                // On failure the target moves 30 minutes later with wrap-around:
                                // 23:45 gives 75 minutes, so 00:15 after the hour rolls from 24 to
                                // 0.
                                autoModeNextMin += 30;
                                if (autoModeNextMin >= 60) {
                                    autoModeNextMin -= 60;
                                    autoModeNextHour++;
                                    if (autoModeNextHour >= 24) {
                                        autoModeNextHour -= 24;
                                    }
                                }
                                SendEvent(EventType.CHANGENEXTTIME, String.Format("{0:d2}:{1:d2}", autoModeNextHour, autoModeNextMin));
                                changeNextTime = false;
                            }
                            if (changeNextTime) {
                                // After a success the next target comes from the regex again,
                                // searching from the minute after now.
                                CheckAutoModeNextTime();
                            }
                        }
                    }
                }
                lastTime = now;
                // The communicator raises this flag; the port is reopened, the result is sent as
                // OPENPORT, and the flag is cleared.
                if (doseRae2.DetectedError) {
                    PortReOpen();
                    doseRae2.DetectedError = false;
                }
                Thread.Sleep(1);
            }
        }

        //Call this function in DispatcherThread
        private String allLogSaveProcess(Object arg) {
            // Only a boxed true clears the log; the manual save passes null and keeps the device
            // log.
            bool clearLog = false;
            if (arg != null && arg is Boolean) {
                clearLog = (Boolean)arg;
            }

            // Each save connects to the device first; on failure the message goes to the tool log
            // and null is returned.
            if (!doseRae2.CommandConnectDevice()) {
                ToolLog.GetInstance().Add("デバイスとの接続に失敗しました");
                return null;
            }
            List<LogData> logData = doseRae2.CommandGetAllData();
            if (logData == null) {
                return null;
            }
            DateTime now = DateTime.Now;
            // Files go in a logs folder under the current directory and are named by the time down
            // to the second. Because the writer appends, two saves in the same second add to one
            // file.
            string fileName = String.Format("logs\\rae2_{0:d4}{1:d2}{2:d2}{3:d2}{4:d2}{5:d2}.csv", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            String path = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), fileName);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            StreamWriter sw = new StreamWriter(path, true, Encoding.GetEncoding("Shift_JIS"));
            foreach (LogData ld in logData) {
                // Each record becomes one line with a date and time as yyyy/MM/dd HH:mm:ss, then a
                // comma, then the value in decimal.
                String outStr = String.Format("{0:d4}/{1:d2}/{2:d2} {3:d2}:{4:d2}:{5:d2},{6:d}", ld.time.Year, ld.time.Month, ld.time.Day, ld.time.Hour, ld.time.Minute, ld.time.Second, ld.value);
                sw.WriteLine(outStr);
            }
            sw.Close();
            // Clearing happens only after the file has been written and closed.
            if (clearLog) {
                doseRae2.CommandClearLog();
            }
            return path;
        }

        private void PortOpen(object arg) {
            // A non-string argument becomes null here and is passed on as the port name.
            String comport = arg as string;
            bool serialCommunicationStatus = doseRae2.PortOpen(comport);
            SendEvent(DoseRae2Dispatcher.EventType.OPENPORT, serialCommunicationStatus);
        }

        private void PortClose() {
            bool serialCommunicationStatus = doseRae2.PortClose();
            SendEvent(DoseRae2Dispatcher.EventType.CLOSEPORT, serialCommunicationStatus);
        }

        private void PortReOpen() {
            bool status = doseRae2.PortReOpen();
            // Reuses OPENPORT, so the window updates its connect state just as after a user open.
            SendEvent(DoseRae2Dispatcher.EventType.OPENPORT, status);
        }

        //Call this function in GUIThread
        public void AllLogSaveAsync() {
            // Returns at once; the work runs later on the dispatch thread, in the order it was
            // queued.
            cq.Enqueue(new QueueItem(QueueItem.RequestType.ALLLOGSAVE, null));
        }

        //Call this function in GUIThread
        public void PortOpenASync(String comport) {
            cq.Enqueue(new QueueItem(QueueItem.RequestType.PORTOPEN, comport));
        }

        //Call this function in GUIThread
        public void PortCloseASync() {
            cq.Enqueue(new QueueItem(QueueItem.RequestType.PORTCLOSE, null));
        }

        //Call this function in GUIThread
        public List<LogData> CommandGetAllDataSync() {
            // Polls every millisecond until nothing is queued or running. The caller, the window
            // thread, is blocked for the wait and the whole device exchange.
            while (!cq.QueueIsEmpty()) {
                Thread.Sleep(1);
            }
            if (!doseRae2.CommandConnectDevice()) {
                ToolLog.GetInstance().Add("デバイスとの接続に失敗しました");
                return null;
            }
            return doseRae2.CommandGetAllData();
        }

        //Call this function in GUIThread
        public void CommandClearLogSync() {
            while (!cq.QueueIsEmpty()) {
                Thread.Sleep(1);
            }
            if (!doseRae2.CommandConnectDevice()) {
                ToolLog.GetInstance().Add("デバイスとの接続に失敗しました");
                return;
            }
            doseRae2.CommandClearLog();
        }

        //Call this function in GUIThread
        public void CommandClearDSync() {
            while (!cq.QueueIsEmpty()) {
                Thread.Sleep(1);
            }
            if (!doseRae2.CommandConnectDevice()) {
                ToolLog.GetInstance().Add("デバイスとの接続に失敗しました");
                return;
            }
            doseRae2.CommandClearD();
        }

        /// <summary>
        /// On enabling, the strings are stored and the next time is computed before the queue's
        /// auto flag is raised, so the loop starts comparing only after a target exists. Disabling
        /// keeps the strings and only clears the flag.
        /// </summary>
        public void SetAutoMode(bool mode, String autoModeTimeString, String autoModeProcessString) {
            if (mode) {
                this.autoModeTimeString = autoModeTimeString;
                this.autoModeProcessString = autoModeProcessString;
                SendEvent(EventType.LOCKBUTTON, null);
                CheckAutoModeNextTime();
                cq.SetAutoMode(true);
            } else {
                cq.SetAutoMode(false);
            }
        }

        /// <summary>
        /// Called from the window thread through SetAutoMode and from the dispatch thread after a
        /// run, so the lock keeps the two searches from interleaving. An invalid pattern gives
        /// 00:00.
        /// </summary>
        private void CheckAutoModeNextTime() {
            lock (CheckAutoModeNextTimeLocker) {
                Regex regex;
                try {
                    regex = new Regex(autoModeTimeString);
                } catch (System.Exception) {
                    autoModeNextHour = 0;
                    autoModeNextMin = 0;
                    SendEvent(EventType.CHANGENEXTTIME, String.Format("{0:d2}:{1:d2}", autoModeNextHour, autoModeNextMin));
                    return;
                }
                bool detectedNextTime = false;
                DateTime now = DateTime.Now;
                int hour = now.Hour;
                int min = now.Minute;
                // Tests the 1440 minutes after now, with the current minute last. At 10:58 with
                // ^(06|18):00$ it tests 10:59, 11:00 and so on, and stops at 18:00. IsMatch also
                // accepts partial matches, so an unanchored "1:3" matches 11:30.
                for (int i = 0; i < 24 * 60; i++) {
                    min++;
                    if (min == 60) {
                        min = 0;
                        hour++;
                        if (hour == 24) {
                            hour = 0;
                        }
                    }
                    String checkStr = String.Format("{0:d2}:{1:d2}", hour, min);
                    if (regex.IsMatch(checkStr)) {
                        autoModeNextHour = hour;
                        autoModeNextMin = min;
                        detectedNextTime = true;
                        break;
                    }
                }
                // With no minute matching in a whole day, 00:00 is reported as the next time.
                if (!detectedNextTime) {
                    autoModeNextHour = 0;
                    autoModeNextMin = 0;
                }

                SendEvent(EventType.CHANGENEXTTIME, String.Format("{0:d2}:{1:d2}", autoModeNextHour, autoModeNextMin));
            }
        }

        private class QueueItem {
            public enum RequestType {
                ALLLOGSAVE,
                PORTOPEN,
                PORTCLOSE,
            }
            public RequestType Type;
            public object Argument;
            public QueueItem(RequestType type, object argument) {
                Type = type;
                Argument = argument;
            }
        }
        /// <summary>
        /// All state sits behind queueLock. The processing flag stays set from Dequeue until
        /// EndProcessing, so QueueIsEmpty reports busy while an item runs, not only while items
        /// wait.
        /// </summary>
        private class CommandQueue {
            Queue<QueueItem> queueList = new Queue<QueueItem>();
            private object queueLock = new object();
            bool processing = false;
            bool autoMode = false;
            RecvDispatcherEventDelegate SendEvent = null;

            public CommandQueue(RecvDispatcherEventDelegate sendEventDelegate) {
                SendEvent = sendEventDelegate;
            }

            public bool QueueIsEmpty() {
                lock (queueLock) {
                    return queueList.Count == 0 && processing == false;
                }
            }
            public bool QueueIsEmptyAndNotAutoMode() {
                lock (queueLock) {
                    if (queueList.Count == 0 && processing == false && autoMode == false) {
                        return true;
                    } else {
                        return false;
                    }
                }
            }
            public void Enqueue(QueueItem item) {
                lock (queueLock) {
                    queueList.Enqueue(item);
                    // The event is raised on the enqueuing thread while the lock is held.
                    SendEvent(EventType.LOCKBUTTON, null);
                }
            }
            public QueueItem Dequeue() {
                lock (queueLock) {
                    if (queueList.Count == 0) {
                        return null;
                    } else {
                        // Set in the same lock as the removal, so no check can see an empty queue
                        // with nothing marked as running.
                        processing = true;
                        return queueList.Dequeue();
                    }
                }
            }
            public void EndProcessing() {
                lock (queueLock) {
                    processing = false;
                }
            }
            public void SetAutoMode(bool value) {
                lock (queueLock) {
                    autoMode = value;
                    if (autoMode) {
                        SendEvent(EventType.LOCKBUTTON, null);
                    } else {
                        // Runs while queueLock is already held; C# lock is re-entrant on the same
                        // thread, so the nested lock in QueueIsEmptyAndNotAutoMode does not block.
                        if (QueueIsEmptyAndNotAutoMode()) {
                            SendEvent(EventType.UNLOCKBUTTON, null);
                        }
                    }
                }
            }
            /// <summary>
            /// Reads the flag without taking queueLock.
            /// </summary>
            public bool AutoMode() {
                return autoMode;
            }
        }

        private volatile CommandQueue cq;
        private volatile String autoModeTimeString = null;
        private volatile String autoModeProcessString = null;
        private object CheckAutoModeNextTimeLocker = new object();
        /// <summary>
        /// The next run time, hour 0–23 and minute 0–59; it is written by both threads and read by
        /// the dispatch loop.
        /// </summary>
        private int autoModeNextHour = 0;
        private int autoModeNextMin = 0;
    }
}
