/*
 * Records the serial log stream from an attached modem, or from a USB serial adapter, into binary
 * files in a chosen folder. It splits the stream into numbered segments and zips the files when a
 * session ends. At load, and on each device arrival or removal message, the window probes three
 * device paths in turn through Cmd.getDevice and keeps the first COM port found, along with its
 * kind. Start chooses a baud rate and gives ComPortDataReceivedHandler to Cmd.ReadComPortData,
 * which then appends each chunk to _logPath. _state and _startPressed are shared by the click
 * handler, the device-change handler and the receive handler, so an unplug that leaves
 * _startPressed true makes the next arrival start recording again.
 */
using ModemLogger.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using System.IO.Compression;
using System.IO.Ports;

namespace ModemLogger
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Specify segment file size

        /// <summary>
        /// Full path of the file now being written. Start sets it, and the receive handler moves it
        /// to the next segment name, so it changes while recording.
        /// </summary>
        private string _logPath = string.Empty;
        /// <summary>
        /// The session's file name without extension. It is the stem for segment names and for the
        /// zip name, and it is the prefix that picks which files get zipped.
        /// </summary>
        private string _baseFileName = string.Empty;
        private string _logFolder = string.Empty;
        /// <summary>
        /// The segment limit in bytes. The initial 50 MiB is always replaced on Start by the combo
        /// value times 1024 * 1024, or by 0 when that text is not a whole number; 0 turns
        /// segmenting off.
        /// </summary>
        private long _fileSegmentInBytes = 50 * 1024 * 1024;

        #endregion

        #region Fields

        /// <summary>
        /// The COM number returned by Cmd.getDevice. Every check in this class treats a value above
        /// 0 as a found port.
        /// </summary>
        private uint _comPort;
        /// <summary>
        /// RUN while the port is being read, STOP otherwise. Device-change messages act on the
        /// recording only in RUN.
        /// </summary>
        private Cmd.State _state = Cmd.State.STOP;
        /// <summary>
        /// Which device path matched. Start uses it to choose between the fixed UART rate and the
        /// rate queried over the AT port.
        /// </summary>
        private Cmd.KindOfCom usePort;

        #endregion

        #region Constants

        /// <summary>
        /// Folder shown in txtLogFolder at load, which is the application's base directory.
        /// </summary>
        private string DEFAULT_LOG_DIR = AppDomain.CurrentDomain.BaseDirectory;

        #endregion

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();

            // Loaded is used for the device probe and the About menu. Closing stops the port so no
            // read is left open when the window goes.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            this.Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Probes in the order LOG_1, LOG_2, UART and stops at the first port above 0, so a log
        /// port is chosen over the UART when both are present.
        /// </summary>
        public void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("MainWindow_Loaded");

            lblStatus.Content = "Scanning";
            lblStatus.Foreground = Brushes.Blue;
            // Runs here rather than in the constructor because the system menu needs the window
            // handle, which does not exist before the window is shown.
            addAboutInSystemMenu();

            txtLogFolder.Text = DEFAULT_LOG_DIR;

            _comPort = Cmd.getDevice(DEVPATH_LOG_1);
            if (_comPort > 0) { Cmd.WriteLog(string.Format("[{0}] Get Log_1 COM Port: COM{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _comPort)); usePort = Cmd.KindOfCom.LOG_1; }
            else
            {
                _comPort = Cmd.getDevice(DEVPATH_LOG_2);
                if (_comPort > 0) { Cmd.WriteLog(string.Format("[{0}] Get Log_2 COM Port: COM{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _comPort)); usePort = Cmd.KindOfCom.LOG_2; }
                else
                {
                    _comPort = Cmd.getDevice(DEVPATH_UART);
                    if (_comPort > 0) { Cmd.WriteLog(string.Format("[{0}] Get Uart COM Port: COM{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _comPort)); usePort = Cmd.KindOfCom.UART; }
                    else { Cmd.WriteLog(string.Format("[{0}] No Log/Uart COM Port", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"))); usePort = Cmd.KindOfCom.NONE; }
                }
            }
            // The recording controls are enabled only when one of the three kinds was found; with
            // NONE they stay disabled so Start cannot run without a port.
            if (usePort == Cmd.KindOfCom.LOG_1 || usePort == Cmd.KindOfCom.LOG_2 || usePort == Cmd.KindOfCom.UART)
            {
                lblStatus.Content = "Device is detected";
                lblStatus.Foreground = Brushes.Blue;
                cboSegment.IsEnabled = true;
                btnLogBrowse.IsEnabled = true;
                btnStartStop.IsEnabled = true;
                btnStartStop.Content = "Start";
            }
            else
            {
                lblStatus.Content = "No module detected";
                lblStatus.Foreground = Brushes.Gray;
                cboSegment.IsEnabled = false;
                btnLogBrowse.IsEnabled = false;
                btnStartStop.IsEnabled = false;
                btnStartStop.Content = "Start";
            }
        }

        /// <summary>
        /// Only stops the port; unlike Stop and unplug, closing does not start the zip thread.
        /// </summary>
        public void MainWindow_Closing(object sender, EventArgs e)
        {
            Console.WriteLine("MainWindow_Closing");
            Cmd.WriteLog(string.Format("[{0}] Window closing. Close COM Port.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
            Cmd.StopComPortData();
        }

        /// <summary>
        /// Win32 message and menu-flag values used by addAboutInSystemMenu and WndProc.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x0112;
        public const int MF_BYPOSITION = 0x0400;
        public const int MF_SEPARATOR = 0x0800;
        /// <summary>
        /// Command ID given to the inserted About item; WndProc compares wParam against it.
        /// </summary>
        public const int _AboutSysMenuID = 1000;

        [DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", EntryPoint = "InsertMenu")]
        private static extern bool InsertMenu(IntPtr hMenu, int wPosition, int wFlags, int wIDNewItem, string lpNewItem);

        /// <summary>
        /// Builds a new WindowInteropHelper on each read; the handle is zero until the window's
        /// source has been created.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return new WindowInteropHelper(this).Handle;
            }
        }

        /// <summary>
        /// Inserts a separator at position 5 and "About" at position 6 of the window's system menu,
        /// then hooks WndProc so selecting the item reaches this window.
        /// </summary>
        private void addAboutInSystemMenu()
        {
            //get the default hwnd menu
            IntPtr hMenu = GetSystemMenu(this.Handle, false);

            InsertMenu(hMenu, 5, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty);
            InsertMenu(hMenu, 6, MF_BYPOSITION, _AboutSysMenuID, "About");

            HwndSource.FromHwnd(Handle).AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Hooks HwndHandler as soon as the handle exists, which is earlier than Loaded, so device
        /// messages are seen from the start; if there is no source, nothing is hooked.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = HwndSource.FromHwnd(this.Handle);

            if (source == null) return;
            source.AddHook(new HwndSourceHook(this.HwndHandler));
        }

        /// <summary>
        /// Reacts only to WM_DEVICECHANGE with device arrival or removal-complete codes. It never
        /// sets handled, so every message continues to normal processing.
        /// </summary>
        private IntPtr HwndHandler(IntPtr hwnd, Int32 msg, IntPtr wparam, IntPtr lparam, ref Boolean handled)
        {
            const Int32 WM_DEVICECHANGE = 0x0219; // WM_DEVICECHANGE
            const Int32 DBT_DEVNODES_CHANGED = 0x0000007D;
            const Int32 DBT_DEVICEARRIVAL = 0x8000; // system detected a new device
            const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004; // device is gone

            if (msg == WM_DEVICECHANGE)
            {
                // For WM_DEVICECHANGE, wparam carries the event code that is compared below.
                int wp = (int)wparam;
                if (wp == DBT_DEVICEARRIVAL || wp == DBT_DEVICEREMOVECOMPLETE)
                {

                    // Shows "Scanning..." only when idle with no pending Start, so the RECORDING
                    // label is not overwritten.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                    new Action(() =>
                    {
                        if (_startPressed == false && _state == Cmd.State.STOP)
                        {
                            lblStatus.Content = "Scanning...";
                            lblStatus.Foreground = Brushes.Blue;
                        }
                    }));

                    if (wp == DBT_DEVICEREMOVECOMPLETE)
                    {
                        Console.WriteLine("DbtDeviceremovecomplete");
                        Cmd.WriteLog(string.Format("[{0}] DbtDeviceremovecomplete", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));

                        // Any removal-complete message stops a running session, because the code
                        // does not check which device left.
                        if (_state == Cmd.State.RUN)
                        {
                            Cmd.StopComPortData();
                            // _startPressed stays true here, so the probe below, or a later
                            // arrival, calls BtnStartStop_Click again once a port is found.
                            _state = Cmd.State.STOP;

                            // Zips the session on a worker thread, as the Stop branch does, so the
                            // UI thread is not blocked by compression and the 100 ms pauses.
                            new System.Threading.Thread(new ThreadStart(delegate
                            {
                                try
                                {
                                    DirectoryInfo dir = new DirectoryInfo(_logFolder);
                                    // The zip is named after the session, for example
                                    // mdmlog_<timestamp>.zip in the same folder as the .bin
                                    // segments.
                                    string zipPath = Path.Combine(_logFolder ?? "",
                                                              _baseFileName + ".zip");

                                    if (dir.Exists)
                                    {
                                        FileInfo[] files = dir.GetFiles();
                                        foreach (var file in files)
                                        {
                                            // Matching by prefix picks up the first file and its
                                            // _(n) segments. Each file is passed on its own to
                                            // Cmd.ZipFiles with the same zip path and then
                                            // deleted.
                                            if (file.Name.StartsWith(_baseFileName))
                                            {
                                                Cmd.ZipFiles(new List<string> { file.FullName }, zipPath, string.Empty);
                                                Cmd.WriteLog(string.Format("[{0}] Zip {1} to {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), file.FullName, zipPath));
                                                File.Delete(file.FullName);
                                            }
                                            // Pauses 100 ms after every directory entry, matched
                                            // or not, so a folder with many files slows the loop.
                                            Thread.Sleep(100);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message);
                                    Console.WriteLine(ex.StackTrace);
                                    Cmd.WriteLog(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), ex.Message));
                                    Cmd.WriteLog(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), ex.StackTrace));
                                }

                            })).Start();
                        }
                    }
                    else if (wp == DBT_DEVICEARRIVAL)
                    {
                        Console.WriteLine("DbtDevicearrival");
                        Cmd.WriteLog(string.Format("[{0}] DbtDevicearrival", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
                    }

                    // The worker thread only posts back to the dispatcher, so the probe itself and
                    // all control changes run on the UI thread.
                    new System.Threading.Thread(new ThreadStart(delegate
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                        new Action(() =>
                        {
                            // Re-probes after every arrival or removal in the same order as at
                            // load; the result replaces _comPort and usePort even when a session
                            // is running.
                            _comPort = Cmd.getDevice(DEVPATH_LOG_1);
                            if (_comPort > 0) { Cmd.WriteLog(string.Format("[{0}] Get Log_1 COM Port: COM{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _comPort)); usePort = Cmd.KindOfCom.LOG_1; }
                            else
                            {
                                _comPort = Cmd.getDevice(DEVPATH_LOG_2);
                                if (_comPort > 0) { Cmd.WriteLog(string.Format("[{0}] Get Log_2 COM Port: COM{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _comPort)); usePort = Cmd.KindOfCom.LOG_2; }
                                else
                                {
                                    _comPort = Cmd.getDevice(DEVPATH_UART);
                                    if (_comPort > 0) { Cmd.WriteLog(string.Format("[{0}] Get Uart COM Port: COM{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _comPort)); usePort = Cmd.KindOfCom.UART; }
                                    else { Cmd.WriteLog(string.Format("[{0}] No Log/Uart COM Port", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"))); usePort = Cmd.KindOfCom.NONE; }
                                }
                            }
                            if (usePort == Cmd.KindOfCom.LOG_1 || usePort == Cmd.KindOfCom.LOG_2 || usePort == Cmd.KindOfCom.UART)
                            {
                                // A device came back after an unplug stopped a session, so
                                // recording restarts with a new timestamped file name.
                                if (_startPressed == true && _state == Cmd.State.STOP)
                                {
                                    // Null sender and args are fine because the click handler
                                    // reads neither.
                                    BtnStartStop_Click(null, null);
                                }
                                else if (_startPressed == false && _state == Cmd.State.STOP)
                                {
                                    lblStatus.Content = "Device is detected";
                                    lblStatus.Foreground = Brushes.Blue;
                                    cboSegment.IsEnabled = true;
                                    btnLogBrowse.IsEnabled = true;
                                    btnStartStop.IsEnabled = true;
                                    btnStartStop.Content = "Start";
                                }
                            }
                            else
                            {
                                lblStatus.Content = "No module detected";
                                lblStatus.Foreground = Brushes.Gray;
                                cboSegment.IsEnabled = false;
                                btnLogBrowse.IsEnabled = false;
                                btnStartStop.IsEnabled = false;
                                btnStartStop.Content = "Start";
                            }
                        }));
                    })).Start();
                }
            }
            // Returning zero while handled stays false leaves the message to default handling.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Opens the About dialog only for the system-menu command carrying _AboutSysMenuID and
        /// marks that message handled; all other commands pass on.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {

            if (msg == WM_SYSCOMMAND)
            {
                //respond only to the system menu
                if (wParam.ToInt32() == _AboutSysMenuID)
                {
                    AboutDialog about = new AboutDialog();
                    // Modal, so the main window waits until the dialog closes.
                    about.ShowDialog();
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Opens the folder picker at the current text, or at the process's current directory when
        /// the box is empty, and writes back only on OK.
        /// </summary>
        private void BtnLogBrowse_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();

            if (txtLogFolder.Text != string.Empty)
                folderDialog.SelectedPath = txtLogFolder.Text;
            else
                folderDialog.SelectedPath = System.Environment.CurrentDirectory;

            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtLogFolder.Text = folderDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Device path strings passed to Cmd.getDevice. The two AT paths are used only to query the
        /// log baud rate and are never recorded from.
        /// </summary>
        private const string DEVPATH_AT_1 = "vid_1199&pid_9114&mi_02";
        private const string DEVPATH_LOG_1 = "vid_1199&pid_9114&mi_04";
        private const string DEVPATH_AT_2 = "vid_1199&pid_9104&mi_00";
        private const string DEVPATH_LOG_2 = "vid_1199&pid_9104&mi_02";
        private const string DEVPATH_UART = "vid_067b&pid_23a3#eddlb115818";

        /// <summary>
        /// Set by Start and cleared by Stop or a failed start, but kept through an unplug.
        /// HwndHandler reads it to tell "waiting to resume" from "idle".
        /// </summary>
        bool _startPressed = false;

        /// <summary>
        /// Toggles between starting and stopping on _state. Each failure on the start path puts
        /// back the idle UI and state before returning.
        /// </summary>
        private void BtnStartStop_Click(object sender, RoutedEventArgs e)
        {
            if (_state == Cmd.State.STOP)
            {
                Cmd.WriteLog(string.Format("[{0}] Start recording.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
                _state = Cmd.State.RUN;
                _startPressed = true;
                this.btnLogBrowse.IsEnabled = false;
                this.cboSegment.IsEnabled = false;
                this.btnStartStop.Content = "Stop";
                // The button stays disabled for 2 s so a quick second click cannot stop the
                // session at once; the one-shot timer turns it back on and stops itself on its
                // first tick.
                this.btnStartStop.IsEnabled = false;
                this.lblStatus.Content = "RECORDING";
                this.lblStatus.Foreground = Brushes.Blue;


                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(2);
                timer.Tick += (o, args) =>
                {
                    Cmd.WriteLog(string.Format("[{0}] The start button return to enable.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
                    Console.WriteLine("The start button return to enable.");
                    this.btnStartStop.IsEnabled = true;
                    timer.Stop();
                };
                timer.Start();
                // Built by joining with a backslash; for example, folder D:\logs gives
                // D:\logs\mdmlog_yyyyMMddHHmmss.bin with the current time filled in.
                _logPath = txtLogFolder.Text + @"\" + "mdmlog_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bin";

                _baseFileName = Path.GetFileNameWithoutExtension(_logPath); //file idx base name
                _logFolder = txtLogFolder.Text; //store folder

                // Assumes the selected item is a ComboBoxItem. For example, "100" parses to 100
                // and becomes 104857600 bytes.
                if (Int64.TryParse(((ComboBoxItem)cboSegment.SelectedItem).Content.ToString(), out _fileSegmentInBytes))
                    _fileSegmentInBytes = _fileSegmentInBytes * 1024 * 1024;
                else
                    _fileSegmentInBytes = 0; //default 0

                Cmd.WriteLog(string.Format("[{0}] _logPath: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _logPath));
                Cmd.WriteLog(string.Format("[{0}] _baseFileName: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _baseFileName));
                Cmd.WriteLog(string.Format("[{0}] _logFolder: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _logFolder));
                Cmd.WriteLog(string.Format("[{0}] _fileSegmentInBytes: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), _fileSegmentInBytes));

                // The UART path uses a fixed 921600 baud; the log paths read their rate from the
                // modem instead.
                if (usePort == Cmd.KindOfCom.UART)
                {
                    if (!Cmd.ReadComPortData(_comPort, 921600, new Cmd.DelegateComPortHandler(ComPortDataReceivedHandler)))
                    {
                        _state = Cmd.State.STOP;
                        _startPressed = false;
                        this.btnLogBrowse.IsEnabled = true;
                        this.cboSegment.IsEnabled = true;
                        this.btnStartStop.Content = "Start";
                        this.lblStatus.Content = string.Format("Cannot open COM{0}", _comPort);
                        this.lblStatus.Foreground = Brushes.Gray;
                        return;
                    }
                }
                else
                {
                    // Stays 0 if usePort is neither log kind; the query below then receives port
                    // 0.
                    uint atport = 0;
                    if (usePort == Cmd.KindOfCom.LOG_1)
                    {
                        atport = Cmd.getDevice(DEVPATH_AT_1);
                    }
                    else if (usePort == Cmd.KindOfCom.LOG_2)
                    {
                        atport = Cmd.getDevice(DEVPATH_AT_2);
                    }
                    // An empty reply is treated as being unable to open the AT port, and the label
                    // names that port rather than the log port.
                    List<string> res = Cmd.executeAtCmdByComPort(atport, "AT$QCPCFG?");
                    if (res.Count <= 0)
                    {
                        _state = Cmd.State.STOP;
                        _startPressed = false;
                        this.btnLogBrowse.IsEnabled = true;
                        this.cboSegment.IsEnabled = true;
                        this.btnStartStop.Content = "Start";
                        this.lblStatus.Content = string.Format("Cannot open COM{0}", atport);
                        this.lblStatus.Foreground = Brushes.Gray;
                        return;
                    }
                    string baudrate = "";
                    // Takes the first line containing logBaudrate and keeps the text after its
                    // last colon; for example, "logBaudrate:115200" gives "115200".
                    foreach (string v in res)
                    {
                        if (v.Contains("logBaudrate"))
                        {
                            baudrate = v.Substring(v.LastIndexOf(':') + 1);
                            break;
                        }
                    }
                    // A reply with no whole-number logBaudrate rolls the UI back as a failed open does.
                    int baudrateV;
                    if (!Int32.TryParse(baudrate, out baudrateV))
                    {
                        _state = Cmd.State.STOP;
                        _startPressed = false;
                        this.btnLogBrowse.IsEnabled = true;
                        this.cboSegment.IsEnabled = true;
                        this.btnStartStop.Content = "Start";
                        this.lblStatus.Content = string.Format("No log baud rate from COM{0}", atport);
                        this.lblStatus.Foreground = Brushes.Gray;
                        return;
                    }

                    // On success the handler starts receiving data; on failure the UI rolls back
                    // exactly as in the UART branch.
                    if (!Cmd.ReadComPortData(_comPort, baudrateV, new Cmd.DelegateComPortHandler(ComPortDataReceivedHandler)))
                    {
                        _state = Cmd.State.STOP;
                        _startPressed = false;
                        this.btnLogBrowse.IsEnabled = true;
                        this.cboSegment.IsEnabled = true;
                        this.btnStartStop.Content = "Start";
                        this.lblStatus.Content = string.Format("Cannot open COM{0}", _comPort);
                        this.lblStatus.Foreground = Brushes.Gray;
                        return;
                    }
                }


            }
            else if (_state == Cmd.State.RUN)
            {
                Cmd.WriteLog(string.Format("[{0}] Stop recording.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
                _state = Cmd.State.STOP;
                _startPressed = false;
                this.btnLogBrowse.IsEnabled = true;
                this.cboSegment.IsEnabled = true;
                this.btnStartStop.Content = "Start";
                this.lblStatus.Content = "STOPPED";
                this.lblStatus.Foreground = Brushes.Blue;
                Cmd.StopComPortData();

                new System.Threading.Thread(new ThreadStart(delegate
                {
                    try
                    {
                        // Reads _logFolder and _baseFileName as they are at thread start; a new
                        // Start that changes them before the loop ends changes what is matched.
                        DirectoryInfo dir = new DirectoryInfo(_logFolder);
                        string zipPath = Path.Combine(_logFolder ?? "",
                                                  _baseFileName + ".zip"); //outputFilename

                        if (dir.Exists)
                        {
                            FileInfo[] files = dir.GetFiles();
                            foreach (var file in files)
                            {
                                if (file.Name.StartsWith(_baseFileName))
                                {
                                    Cmd.ZipFiles(new List<string> { file.FullName }, zipPath, string.Empty);
                                    Cmd.WriteLog(string.Format("[{0}] Zip {1} to {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), file.FullName, zipPath));
                                    System.IO.File.Delete(file.FullName);
                                }
                                // Same 100 ms pause per directory entry as in the unplug path.
                                Thread.Sleep(100);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(ex.StackTrace);
                        Cmd.WriteLog(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), ex.Message));
                        Cmd.WriteLog(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), ex.StackTrace));
                    }

                })).Start();
            }
        }

        /// <summary>
        /// Shows or hides the two extra rows and recentres the window in the work area.
        /// </summary>
        private void ChkAdvanced_Click(object sender, RoutedEventArgs e)
        {
            // Checked gives height 390 with both extra rows at star size; unchecked gives 230 with
            // both rows at zero.
            if (chkAdvanced.IsChecked == true)
            {
                this.Height = 390;
                GridLengthConverter gridLengthConverter = new GridLengthConverter();
                this.rowFilter.Height = (GridLength)gridLengthConverter.ConvertFromString("*");
                this.rowLog.Height = (GridLength)gridLengthConverter.ConvertFromString("*");
            }
            else
            {
                this.Height = 230;
                GridLengthConverter gridLengthConverter = new GridLengthConverter();
                this.rowFilter.Height = (GridLength)gridLengthConverter.ConvertFromString("0");
                this.rowLog.Height = (GridLength)gridLengthConverter.ConvertFromString("0");
            }

            // Centres the window in the work area; for example, work area width 1920 starting at 0
            // and window width 500 give Left 710.
            this.Left = (SystemParameters.WorkArea.Width - this.Width) / 2 + SystemParameters.WorkArea.Left;
            this.Top = (SystemParameters.WorkArea.Height - this.Height) / 2 + SystemParameters.WorkArea.Top;
        }

        #endregion

        #region COM Port Events

        /// <summary>
        /// ComPort data received event handler implementation.
        /// </summary>
        private void ComPortDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the serial port's event thread, not the UI thread. It reads everything
            // buffered at that moment and appends it to the current segment.
            SerialPort sp = (SerialPort)sender;
            try
            {
                // When BytesToRead is 0, the buffer is empty and a zero-length write follows.
                byte[] readBuf = new byte[sp.BytesToRead];
                sp.Read(readBuf, 0, readBuf.Length);

                // File segment
                if (_fileSegmentInBytes != 0 && File.Exists(_logPath))
                {
                    // Switches before a write would pass the limit. For example, with 52428800
                    // bytes allowed, a file of 52428000 plus a 1000-byte chunk moves to a new
                    // file.
                    if (new FileInfo(_logPath).Length + readBuf.Length > _fileSegmentInBytes)
                    {
                        string tmpfile = _logPath;
                        // Searches upward from _(2) for the first unused name, so the files run
                        // base.bin, base_(2).bin, base_(3).bin and on.
                        int i = 2;

                        while (File.Exists(tmpfile))
                        {
                            // Built from _logFolder and _baseFileName set at Start, so every
                            // segment lands beside the first file.
                            tmpfile = string.Format(@"{0}\{1}_({2}).bin", _logFolder, _baseFileName, i);
                            i++;
                        }
                        _logPath = tmpfile;
                    }
                }
                // Cmd.WriteFile receives the path chosen above with the full buffer length as the
                // count.
                Cmd.WriteFile(_logPath, readBuf, 0, readBuf.Length);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message ?? "");
                Console.WriteLine(ex.StackTrace ?? "");
                // Shows the failure while recording; a Stop or unplug that closed the port is not one.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_state == Cmd.State.RUN) { this.lblStatus.Content = ex.Message; this.lblStatus.Foreground = Brushes.Gray; }
                }));
            }
        }

        #endregion
    }
}
