/*
 * Window code-behind that exposes bindable properties through INotifyPropertyChanged and drives
 * the device dispatcher. The constructor lists the serial ports, sends ToolLog output to the log
 * pane, and starts dispatch on a new thread. Button clicks call the dispatcher's queued or
 * blocking methods. The dispatcher calls back through RecvDispatcherEvent to lock and unlock
 * buttons, change the connect button and show the next auto time. Messages are time-stamped and
 * kept in a capped buffer that is joined into one string for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading;

namespace rae2_reader {
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : System.Windows.Window, INotifyPropertyChanged {
        #region INotifyPropertyChanged メンバ
        /// <summary>
        /// Trimming happens only when the count is above this limit before adding: at 101 lines one
        /// is dropped and one added, so the buffer holds at most 101 lines.
        /// </summary>
        const int MaxLogLine = 100;
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        private bool buttonEnable = true;
        private DoseRae2Dispatcher dispatcher = null;
        private Thread dispatcherThread;
        /// <summary>
        /// Together with portIsProcessing this drives the connect button: its label, and whether it
        /// is enabled while a request is pending.
        /// </summary>
        private bool portIsClosed = true;
        private bool portIsProcessing = false;
        private string nextTimeString = "";
        private bool autoMode = false;
        public string statusMessage = "";
        private object messageLock = new object();
        public Queue<string> outputWindowBuffer = new Queue<string>();
        private double windowHeight = 24;
        
        /// <summary>
        /// PortList must exist before InitializeComponent. The delegate is set before the first Add
        /// so that message reaches the pane. The dispatcher thread starts last, once the callback
        /// target is ready.
        /// </summary>
        public MainWindow() {
            PortList = new List<string>();
            InitializeComponent();
            if (UpdatePortList() > 0) {
                comboBox1.SelectedIndex = 0;
            }
            ToolLog.GetInstance().SetDelegate(AddOutputWindow);
            ToolLog.GetInstance().Add("開始しました。");
            dispatcher = new DoseRae2Dispatcher(RecvDispatcherEvent);
            dispatcherThread = new Thread(dispatcher.dispatch);
            dispatcherThread.Start();
        }
        ~MainWindow() {
            dispatcher.Stop();
            dispatcherThread.Join();
        }
        public List<String> PortList { get; set; }

        //プログラム内で使用するプロパティなどは下に記述する。
        private int UpdatePortList() {
            String[] seriaPortNames = System.IO.Ports.SerialPort.GetPortNames();
            foreach (String portName in seriaPortNames) {
                PortList.Add(portName);
            }
            return PortList.Count;
        }

        /// <summary>
        /// Runs on whichever thread raised the event, often the dispatcher thread. OPENPORT and
        /// CLOSEPORT carry a boxed bool, and CHANGENEXTTIME carries the "HH:mm" string.
        /// </summary>
        public void RecvDispatcherEvent(DoseRae2Dispatcher.EventType type, object arg) {
            switch (type) {
                case DoseRae2Dispatcher.EventType.LOCKBUTTON:
                    LockButtons();
                    break;
                case DoseRae2Dispatcher.EventType.UNLOCKBUTTON:
                    UnlockButtons();
                    break;
                case DoseRae2Dispatcher.EventType.OPENPORT:
                    PortOpened((bool)arg);
                    break;
                case DoseRae2Dispatcher.EventType.CLOSEPORT:
                    PortClosed((bool)arg);
                    break;
                case DoseRae2Dispatcher.EventType.CHANGENEXTTIME:
                    ChangeNextTime(arg as string);
                    break;
            }
            return;
        }

        private void window1_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (dispatcher != null) {
                dispatcher.Stop();
            }
        }

        public bool ButtonEnable {
            get {
                return buttonEnable;
            }
            set {
                // Raises PropertyChanged only on a real change, so repeated lock events cause no
                // extra binding updates.
                if (buttonEnable != value) {
                    buttonEnable = value;
                    OnPropertyChanged("ButtonEnable");
                }
            }
        }

        public void LockButtons() {
            ButtonEnable = false;
        }

        public void UnlockButtons() {
            ButtonEnable = true;
        }

        public string ConnectButtonString {
            get {
                if (portIsClosed) {
                    return "Connect";
                } else {
                    return "Disconnect";
                }
            }
        }

        public bool ConnectButtonEnable {
            get {
                // The connect button is disabled while an open or close request is pending.
                return !portIsProcessing;
            }
            set {
                if (portIsProcessing != value) {
                    portIsProcessing = value;
                    OnPropertyChanged("ConnectButtonEnable");
                }
            }
        }

        /// <summary>
        /// Always ends the pending state. A failed open leaves portIsClosed true, so the button
        /// still reads Connect.
        /// </summary>
        private void PortOpened(bool success) {
            portIsProcessing = false;
            if (success) {
                portIsClosed = false;
            }
            OnPropertyChanged("ConnectButtonEnable");
            OnPropertyChanged("ConnectButtonString");
        }

        private void PortClosed(bool success) {
            portIsProcessing = false;
            if (success) {
                portIsClosed = true;
            }
            OnPropertyChanged("ConnectButtonEnable");
            OnPropertyChanged("ConnectButtonString");
        }

        /// <summary>
        /// Disables the connect button before the request is queued, so a second click cannot queue
        /// another open or close.
        /// </summary>
        private void StartPortProcess() {
            portIsProcessing = true;
            OnPropertyChanged("ConnectButtonEnable");
            OnPropertyChanged("ConnectButtonString");
        }

        private void button1_Click(object sender, RoutedEventArgs e) {
            if (portIsClosed) {
                String comport = (String)comboBox1.SelectedItem;
                StartPortProcess();
                dispatcher.PortOpenASync(comport);
            } else {
                StartPortProcess();
                dispatcher.PortCloseASync();
            }
        }

        private void button2_Click(object sender, RoutedEventArgs e) {
            dispatcher.AllLogSaveAsync();
        }

        /// <summary>
        /// Blocks the window thread until the queue drains and the device exchange ends.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e) {
            dispatcher.CommandClearLogSync();
        }

        private void button4_Click(object sender, RoutedEventArgs e) {
            dispatcher.CommandClearDSync();
        }

        public bool AutoMode {
            get {
                return autoMode;
            }
            set {
                if (autoMode != value) {
                    autoMode = value;
                    OnPropertyChanged("AutoMode");
                    OnPropertyChanged("InvAutoMode");
                }
            }
        }

        public bool InvAutoMode {
            get {
                return !AutoMode;
            }
        }

        /// <summary>
        /// Flips the mode first and then passes the new value, with textBox2 as the time regex and
        /// textBox1 as the program to run after each save.
        /// </summary>
        private void button5_Click(object sender, RoutedEventArgs e) {
            if (autoMode) {
                AutoMode = false;
                button5.Content = "Auto";
                NextTimeString = "時:分 に対しての正規表現です";
            } else {
                AutoMode = true;
                button5.Content = "Cancel";
            }
            dispatcher.SetAutoMode(autoMode, textBox2.Text, textBox1.Text);
        }

        public string NextTimeString {
            get {
                return nextTimeString;
            }
            set {
                if (nextTimeString != value) {
                    nextTimeString = value;
                    OnPropertyChanged("NextTimeString");
                }
            }
        }

        public void ChangeNextTime(string nextTime) {
            // A string argument ignores format specifiers, so the "HH:mm" text is inserted as it
            // is.
            NextTimeString = string.Format("次回実行は{0:s}です。", nextTime);
        }

        public string StatusMessage {
            get {
                return statusMessage;
            }
            set {
                if (statusMessage != value) {
                    statusMessage = value;
                    OnPropertyChanged("StatusMessage");
                }
            }
        }

        /// <summary>
        /// Joins the buffered lines under messageLock, so a line added from the dispatcher thread
        /// cannot change the queue during the join.
        /// </summary>
        public string OutputWindowBuffer {
            get {
                string ret = "";
                lock (messageLock) {
                    foreach (string message in outputWindowBuffer) {
                        ret = ret + message;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Can be reached from the dispatcher thread through ToolLog. The lock makes the trim and
        /// add one step with respect to the getter.
        /// </summary>
        public void AddOutputWindow(string message) {
            DateTime now = DateTime.Now;
            string str = String.Format("{0:d4}/{1:d2}/{2:d2} {3:d2}:{4:d2}:{5:d2} ", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second) + message + "\n";
            lock (messageLock) {
                StatusMessage = str;
                if (outputWindowBuffer.Count > MaxLogLine) {
                    outputWindowBuffer.Dequeue();
                }
                outputWindowBuffer.Enqueue(str);
                OnPropertyChanged("OutputWindowBuffer");
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            double height = e.NewSize.Height;
            // The log grid follows the window height less a fixed 203, so an expanded window of
            // 489 gives a grid 286 high.
            height = height - 203;
            LogGrid.Height = height;
        }

        public double WindowHeight {
            get {
                return windowHeight;
            }
            set {
                if (windowHeight != value) {
                    windowHeight = value;
                    OnPropertyChanged("WindowHeight");
                }
            }
        }

        /// <summary>
        /// Equal minimum and maximum pin the collapsed window at 229.
        /// </summary>
        private void expander1_Collapsed(object sender, RoutedEventArgs e) {
            window1.MinHeight = 229;
            window1.MaxHeight = 229;
            window1.Height = 229;
            WindowHeight = 229;
        }

        /// <summary>
        /// Expanding allows heights from 229 to 1000 and starts at 489.
        /// </summary>
        private void expander1_Expanded(object sender, RoutedEventArgs e) {
            window1.MinHeight = 229;
            window1.MaxHeight = 1000;
            window1.Height = 489;
            WindowHeight = 489;
        }
    }
}
