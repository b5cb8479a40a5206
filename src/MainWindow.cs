/*
 * Connects to a weighing device over a serial port, shows the current weight with optional peak or
 * bottom hold, and logs readings into a list that can be saved as CSV or xlsx. Opening a port
 * starts a command chain driven by Recieve: STOP, then RPRO, RSMR and RVER to read device info,
 * then RCFM, whose replies WriteData turns into the display value and log rows. Recieve runs on
 * the serial port's event thread and hands UI work to the Dispatcher, while rev_timer closes the
 * port when no reply arrives in time. The handlers that change device settings or start a peak and
 * bottom readout first call Stop_Read_Weight, which sends STOP and waits for Recieve to clear
 * Stop_Mode. Settings are read from a key:value file at startup and written back when the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.IO.Ports;
using System.Threading;
using ClosedXML.Excel;

namespace WinCT_DLC
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        //------------------------------------------
        // 定数
        //------------------------------------------
        private const string setting_file = "winct_dlc_setting.ini";
        /// <summary>
        /// Receive timeout in milliseconds for rev_timer, used when the settings file has no valid
        /// TimeOut line.
        /// </summary>
        private const int DefaultTimeOut = 2000;
        private const int ReadInterval_Min = 50;
        private const int ReadInterval_Max = 1000;
        /// <summary>
        /// Stop_Mode values: NOWAIT (0) means no STOP reply is pending; the others record which
        /// caller sent STOP, and Recieve sets Stop_Mode back to 0 when the device answers STOP.
        /// </summary>
        private const int STOP_MODE_NOWAIT = 0;
        private const int STOP_MODE_SERIALCLOSE = 1;
        private const int STOP_MODE_CHANGERATE = 2;
        private const int STOP_MODE_CONTLOG = 3;
        /// <summary>
        /// Number of 1 ms polls Stop_Read_Weight makes while waiting for the STOP reply, so it
        /// blocks its caller for about that many sleeps at most.
        /// </summary>
        private const int STOP_TIMEOUT = 200;
        /// <summary>
        /// Row count at which WriteData stops logging when DataLimit is checked, and above which
        /// Save_Click offers CSV only.
        /// </summary>
        private const int MAX_LOG_COUNT = 1048576;
        /// <summary>
        /// SaveFileDialog filter indexes are one-based; 1 is the CSV entry and 2 the xlsx entry.
        /// </summary>
        private const int DEFAULT_FILE_FILTER_INDEX = 1;
        /// <summary>
        /// Rows per xlsx file; a longer log is split into numbered files by Output_Xlsx_File.
        /// </summary>
        private const int DEFAULT_FILE_DIVE_COUNT = 300000;
        private const int MAX_DEB_COUNT = 1000;

        //------------------------------------------
        // 内部変数
        //------------------------------------------
        private int pre_com_index;
        /// <summary>
        /// Sequence number written into each log row when Format_Seq is checked; reset to 1 on
        /// clear, after the save dialog, on panel reset and when Format_Seq is checked.
        /// </summary>
        private int Seq_No;
        /// <summary>
        /// Last line read from the port, with the CRLF already removed by ReadLine.
        /// </summary>
        private string recieved_data;
        private string send_command;
        /// <summary>
        /// Field separator for log rows, also used to split rows back into xlsx cells; chosen in
        /// the constructor from the culture's decimal separator and always one character.
        /// </summary>
        private string c_sep;
        private string pre_contlog_timer;
        private string pre_lfl_text;
        /// <summary>
        /// zero_adj_weight and rezero_weight are the offsets subtracted from the raw weight: the
        /// first is set by Zero ADJ, the second by RE ZERO relative to the already adjusted value.
        /// </summary>
        private float zero_adj_weight;
        private float rezero_weight;
        /// <summary>
        /// Raw float from the most recent RCFM, RFPK or RFBT reply; Zero ADJ and RE ZERO take their
        /// reference from it.
        /// </summary>
        private float weight;
        /// <summary>
        /// Set by Single Logging and cleared by WriteData right after it appends one row.
        /// </summary>
        private bool Single_Logging_flg;
        /// <summary>
        /// Re-entry guard for Header_of_File_Name_TextChanged, which changes its own Text when
        /// rejecting input.
        /// </summary>
        private bool lfl_text_flg;
        /// <summary>
        /// True while the log holds rows not yet saved; Check_Log_Clear asks before discarding
        /// them.
        /// </summary>
        private bool save_enable;
        /// <summary>
        /// True from port open until the RVER reply; while set, a STOP reply starts the RPRO, RSMR,
        /// RVER info chain.
        /// </summary>
        private bool Initialize_flg;
        /// <summary>
        /// Set when continuous logging is refused at the row limit, so the Unchecked handler skips
        /// its stop and RFPK restart.
        /// </summary>
        private bool NO_PKBT_flg;
        private bool Close_Proc_flg;
        /// <summary>
        /// Remaining rows for timed continuous logging; the counting rule is in WriteData.
        /// </summary>
        private int Log_Time_Left;
        private int Stop_Mode;
        /// <summary>
        /// True while MainPanel_Initialize runs; Window_Closed waits until it is false.
        /// </summary>
        private bool MI_Status;
        /// <summary>
        /// Rows per second for the selected Output_Rate, set when continuous logging starts and
        /// used for the remaining-time display.
        /// </summary>
        private int rate_cnt;
        /// <summary>
        /// The log list is scrolled once every this many rows during continuous logging; it is
        /// never below 1.
        /// </summary>
        private int list_update;
        /// <summary>
        /// pre_com_idx and the pre_ fields below form the snapshot Latch_Weighing_Info takes before
        /// a save closes the port, restored by Re_Weighing_Info afterwards.
        /// </summary>
        private int pre_com_idx;
        private bool? pre_ReZero;
        private bool pre_Peak_Tgl;
        private bool pre_Bottom_Tgl;
        private float pre_zero_adj_weight;
        private float pre_rezero_weight;
        private float pre_disp_weight;
        private bool pre_zero_adj_enable;
        private bool pre_zero_adj_clear_enable;
        /// <summary>
        /// Set by Latch_Weighing_Info so the next ReadWeightUI leaves the zero controls and
        /// Max_Min_Enable as Re_Weighing_Info restored them.
        /// </summary>
        private bool file_save_flg;
        /// <summary>
        /// Rows logged since continuous logging started; taken modulo list_update to decide when to
        /// scroll.
        /// </summary>
        private int list_update_cnt;
        private Visibility pre_peak_visibility;
        private Visibility pre_re_zero_disp;
        private bool pre_max_min_enable;
        private string pre_st_pkweight;
        private string pre_st_bmweight;
        private object pre_peak_content;
        private bool pre_rezero_enable;
        /// <summary>
        /// Device capacity parsed from the RPRO reply.
        /// </summary>
        private int Capacity;

        /// <summary>
        /// Reused across every open and close; Serial_Open_Proc sets its parameters each time and
        /// attaches the receive handler.
        /// </summary>
        private SerialPort serial = new SerialPort();
        /// <summary>
        /// Shared tooltip that shows why a file name header was rejected.
        /// </summary>
        private ToolTip tooltip = new ToolTip();
        private System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
        /// <summary>
        /// Value shown and logged in display mode; in peak or bottom hold it keeps the extreme seen
        /// so far. MainPanel_Initialize resets it to -1.
        /// </summary>
        private float disp_weight = -1;
        /// <summary>
        /// Receive timeout in ms; Read_Setting_File may replace it before the constructor copies it
        /// into rev_timer.Interval.
        /// </summary>
        private int TimeOut = DefaultTimeOut;
        private int FileFilterIndex = DEFAULT_FILE_FILTER_INDEX;
        private int FileDivCnt = DEFAULT_FILE_DIVE_COUNT;
        /// <summary>
        /// Timestamp written into the next log row; WriteData advances it by d_interval per row
        /// instead of reading the clock.
        /// </summary>
        private DateTime s_dt = DateTime.Now;
        /// <summary>
        /// Time step between log rows for the chosen Output_Rate.
        /// </summary>
        private TimeSpan d_interval = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Fires Recieve_TimeOutError on a thread-pool thread once it runs for TimeOut ms without
        /// being stopped or reset.
        /// </summary>
        private System.Timers.Timer rev_timer = new System.Timers.Timer();
        private List<string> deb_strlist = new List<string>();
        /// <summary>
        /// Log rows shown by listBox; WriteData appends, Check_Log_Clear empties it, and both save
        /// paths read it.
        /// </summary>
        private ObservableCollection<string> buf_data = new ObservableCollection<string>();
        /// <summary>
        /// Three-character unit text from the RPRO reply, appended to displayed values and trimmed
        /// in log rows.
        /// </summary>
        private string Unit = "  N";

        /// <summary>
        /// Delegate types used to run methods on the UI thread through Dispatcher.
        /// </summary>
        private delegate void MainPanelInt_Delegate();
        private delegate void UpdateUiTextDelegate(string text);

        //------------------------------------------
        // バインディング用プロパティ
        //------------------------------------------
        private string[] comm_port;
        /// <summary>
        /// Each bindable property here stores its value and raises PropertyChanged with its own
        /// name; bindings listen because the window is its own DataContext. This one holds the port
        /// names, refreshed when the drop-down opens.
        /// </summary>
        public string[] Comm_Port {
            get { return comm_port; }
            set {
                comm_port = value;
                OnPropertyChanged("Comm_Port");
            }
        }

        private bool recieve_disp;
        /// <summary>
        /// RX lamp state; set true on each received line, cleared on timeout and on panel reset.
        /// </summary>
        public bool Recieve_Disp {
            get { return recieve_disp; }
            set {
                recieve_disp = value;
                OnPropertyChanged("Recieve_Disp");
            }
        }

        private bool continuous_logging_tgl;
        /// <summary>
        /// Continuous logging state; WriteData clears it when the row limit is hit with DataLimit
        /// on or the log timer runs out.
        /// </summary>
        public bool Continuous_Logging_Tgl {
            get { return continuous_logging_tgl; }
            set {
                continuous_logging_tgl = value;
                OnPropertyChanged("Continuous_Logging_Tgl");
            }
        }

        private string disp_data;
        /// <summary>
        /// Weight text shown on the panel, formatted and padded in WriteData.
        /// </summary>
        public string Disp_Data {
            get { return disp_data; }
            set {
                disp_data = value;
                OnPropertyChanged("Disp_Data");
            }
        }

        private bool peak_tgl;
        /// <summary>
        /// Peak hold state; WriteData only lets disp_weight rise while it is true.
        /// </summary>
        public bool Peak_Tgl {
            get { return peak_tgl; }
            set {
                peak_tgl = value;
                OnPropertyChanged("Peak_Tgl");
            }
        }

        private bool bottom_tgl;
        /// <summary>
        /// Bottom hold state; it is tested after Peak_Tgl, so it only applies when peak hold is
        /// off.
        /// </summary>
        public bool Bottom_Tgl {
            get { return bottom_tgl; }
            set {
                bottom_tgl = value;
                OnPropertyChanged("Bottom_Tgl");
            }
        }

        private int logging_time_left_disp;
        /// <summary>
        /// Whole seconds left in timed logging, rounded up.
        /// </summary>
        public int Logging_Time_Left_Disp {
            get { return logging_time_left_disp; }
            set {
                logging_time_left_disp = value;
                OnPropertyChanged("Logging_Time_Left_Disp");
            }
        }

        private bool logging_timer_enable;
        /// <summary>
        /// True while timed continuous logging is counting down.
        /// </summary>
        public bool Logging_Timer_Enable {
            get { return logging_timer_enable; }
            set {
                logging_timer_enable = value;
                OnPropertyChanged("Logging_Timer_Enable");
            }
        }

        private bool max_min_enable;
        /// <summary>
        /// Cleared when logging starts or the device info is first read, set again when continuous
        /// logging stops.
        /// </summary>
        public bool Max_Min_Enable {
            get { return max_min_enable; }
            set {
                max_min_enable = value;
                OnPropertyChanged("Max_Min_Enable");
            }
        }

        private string save_folder_path;
        /// <summary>
        /// Start folder for the save dialog; set to the folder of each saved file and written to
        /// the settings file.
        /// </summary>
        public string Save_Folder_Path {
            get { return save_folder_path; }
            set {
                save_folder_path = value;
                OnPropertyChanged("Save_Folder_Path");
            }
        }

        private string win_title;
        public string Win_Title {
            get { return win_title; }
            set {
                win_title = value;
                OnPropertyChanged("Win_Title");
            }
        }

        private string st_pkweight;
        /// <summary>
        /// Peak and bottom texts, formatted from the RFPK and RFBT replies with the same offsets as
        /// the display.
        /// </summary>
        public string St_PkWeight {
            get { return st_pkweight; }
            set {
                st_pkweight = value;
                OnPropertyChanged("St_PkWeight");
            }
        }

        private string st_bmweight;
        public string St_BmWeight {
            get { return st_bmweight; }
            set {
                st_bmweight = value;
                OnPropertyChanged("St_BmWeight");
            }
        }

        private bool sav_clr_btn_enable;
        /// <summary>
        /// Enables Save and Clear; false while a save runs and after a clear.
        /// </summary>
        public bool Sav_Clr_Btn_Enable {
            get { return sav_clr_btn_enable; }
            set {
                sav_clr_btn_enable = value;
                OnPropertyChanged("Sav_Clr_Btn_Enable");
            }
        }

        private string product;
        public string Product {
            get { return product; }
            set {
                product = value;
                OnPropertyChanged("Product");
            }
        }

        private string capacity_str;
        public string Capacity_Str {
            get { return capacity_str; }
            set {
                capacity_str = value;
                OnPropertyChanged("Capacity_Str");
            }
        }

        private string sn;
        /// <summary>
        /// Serial number from RPRO; ReadWeightUI appends Target_Version to it.
        /// </summary>
        public string SN {
            get { return sn; }
            set {
                sn = value;
                OnPropertyChanged("SN");
            }
        }

        private int filter;
        /// <summary>
        /// Digital filter setting from RPRO, 8 when unreadable; sent back as SDGF with two digits.
        /// </summary>
        public int Filter {
            get { return filter; }
            set {
                filter = value;
                OnPropertyChanged("Filter");
            }
        }

        private int rate;
        /// <summary>
        /// Zero-based output rate: the RSMR value minus 1, or 2 when unreadable; SSMR sends Rate +
        /// 1.
        /// </summary>
        public int Rate {
            get { return rate; }
            set {
                rate = value;
                OnPropertyChanged("Rate");
            }
        }

        private string target_version;
        /// <summary>
        /// The three characters after the command in the RVER reply.
        /// </summary>
        public string Target_Version {
            get { return target_version; }
            set {
                target_version = value;
                OnPropertyChanged("Target_Version");
            }
        }

        /// <summary>
        /// The integers 1 through ReadInterval_Max, that is 1 to 1000.
        /// </summary>
        public IEnumerable<int> Numbers {
            get { return Enumerable.Range(1, ReadInterval_Max); }
        }

        /// <summary>
        /// Loads settings before anything reads them, resets the panel, then wires the timer and
        /// the list; the panel stays idle until a port is chosen.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Has to run before rev_timer.Interval is set below, because it can replace TimeOut.
            Read_Setting_File(); // 設定ファイル読出し
            MainPanel_Initialize(); // Main画面初期化
            // Shown until the first RCFM reading replaces it.
            Disp_Data = "Device Not Detected";

            // Pre Value Set
            pre_contlog_timer = Continuous_Logging_Timer.Text;
            Seq_No = 1;

            // Initial Set
            Display_Data.IsChecked = true;
            // A culture that writes 12,5 for twelve and a half would split every weight at a comma
            // separator, so semicolon is used there instead.
            if (System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator == ",")
            {
                c_sep = ";";
            }
            else
            {
                c_sep = ",";
            }

            //Titleバーにバージョン表記
            System.Reflection.AssemblyName asmName =
            System.Reflection.Assembly.GetExecutingAssembly().GetName();
            Win_Title = "WinCT-DLC Ver." + asmName.Version;

            // 受信タイムオーバー処理の初期設定
            rev_timer.Elapsed += new System.Timers.ElapsedEventHandler(Recieve_TimeOutError); // イベント設定
            rev_timer.Interval = TimeOut; // タイムオーバー設定

            // The list shows buf_data directly, so each Add or Clear updates it without copying.
            listBox.ItemsSource = buf_data;

            // Bindings resolve against this window's own properties.
            this.DataContext = this;
        }

        // 受信タイムアウト時の処理
        public void Recieve_TimeOutError(object sender, System.Timers.ElapsedEventArgs s)
        {
            // Runs on the timer's thread-pool thread; Serial_Close_Proc stops the timer first and
            // runs the panel reset on the UI thread.
            Serial_Close_Proc();
            Recieve_Disp = false;
            string Cau_Timeout = "Timeout Error";
            string Cau_title = "Caution";
            MessageBoxButton Cau_btn = MessageBoxButton.OK;
            MessageBoxImage Cau_image = MessageBoxImage.Error;
            MessageBox.Show(Cau_Timeout, Cau_title, Cau_btn, Cau_image);
        }


        //  デリゲート処理
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional call does nothing while no binding has subscribed.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        //-------------------------------------------
        // COMポート ドロップダウン起動・終了処理
        //-------------------------------------------
        private void Comm_Port_Names_DropDownOpened(object sender, EventArgs e) // ポート追加検知
        {
            // Rescanned each time so ports plugged in since the last look appear.
            Comm_Port = System.IO.Ports.SerialPort.GetPortNames();
        }


        /// <summary>
        /// Reselecting the port already open does nothing; choosing another one closes the old port
        /// and opens the new one through Serial_Open_Proc.
        /// </summary>
        private void Comm_Port_Names_DropDownClosed(object sender, EventArgs e) { // ポート変更検知
            // ドロップダウンからポートが選択された場合のみオープン開始
            if (Comm_Port_Names.SelectedIndex >= 0 && Comm_Port_Names.SelectedIndex != pre_com_index) {
                Serial_Open_Proc();
            }
        }


        //-------------------------------------------
        // COMポート オープン処理
        //-------------------------------------------
        private void Serial_Open_Proc() {
            try {
                // Saved before closing because MainPanel_Initialize, run by Serial_Close_Proc,
                // resets the selection and pre_com_index to -1; the saved index puts both back.
                pre_com_index = Comm_Port_Names.SelectedIndex;

                // 既に開かれていたら閉じる
                if (serial.IsOpen) {
                    int com_temp = pre_com_index;
                    Serial_Close_Proc();
                    Comm_Port_Names.SelectedIndex = com_temp;
                    pre_com_index = com_temp;
                }

                // COMポートオープン
                serial.PortName = Comm_Port_Names.Text; // 選択したポート
                // 38400 baud, 8 data bits, even parity, one stop bit, no handshake and CRLF line
                // ends must match the device.
                serial.BaudRate = 38400; // 通信速度
                serial.Handshake = Handshake.None; //フロー制御設定
                serial.Parity = Parity.Even; // パリティ
                serial.DataBits = 8; // データビット
                serial.StopBits = StopBits.One; // ストップビット
                // ReadLine in Recieve gives up after 500 ms without a complete line and throws,
                // which ends in a port close.
                serial.ReadTimeout = 500; // 受信タイムアウト (ms)
                serial.WriteTimeout = 500; // 送信タイムアウト(ms)
                serial.NewLine = "\r\n"; // 改行文字
                // Makes the coming STOP reply start the RPRO, RSMR, RVER info chain in Recieve.
                Initialize_flg = true;
                //受信イベントを記述する際は下記の記述を行う
                try {
                    serial.Open();
                    // Bytes left over from before are dropped so the first line read belongs to
                    // this session.
                    serial.DiscardInBuffer();
                    serial.DiscardOutBuffer();
                    // Attached only after a successful Open; Serial_Close_Proc detaches it, so
                    // each open port has one handler.
                    serial.DataReceived += new
                        System.IO.Ports.SerialDataReceivedEventHandler(Recieve);//受信イベント
                    // Does not wait for the reply; the STOP answer drives the rest of start-up
                    // through Recieve, and rev_timer covers a silent device.
                    SerialCmdSend("STOP"); // 通信停止
                    Peak.Visibility = Visibility.Visible; // Peak表示
                    Rev_Check_Start(); // 受信チェック開始
                }
                catch {
                    // Both catch blocks undo the same way: close if open, report, and clear the
                    // selection so the next DropDownClosed counts as a change even for the same
                    // port.
                    if (serial.IsOpen) {
                        Serial_Close_Proc(); // 強制終了
                    }
                    string Cau_OpenError = "Cannot Open " + Comm_Port_Names.Text + ".";
                    string Cau_title = "Caution";
                    MessageBoxButton Cau_btn = MessageBoxButton.OK;
                    MessageBoxImage Cau_image = MessageBoxImage.Error;
                    MessageBox.Show(Cau_OpenError, Cau_title, Cau_btn, Cau_image);
                    Comm_Port_Names.SelectedIndex = -1; // ドロップダウン項目選択解除
                    pre_com_index = -1;
                }
            }
            catch {
                if (serial.IsOpen) {
                    Serial_Close_Proc(); // 強制終了
                }
                string Cau_OpenError = "Cannot Open " + Comm_Port_Names.Text + ".";
                string Cau_title = "Caution";
                MessageBoxButton Cau_btn = MessageBoxButton.OK;
                MessageBoxImage Cau_image = MessageBoxImage.Error;
                MessageBox.Show(Cau_OpenError, Cau_title, Cau_btn, Cau_image);
                Comm_Port_Names.SelectedIndex = -1; // ドロップダウン項目選択解除
                pre_com_index = -1;
            }
        }

        //------------------------------------------
        // COMポート クローズ処理
        //------------------------------------------
        private void Serial_Close_Proc() {
            try {
                // Stopped first so the timer cannot fire a second close while this one runs.
                Rev_Check_Stop();
                // A failed STOP write calls back here; the flag keeps that call from sending STOP
                // again.
                if (serial.IsOpen && Close_Proc_flg == false) {
                    Close_Proc_flg = true;
                    Stop_Read_Weight(STOP_MODE_SERIALCLOSE);  // 通信停止
                    Close_Proc_flg = false;
                }
                // Removing a new delegate for the same method detaches the handler added in
                // Serial_Open_Proc.
                serial.DataReceived -= new SerialDataReceivedEventHandler(Recieve); //受信イベントを再び起動させないイベント追加することで再起動できる
                serial.Close();
                // Invoke because this method is also reached from the serial and timer threads; on
                // the UI thread it runs inline.
                this.Dispatcher.Invoke(new MainPanelInt_Delegate(MainPanel_Initialize));
            }
            catch {
                string Cau_Com_CloseError = "Com Close Error.";
                string Cau_title = "Caution";
                MessageBoxButton Cau_btn = MessageBoxButton.OK;
                MessageBoxImage Cau_image = MessageBoxImage.Error;
                MessageBox.Show(Cau_Com_CloseError, Cau_title, Cau_btn, Cau_image);
            }
        }

        //------------------------------------------
        // データ受信処理
        //------------------------------------------
        private void Recieve(Object sender, SerialDataReceivedEventArgs e) {
            // The timeout is stopped while lines are handled; each case below restarts, resets or
            // leaves it off depending on what the reply means.
            Rev_Check_Stop();
            if (serial != (SerialPort)sender) return; // シリアルポートのオブジェクトが一致
            try {
                // Reads every complete buffered line; a partial line makes ReadLine wait for its
                // CRLF up to ReadTimeout, and that exception closes the port.
                while (serial.BytesToRead > 0) {
                    try {
                        if (serial.IsOpen) {
                            recieved_data = string.Copy(serial.ReadLine());
                            //デバッグコード
                            Deb_Add(recieved_data);
                            //デバッグコード
                            Recieve_Disp = true; // RXランプ点灯（データ送信毎に点灯）

                            // A line shorter than four characters returns from the whole handler,
                            // leaving any further buffered lines unread in this call.
                            if (recieved_data.Length < 4) return;
                            // Each reply starts with the four-character command it answers; the
                            // rest is its payload, for weights a hexadecimal number.
                            string s_cmd = recieved_data.Substring(0, 4);
                            string s_data = recieved_data.Substring(4, recieved_data.Length - 4);

                            switch (s_cmd) {
                                // Fixed-width payload: characters 0-14 product, 15-20 capacity,
                                // 21-29 serial number, 30-31 filter, 32-34 unit. A shorter payload
                                // throws and the inner catch closes the port.
                                case "RPRO": // 製品情報
                                    Product = s_data.Substring(0, 15);
                                    SN = s_data.Substring(21, 9);
                                    try {
                                        Filter = int.Parse(s_data.Substring(30, 2));
                                    }
                                    catch {
                                        Filter = 8;
                                    }
                                    Unit = s_data.Substring(32, 3);

                                    // Max_Unit and Min_Unit are controls, so they are set on the
                                    // UI thread.
                                    this.Dispatcher.Invoke(new Action(() => {
                                        Max_Unit.Content = Unit.Trim();
                                        Min_Unit.Content = Unit.Trim();
                                    }));

                                    // Unit is assigned above first so Capacity_Str carries the
                                    // device's unit.
                                    Update_Capacity(s_data.Substring(15, 6));
                                    // Each info reply requests the next item and restarts the
                                    // timeout for it.
                                    SerialCmdSend("RSMR");
                                    Rev_Check_Reset();
                                    break;
                                case "RSMR": // 出力レート
                                    try {
                                        // The device counts rates from 1 and Rate from 0; for
                                        // example a payload starting 03 gives Rate 2.
                                        Rate = int.Parse(s_data.Substring(0, 2)) - 1;
                                    }
                                    catch {
                                        Rate = 2;
                                    }
                                    SerialCmdSend("RVER");
                                    Rev_Check_Reset();
                                    break;
                                // ReadWeightUI gets the whole line, command included; BeginInvoke
                                // with Send priority puts it ahead of other pending UI work
                                // without blocking this thread.
                                case "RVER":
                                    // UI部スレッドから操作
                                    this.Dispatcher.BeginInvoke(
                                        DispatcherPriority.Send,
                                        new UpdateUiTextDelegate(ReadWeightUI), // デリゲートメソッド
                                        recieved_data);  //デリゲートメソッドの引数(バージョン情報)

                                    Rev_Check_Reset();
                                    // Start-up ends here, so later STOP replies no longer restart
                                    // the info chain.
                                    Initialize_flg = false;
                                    Start_Read_Weight(); // 初期値取り込み終了→通信開始
                                    break;
                                case "RCFM": // 問い合わせモード(穏やかなモードに切り替え)
                                             //モードチェック
                                    if (Stop_Mode != STOP_MODE_NOWAIT) break;
                                    // Each reading restarts the timeout; no command is sent back,
                                    // so further RCFM lines arrive without new requests from here.
                                    Rev_Check_Reset();

                                    // UI部スレッドから操作
                                    this.Dispatcher.BeginInvoke(
                                        DispatcherPriority.Send,
                                        new UpdateUiTextDelegate(WriteData), // デリゲートメソッド
                                        recieved_data);  //デリゲートメソッドの引数(現在の重量)
                                    break;
                                case "RFPK": // ピーク重量
                                    // The hex payload is the bit pattern of a float: uint.Parse
                                    // reads it, GetBytes and ToSingle reinterpret the same four
                                    // bytes, so 3F800000 gives 1.0. Parsing runs inside the UI
                                    // lambda because it reads Display_Data and Decimal_Point.
                                    Action RFPK_ = () => {
                                        uint HEX32 = uint.Parse(s_data, System.Globalization.NumberStyles.AllowHexSpecifier);
                                        byte[] result = System.BitConverter.GetBytes(HEX32);
                                        weight = System.BitConverter.ToSingle(result, 0);
                                        if (Display_Data.IsChecked == true) {
                                            // Display mode subtracts both offsets, measurement
                                            // mode only the Zero ADJ offset, the same split
                                            // WriteData uses.
                                            St_PkWeight = string.Format("{0:f" + int.Parse(Decimal_Point.Text) + "}", (weight - zero_adj_weight - rezero_weight));
                                        }
                                        else {
                                            St_PkWeight = string.Format("{0:f" + int.Parse(Decimal_Point.Text) + "}", (weight - zero_adj_weight));
                                        }
                                    };
                                    this.Dispatcher.BeginInvoke(RFPK_);
                                    // Peak is read first, then RFBT for bottom, whose reply
                                    // restarts the RCFM stream.
                                    SerialCmdSend("RFBT");
                                    break;
                                case "RFBT": // ボトム重量
                                    Action RFBT_ = () => {
                                        uint HEX32 = uint.Parse(s_data, System.Globalization.NumberStyles.AllowHexSpecifier);
                                        byte[] result = System.BitConverter.GetBytes(HEX32);
                                        weight = System.BitConverter.ToSingle(result, 0);
                                        if (Display_Data.IsChecked == true) {
                                            St_BmWeight = string.Format("{0:f" + int.Parse(Decimal_Point.Text) + "}", (weight - zero_adj_weight - rezero_weight));
                                        }
                                        else {
                                            St_BmWeight = string.Format("{0:f" + int.Parse(Decimal_Point.Text) + "}", (weight - zero_adj_weight));
                                        }
                                    };
                                    this.Dispatcher.BeginInvoke(RFBT_);
                                    // Ends the readout chain started by the continuous logging
                                    // handlers and resumes streaming with the timeout running.
                                    Start_Read_Weight();
                                    Rev_Check_Start();
                                    break;
                                case "SDGF": // Digital-Filter設定
                                    // Reply to a settings change sent after Stop_Read_Weight;
                                    // streaming restarts with the new setting.
                                    Rev_Check_Start();
                                    Start_Read_Weight();
                                    break;
                                case "SSMR": // 出力レート設定
                                    Rev_Check_Start();
                                    Start_Read_Weight();
                                    break;
                                case "STOP":
                                    Rev_Check_Stop();
                                    // Releases Stop_Read_Weight, which polls for Stop_Mode to
                                    // return to STOP_MODE_NOWAIT.
                                    Stop_Mode = 0;
                                    // 初回の時だけ通信再開
                                    if (Initialize_flg == true) {
                                        SerialCmdSend("RPRO");
                                        Rev_Check_Start();
                                    }
                                    break;
                            }
                        }
                    }
                    catch {
                        // ここのCatchに入ったらおかしな世界に迷い込んでいるので強制終了
                        Serial_Close_Proc();

                        string Cau_CommOpenError = "Cannot Open Comm Port.";
                        string Cau_title = "Caution";
                        MessageBoxButton Cau_btn = MessageBoxButton.OK;
                        MessageBoxImage Cau_image = MessageBoxImage.Error;
                        MessageBox.Show(Cau_CommOpenError, Cau_title, Cau_btn, Cau_image);
                    }
                }
            }
            catch {
                // Any failure outside the per-line handling also closes the port, but without a
                // message.
                Serial_Close_Proc();
            }
        }

        //------------------------------------------
        // コマンド送信処理
        //------------------------------------------
        public void SerialCmdSend(string data) {
            try {
                if (serial.IsOpen) {
                    //デバッグコード
                    Deb_Add("TX->" + data);
                    //デバッグコード
                    send_command = data.Substring(0, 4); // コマンド切り出し
                    // WriteLine appends serial.NewLine, the CRLF set in Serial_Open_Proc; a write
                    // that exceeds the 500 ms WriteTimeout throws into the catch.
                    serial.WriteLine(data); //CRLF付加して送信
                }
            }
            catch {
                // ここのCatchに入ったらおかしな世界に迷い込んでいるので強制終了
                Serial_Close_Proc();

                string Cau_CommOpenError = "Cannot Open Comm Port.";
                string Cau_title = "Caution";
                MessageBoxButton Cau_btn = MessageBoxButton.OK;
                MessageBoxImage Cau_image = MessageBoxImage.Error;
                MessageBox.Show(Cau_CommOpenError, Cau_title, Cau_btn, Cau_image);
            }
        }

        //------------------------------------------
        // デバッグコード: the receive thread and the UI thread both add, so the list is locked and
        // keeps only the last MAX_DEB_COUNT lines.
        //------------------------------------------
        private void Deb_Add(string text) {
            lock (deb_strlist) {
                // Example: with 1000 lines held, adding one removes the oldest, so the count stays
                // at 1000.
                if (deb_strlist.Count >= MAX_DEB_COUNT) {
                    deb_strlist.RemoveAt(0);
                }
                deb_strlist.Add(text);
            }
        }

        //------------------------------------------
        // 受信データ書き込み処理
        //------------------------------------------
        private void WriteData(string text) {
            // The ListBox template's first visual child is a Border or other Decorator that holds
            // the ScrollViewer; it is looked up here so the list can be scrolled to its newest
            // row.
            ScrollViewer sv = new ScrollViewer();
            try {
                sv = (ScrollViewer)VisualTreeHelper.GetChild((Border)VisualTreeHelper.GetChild(listBox, 0), 0);
            }
            catch {
                sv = (ScrollViewer)VisualTreeHelper.GetChild((Decorator)VisualTreeHelper.GetChild(listBox, 0), 0);
            }

            // 受信データ解析
            uint HEX32 = uint.Parse(text.Substring(4, text.Length - 4), System.Globalization.NumberStyles.AllowHexSpecifier);
            // Same float decode as the RFPK case: the hex text after the command is reinterpreted
            // bit for bit as a float.
            byte[] result = System.BitConverter.GetBytes(HEX32);
            weight = System.BitConverter.ToSingle(result, 0);
            // Offsets are applied before the hold test, so peaks and bottoms are compared in
            // zeroed units.
            float temp_weight = weight - zero_adj_weight - rezero_weight; // ピークホールド判定用

            // Peak判定
            byte peak_disp;
            // Example in peak hold: readings 3.2, 5.0, 4.1 show 3.2, 5.0, 5.0. disp_weight starts
            // at -1 after a panel reset, so the hold begins from that value.
            if (Peak_Tgl == true) {
                peak_disp = 1; // ピーク
                if (disp_weight <= temp_weight) {
                    disp_weight = temp_weight;
                }
            }
            else if (Bottom_Tgl == true) {
                // Bottom hold mirrors peak hold: disp_weight only falls.
                peak_disp = 2; // ボトム
                if (disp_weight >= temp_weight) {
                    disp_weight = temp_weight;
                }
            }
            else {
                // No hold: the display follows each reading.
                peak_disp = 0; // 計測
                disp_weight = temp_weight;
            }

            // 値表示用文字列作成
            if (Decimal_Point.Text != null && int.Parse(Decimal_Point.Text) >= 0) {
                Disp_Data = string.Format("{0:f" + int.Parse(Decimal_Point.Text) + "}", (double)disp_weight); // ここで文字列を桁指定して作成しなおす
                Disp_Data += Unit;
                Disp_Data = Disp_Data.PadLeft(12);
            }
            else { // 手入力で桁数がはみ出していた場合の処理
                // A negative digit count falls back to one decimal and pads with zeros to 9
                // characters.
                Disp_Data = string.Format("{0:f1}", (double)disp_weight); // ここで文字列を桁指定して作成しなおす
                Disp_Data += Unit;
                Disp_Data = Disp_Data.PadLeft(9, '0');
            }

            // ロギング機能が無効なら処理終了
            if (Continuous_Logging_Tgl == false && Single_Logging_flg == false) {
                // The display update above runs for every reading; the rest only when continuous
                // logging is on or a single row was requested.
                return;
            }

            // 最大ログ数規制
            if (buf_data.Count >= MAX_LOG_COUNT) { // 規制をかけておかないとデータ数に応じて重くなる
                // With DataLimit unchecked rows keep being added past MAX_LOG_COUNT; with it
                // checked both logging modes stop and the message is queued to the UI thread.
                if (DataLimit.IsChecked == true) {
                    Continuous_Logging_Tgl = false;
                    Single_Logging_flg = false;
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        string Cau_SingleLogging = "The limit on the total number of data points has been reached.";
                        string Cau_title = "Caution";
                        MessageBoxButton Cau_btn = MessageBoxButton.OK;
                        MessageBoxImage Cau_image = MessageBoxImage.Error;
                        MessageBox.Show(Cau_SingleLogging, Cau_title, Cau_btn, Cau_image);
                    }));
                    return;
                }
            }

            // ログデータ保存先設定
            string List_Data = serial.PortName;

            // 重量データ
            if (Display_Data.IsChecked == true) {
                // Display mode logs disp_weight, so holds and RE ZERO apply, tagged D; measurement
                // mode logs the raw weight minus the Zero ADJ offset only, tagged M.
                List_Data += c_sep + string.Format("{0:f" + int.Parse(Decimal_Point.Text) + "}", disp_weight) + c_sep + Unit.Trim() + c_sep + "D";
            }
            else {
                List_Data += c_sep + string.Format("{0:f" + int.Parse(Decimal_Point.Text) + "}", (weight - zero_adj_weight)) + c_sep + Unit.Trim() + c_sep + "M";
            }

            // 日付データ
            if (Format_Date.IsChecked == true) {
                // Date and time use the current culture's short date and long time patterns, with
                // milliseconds appended as .fff.
                List_Data += c_sep + s_dt.ToString("d");
            }
            // 時間データ
            if (Format_Time.IsChecked == true) {
                // s_dt advances by d_interval after each row even when date and time are off; at
                // 50 rows per second consecutive rows are 20 ms apart.
                List_Data += c_sep + s_dt.ToString("T") + s_dt.ToString(".fff");
            }
            // 測定時刻データ
            s_dt += d_interval;

            // 管理番号データ
            if (Format_Seq.IsChecked == true) {
                // Full field order with every format on: port, weight, unit, D or M, date, time,
                // sequence number, then the hold and RE ZERO flags.
                List_Data += c_sep + Seq_No.ToString("d");
                Seq_No += 1;
            }

            // ピーク状態判定
            if (peak_disp == 1) {
                // P or B for the hold and T for RE ZERO are added only in display mode; under a
                // hold they share one field, such as PT, otherwise T is a field of its own.
                if (Display_Data.IsChecked == true) {
                    List_Data += c_sep + "P";
                }
                if ((RE_ZERO.IsChecked == true) && (Display_Data.IsChecked == true)) {
                    List_Data += "T";
                }
            }
            else if (peak_disp == 2) {
                if (Display_Data.IsChecked == true) {
                    List_Data += c_sep + "B";
                }
                if ((RE_ZERO.IsChecked == true) && (Display_Data.IsChecked == true)) {
                    List_Data += "T";
                }
            }
            else {
                if ((RE_ZERO.IsChecked == true) && (Display_Data.IsChecked == true)) {
                    List_Data += c_sep + "T";
                }
            }
            // WriteData is reached through Dispatcher.BeginInvoke, so the collection bound to
            // listBox is changed on the UI thread.
            buf_data.Add(List_Data);
            // ログデータが無い場合にデータ保存できないようにする
            save_enable = true;
            Sav_Clr_Btn_Enable = true;

            // 単発ログ 終了
            if (Single_Logging_flg == true) {
                // Single logging therefore takes exactly one row.
                Single_Logging_flg = false;
            }

            // 継続ログ ボタンの範囲指定による反転チェック
            if (Continuous_Logging_Tgl == true) {
                // リストの更新回数表示を減らし、処理時間短縮
                list_update_cnt++;
                // Example: 50 rows per second with list_update 5 scrolls ten times a second.
                if (list_update_cnt % list_update == 0) {
                    sv.ScrollToEnd();
                }

                // ログタイマー
                if (Logging_Timer_Enable == true) {
                    // Log_Time_Left counts rows, not seconds. It starts at seconds * rate_cnt + 1
                    // and logging stops when it reaches 1, after exactly seconds * rate_cnt rows.
                    Log_Time_Left -= 1;
                    // 残り時間を秒に切り捨てて、小数点以下の数値を取り除く（０となる場合は空白を表示すると同時にログ終了）
                    Logging_Time_Left_Disp = (Log_Time_Left - 1) / rate_cnt + 1;
                    if (Log_Time_Left == 1) {
                        Continuous_Logging_Tgl = false;
                    }
                }
            }
        }

        //------------------------------------------
        // 受信ログ UI部書き込み処理
        //------------------------------------------
        private void ReadWeightUI(string text) {
            Target_Version = text.Substring(4, 3);
            // RPRO set SN just before in the same start-up chain, so the version is appended once
            // per open.
            SN += " " + Target_Version;

            ((TabItem)tabControl.Items[1]).IsEnabled = true;
            // Enables the controls MainPanel_Initialize disabled, now that the device has answered
            // the whole info chain.
            Peak_Hold.IsEnabled = true;
            Bottom_Hold.IsEnabled = true;
            Single_Logging.IsEnabled = true;
            Continuous_Logging.IsEnabled = true;
            Format_Date.IsEnabled = true;
            Format_Time.IsEnabled = true;
            Format_Seq.IsEnabled = true;
            Display_Data.IsEnabled = true;
            Measurement_Data.IsEnabled = true;
            // After a save-triggered reopen, Re_Weighing_Info has already restored these controls,
            // so they are left alone once and the flag is cleared.
            if (file_save_flg == false) {
                Zero_ADJ.IsEnabled = true;
                Zero_ADJ_Clear.IsEnabled = true;
                RE_ZERO.IsEnabled = true;
                Max_Min_Enable = false;
            }
            file_save_flg = false;
            Logging_Timer_Enable = false;
        }

        //------------------------------------------
        // Main画面初期化
        //------------------------------------------
        private void MainPanel_Initialize() {
            // MI_Status brackets the reset so Window_Closed can wait for it to finish.
            MI_Status = true;
            // Clearing the selection and later copying it into pre_com_index leaves both at -1, so
            // any port chosen next counts as a change.
            Comm_Port_Names.SelectedIndex = -1;
            Continuous_Logging_Tgl = false;
            RE_ZERO.IsChecked = false;
            Peak_Tgl = false;
            Bottom_Tgl = false;
            Peak.Content = "";

            Zero_ADJ.IsEnabled = false;
            Zero_ADJ_Clear.IsEnabled = false;
            Peak_Hold.IsEnabled = false;
            Bottom_Hold.IsEnabled = false;
            Single_Logging.IsEnabled = false;
            Continuous_Logging.IsEnabled = false;
            RE_ZERO.IsEnabled = false;
            Format_Seq.IsEnabled = false;
            Format_Date.IsEnabled = false;
            Format_Time.IsEnabled = false;
            Display_Data.IsEnabled = false;
            Measurement_Data.IsEnabled = false;

            Peak.Visibility = Visibility.Hidden;
            RE_ZERO_Disp.Visibility = Visibility.Hidden;
            Recieve_Disp = false;

            pre_com_index = Comm_Port_Names.SelectedIndex;
            ((TabItem)tabControl.Items[1]).IsEnabled = false;

            Product = "";
            Capacity_Str = "";
            SN = "";

            // Offsets, hold value, sequence number and stop state return to their start values so
            // the next open begins from zero offsets.
            zero_adj_weight = 0;
            rezero_weight = 0;
            disp_weight = -1;
            Seq_No = 1;
            Stop_Mode = STOP_MODE_NOWAIT;
            MI_Status = false;
            Initialize_flg = false;
        }

        //------------------------------------------
        // 計測レンジ部書き込み
        //------------------------------------------
        private void Update_Capacity(string str) {
            // Example: capacity text 000500 with unit "  N" gives Capacity 500 and Capacity_Str
            // "500  N". Non-digit text throws into Recieve's catch and closes the port.
            Capacity = int.Parse(str);
            Capacity_Str = Capacity.ToString() + Unit;
        }

        //------------------------------------------
        // 重量計測開始(数値表示モード)
        //------------------------------------------
        private void Start_Read_Weight() {
            // Starts the numeric reading stream; each RCFM reply goes to WriteData through the
            // Dispatcher.
            SerialCmdSend("RCFM"); // 数値表示モードで初期化
        }

        //------------------------------------------
        // 重量計測停止(通信停止)
        //------------------------------------------
        private void Stop_Read_Weight(int mode) {
            // Set before sending so the STOP reply, which resets it, cannot arrive before the mode
            // is recorded.
            Stop_Mode = mode;
            SerialCmdSend("STOP"); // 通信停止
            // 通信停止確認(signalを受信して通信停止状態になるまで)
            for (int i = 0; i < STOP_TIMEOUT; i++) {
                if (Stop_Mode == STOP_MODE_NOWAIT) {
                    break; // STOP受信でSTOP_MODE_NOWAITになっていたら終了
                }
                Thread.Sleep(1);
            }
        }

        //------------------------------------------
        // 重量データ要求送信
        //------------------------------------------
        public void Read_Weight(bool peak, bool bottom) {
            // Peak takes priority over bottom; with neither, RFMV is sent.
            if (peak == true) {
                SerialCmdSend("RFPK");
            }
            else if (bottom == true) {
                SerialCmdSend("RFBT");
            }
            else {
                SerialCmdSend("RFMV");
            }
        }

        //------------------------------------------
        // 受信有りチェック操作
        //------------------------------------------
        // 受信タイムオーバー開始
        private void Rev_Check_Start() {
            // Starts only when idle, so a running countdown keeps its elapsed time.
            if (!rev_timer.Enabled) {
                rev_timer.Start();
            }
        }

        // 受信有りチェック終了(停止中等)
        private void Rev_Check_Stop() {
            if (rev_timer.Enabled) {
                rev_timer.Stop();
            }
        }

        // 受信有りチェックリセット
        private void Rev_Check_Reset() {
            // Stop then Start restarts the countdown at the full TimeOut, unlike Rev_Check_Start.
            rev_timer.Stop();
            rev_timer.Start();
        }

        //------------------------------------------
        // ボタン処理
        //------------------------------------------
        // Zero ADJ
        private void Zero_ADJ_Click(object sender, RoutedEventArgs e) {
            // Example: raw 2.5 becomes the zero, so a later raw 2.7 shows 0.2. RE ZERO is cleared
            // because its offset was taken against the old zero.
            zero_adj_weight = weight;
            rezero_weight = 0;
            RE_ZERO.IsChecked = false;
            RE_ZERO_Disp.Visibility = Visibility.Hidden;
        }

        // Zero ADJ Clear
        private void Zero_ADJ_Clear_Click(object sender, RoutedEventArgs e) {
            // With both offsets at zero, display and measurement values show the raw weight.
            zero_adj_weight = 0;
            rezero_weight = 0;
            RE_ZERO.IsChecked = false;
            RE_ZERO_Disp.Visibility = Visibility.Hidden;
        }

        //P eak Hold
        private void Peak_Hold_Click(object sender, RoutedEventArgs e) {
            // Peak and bottom hold exclude each other, and zeroing is locked while a hold is on so
            // the held value keeps one reference.
            if (Peak_Hold.IsChecked == true) {
                Bottom_Hold.IsChecked = false;
                Zero_ADJ.IsEnabled = false;
                Zero_ADJ_Clear.IsEnabled = false;
                RE_ZERO.IsEnabled = false;
                Peak.Content = "Peak";
            }
            else {
                // Zero ADJ stays disabled while continuous logging runs, matching what
                // Continuous_Logging_Checked set.
                RE_ZERO.IsEnabled = true;
                Peak.Content = "";
                if (Continuous_Logging_Tgl == false) {
                    Zero_ADJ.IsEnabled = true;
                    Zero_ADJ_Clear.IsEnabled = true;
                }
            }
        }

        // Bottom Hold
        private void Bottom_Hold_Click(object sender, RoutedEventArgs e) {
            // Same as Peak_Hold_Click with the roles of peak and bottom swapped.
            if (Bottom_Hold.IsChecked == true) {
                Peak_Hold.IsChecked = false;
                Zero_ADJ.IsEnabled = false;
                Zero_ADJ_Clear.IsEnabled = false;
                RE_ZERO.IsEnabled = false;
                Peak.Content = "Bottom";
            }
            else {
                RE_ZERO.IsEnabled = true;
                Peak.Content = "";
                if (Continuous_Logging_Tgl == false) {
                    Zero_ADJ.IsEnabled = true;
                    Zero_ADJ_Clear.IsEnabled = true;
                }
            }
        }

        // COMポートのキーボード操作の無効化
        private void Comm_Port_Names_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            // The port can then change only through the drop-down, whose close event opens it.
            e.Handled = true;
        }

        // COMポートのマウスホイール操作の無効化
        private void Comm_Port_Names_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            e.Handled = true;
        }

        // Single Logging
        private void Single_Logging_Click(object sender, RoutedEventArgs e) {
            // Finds the list's ScrollViewer the same way as WriteData.
            ScrollViewer sv = new ScrollViewer();
            try {
                sv = (ScrollViewer)VisualTreeHelper.GetChild((Border)VisualTreeHelper.GetChild(listBox, 0), 0);
            }
            catch {
                sv = (ScrollViewer)VisualTreeHelper.GetChild((Decorator)VisualTreeHelper.GetChild(listBox, 0), 0);
            }
            sv.ScrollToEnd();
            // The single row is stamped with the click time.
            s_dt = DateTime.Now;
            // WriteData adds one row on the next RCFM reading and clears the flag.
            Single_Logging_flg = true;
            Rev_Check_Reset();
        }

        // Conttinuous Logging
        private void Continuous_Logging_Checked(object sender, RoutedEventArgs e) {

            // 最大ログ数規制
            if (buf_data.Count >= MAX_LOG_COUNT) { // 規制をかけておかないとデータ数に応じて重くなる
                // Set so the Unchecked handler, if it runs for this refusal, only clears the flag
                // and leaves the device streaming.
                NO_PKBT_flg = true;
                Continuous_Logging_Tgl = false;
                string Cau_SingleLogging = "The limit on the total number of data points has been reached.";
                string Cau_title = "Caution";
                MessageBoxButton Cau_btn = MessageBoxButton.OK;
                MessageBoxImage Cau_image = MessageBoxImage.Error;
                MessageBox.Show(Cau_SingleLogging, Cau_title, Cau_btn, Cau_image);
                return;
            }

            // Single logging and zeroing are locked while continuous logging runs.
            Single_Logging.IsEnabled = false;
            Zero_ADJ.IsEnabled = false;
            Zero_ADJ_Clear.IsEnabled = false;
            Max_Min_Enable = false;

            // ログ記録設定レート読み出し
            try {
                switch (Output_Rate.SelectedIndex) {
                    // Example: index 2 logs 50 rows per second, stamped 20 ms apart.
                    case 0: rate_cnt = 1;                                 d_interval = TimeSpan.FromMilliseconds(1000); break;
                    case 1: rate_cnt = 10;                                d_interval = TimeSpan.FromMilliseconds(100);  break;
                    // rate_cnt is the number of rows per second for each Output_Rate entry, and
                    // d_interval is the time step between rows.
                    case 2: rate_cnt = 50;                                d_interval = TimeSpan.FromMilliseconds(20);   break;
                    case 3: rate_cnt = 100;                               d_interval = TimeSpan.FromMilliseconds(10);   break;
                    // An unknown index logs one row per second but leaves d_interval at its
                    // previous value.
                    default: rate_cnt = 1;                                                      break;
                }

                // list_update is rows between scrolls: index 0 scrolls once a second, 1 ten times,
                // 2 fifty, 3 a hundred, capped by rate_cnt. Example: rate_cnt 10 with index 2
                // gives 0, which is raised to 1 below.
                switch (List_Update_Rate.SelectedIndex) {
                    case 0: list_update = rate_cnt / 1;                   break;
                    case 1: list_update = rate_cnt / 10;                  break;
                    case 2: list_update = rate_cnt / 50;                  break;
                    case 3: list_update = rate_cnt / 100;                 break;
                    default: list_update = 1;                             break;
                }
                if (list_update <= 0) {
                    list_update = 1;
                }

                // Example: timer 3 at 10 rows per second gives 31, shown as (31 - 1) / 10 = 3
                // seconds. A timer of 0 gives 1, which leaves timed logging off.
                Log_Time_Left = int.Parse(Continuous_Logging_Timer.Text) * rate_cnt + 1; //タイマー記録数取得
                Logging_Time_Left_Disp = (Log_Time_Left - 1) / rate_cnt;
                list_update_cnt = 0;
            }
            catch {
                // Unreadable timer text turns timed logging off.
                Log_Time_Left = 0;
            }
            if (Log_Time_Left > 1) {
                Logging_Timer_Enable = true;
            }
            else {
                Logging_Timer_Enable = false;
            }

            // Timestamps start at the current second with its milliseconds removed and then step
            // by d_interval.
            s_dt = DateTime.Now - TimeSpan.FromMilliseconds(DateTime.Now.Millisecond);
            ((TabItem)tabControl.Items[1]).IsEnabled = false;

            // 通信停止
            Stop_Read_Weight(STOP_MODE_CONTLOG);
            // The stream is halted and the timeout stopped before RFPK, whose reply chain RFPK,
            // RFBT, RCFM restarts both.
            Rev_Check_Stop();
            // 初回データ読込起動
            SerialCmdSend("RFPK");
        }

        /// <summary>
        /// Stops streaming, refreshes peak and bottom through the RFPK chain, and unlocks what
        /// Continuous_Logging_Checked locked; zeroing comes back only if no hold is on.
        /// </summary>
        private void Continuous_Logging_Unchecked(object sender, RoutedEventArgs e) {
            ScrollViewer sv = new ScrollViewer();
            try {
                sv = (ScrollViewer)VisualTreeHelper.GetChild((Border)VisualTreeHelper.GetChild(listBox, 0), 0);
            }
            catch {
                sv = (ScrollViewer)VisualTreeHelper.GetChild((Decorator)VisualTreeHelper.GetChild(listBox, 0), 0);
            }
            // データ数オーバー解除した場合の通信継続防止
            if (NO_PKBT_flg == true) {
                // A refused start never stopped the device, so there is nothing to undo.
                NO_PKBT_flg = false;
            }
            else {
                Stop_Read_Weight(STOP_MODE_CONTLOG);
                Rev_Check_Stop();
                sv.ScrollToEnd();
                SerialCmdSend("RFPK");
                Single_Logging.IsEnabled = true;
                Logging_Timer_Enable = false;
                Max_Min_Enable = true;
                if (Peak_Tgl == false && Bottom_Tgl == false) {
                    Zero_ADJ.IsEnabled = true;
                    Zero_ADJ_Clear.IsEnabled = true;
                }
                ((TabItem)tabControl.Items[1]).IsEnabled = true;
            }
        }

        // RE ZERO
        private void RE_ZERO_Click(object sender, RoutedEventArgs e) {
            if (RE_ZERO.IsChecked == true) {
                // The current zeroed value becomes the new reference. Example: zero offset 1.0 and
                // raw 4.0 give 3.0, so a raw 4.5 then shows 0.5 in display mode.
                rezero_weight = weight - zero_adj_weight;
                RE_ZERO_Disp.Visibility = Visibility.Visible;
            }
            else {
                rezero_weight = 0;
                RE_ZERO_Disp.Visibility = Visibility.Hidden;
            }
        }

        // Format_Seq CheckBox
        private void Format_Seq_Checked(object sender, RoutedEventArgs e) {
            Seq_No = 1; // Seq_No. Initialize
        }
        // Clear
        private void Clear_Click(object sender, RoutedEventArgs e) {
            Check_Log_Clear();
        }

        /// <summary>
        /// Returns 1 when the user declines to discard unsaved rows and 0 otherwise; an empty log
        /// returns 0 without asking, and already saved rows are cleared without asking.
        /// </summary>
        private int Check_Log_Clear()
        {
            if (buf_data.Count > 0)
            {
                // 保存してないデータを消す場合に聞く処理
                if (save_enable == true)
                {
                    string Cau_Log = "Are you sure you want to clear this data?";
                    string Cau_title = "Confirm";
                    MessageBoxButton Cau_btn = MessageBoxButton.YesNo;
                    MessageBoxImage Cau_image = MessageBoxImage.Exclamation;
                    // はい押下せず終了する場合はキャンセル
                    if (MessageBoxResult.No == MessageBox.Show(Cau_Log, Cau_title, Cau_btn, Cau_image))
                    {
                        return 1;
                    }
                }
                // Clearing also restarts the sequence at 1 and disables Save and Clear until a new
                // row arrives.
                Sav_Clr_Btn_Enable = false;
                buf_data.Clear(); // ログデータ消去
                Seq_No = 1;
            }
            return 0;
        }

        // Save
        private void Save_Click(object sender, RoutedEventArgs e) {
            // The port is closed for the whole save through Latch_Weighing_Info and reopened with
            // Re_Weighing_Info once the file is written.
            System.Windows.Forms.SaveFileDialog sfd
                        = new System.Windows.Forms.SaveFileDialog();

            // デフォルトのファイル名を指定
            string d_Filename = this.Header_of_File_Name.Text + "-" + System.DateTime.Now.ToString("yyyyMMddHHmmss");
            sfd.FileName = d_Filename;
            // 保存フォルダを初期フォルダにしておく
            sfd.InitialDirectory = Save_Folder_Path;
            // Above MAX_LOG_COUNT rows only CSV is offered; otherwise the last used filter is
            // preselected.
            if (buf_data.Count > MAX_LOG_COUNT) {
                sfd.Filter = ".csv|*.csv";
                sfd.FilterIndex = 0;
            }
            else {
                sfd.Filter = ".csv|*.csv" + "|.xlsx|*.xlsx";
                sfd.FilterIndex = FileFilterIndex;
            }
            sfd.AddExtension = true;

            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                Sav_Clr_Btn_Enable = false;
                // Snapshots the panel and closes the port, which resets the panel, before anything
                // is written.
                Latch_Weighing_Info();
                // A failed save sets this back to true, so the log still counts as unsaved.
                save_enable = false; // 保存済み
                // FilterIndex is one-based: 1 is CSV, 2 is xlsx.
                if (sfd.FilterIndex == 1) {
                    // Runs inline on the UI thread, so the CSV is written and the port reopened
                    // before this handler returns.
                    this.Dispatcher.Invoke(new Action(() => {
                        try {
                            using (Stream Stream = sfd.OpenFile()) {
                                if (Stream != null) {
                                    StreamWriter s = new StreamWriter(Stream);
                                    for (int i = 0; i < buf_data.Count; i++) {
                                        // Each row is written as stored, ending with CRLF.
                                        s.Write(buf_data[i].ToString() + "\r\n");
                                    }
                                    s.Close();
                                    Stream.Close();
                                }
                            }
                        }
                        catch {
                            Save_Error();
                        }
                        this.Dispatcher.Invoke(new Action(() => {
                            Sav_Clr_Btn_Enable = true;
                            Re_Weighing_Info();
                        }));
                    }));
                }
                else {
                    // The xlsx writer runs on a background task and reopens the port itself when
                    // done, so the lines below run before it finishes.
                    Output_Xlsx_File(buf_data, sfd.FileName);
                }
                // The next save starts in this folder with this filter.
                Save_Folder_Path = string.Copy(Path.GetDirectoryName(sfd.FileName));
                FileFilterIndex = sfd.FilterIndex;
            }
            // Reset even when the dialog is cancelled.
            Seq_No = 1;
        }

        // DigitalFilter キーボード操作無効化
        private void Digital_Filter_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            e.Handled = true;
        }

        // DigitalFilter マウスホイール操作無効化
        private void Digital_Filter_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            e.Handled = true;
        }

        /// <summary>
        /// Each line is key:value; a missing key keeps the value Setting_Initialize set, and an
        /// unreadable value falls back to that key's own default.
        /// </summary>
        private void Read_Setting_File() {
            //------------------------------------------
            // 設定ファイル読込
            //------------------------------------------            
            // 設定初期値
            Setting_Initialize();
            // 設定ファイルを開く
            try {
                // A relative name, so the file is looked up in the current working directory and
                // read in the system ANSI code page.
                string[] bufline = File.ReadAllLines(setting_file, System.Text.Encoding.Default);
                for (int i = 0; i < bufline.Length; i++) {
                    if (bufline[i].StartsWith("DecimalPointPosition:")) {
                        try {
                            Decimal_Point.SelectedIndex = int.Parse(bufline[i].Substring("DecimalPointPosition:".Length));
                        }
                        catch {
                            Decimal_Point.SelectedIndex = 1;
                        }
                    }
                    else if (bufline[i].StartsWith("HeaderofFileName:")) {
                        try {
                            this.Header_of_File_Name.Text = string.Copy(bufline[i].Substring("HeaderofFileName:".Length));
                        }
                        catch {
                            this.Header_of_File_Name.Text = "WinCT-DLC";
                        }
                    }
                    else if (bufline[i].StartsWith("LoggingFileLocation:")) {
                        try {
                            this.Save_Folder_Path = string.Copy(bufline[i].Substring("LoggingFileLocation:".Length));
                        }
                        catch {
                            this.Save_Folder_Path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); // デスクトップを初期フォルダにしておく
                        }
                    }
                    else if (bufline[i].StartsWith("ContinuousLoggingTimer:")) {
                        try {
                            this.Continuous_Logging_Timer.Text = string.Copy(bufline[i].Substring("ContinuousLoggingTimer:".Length));
                        }
                        catch {
                            this.Continuous_Logging_Timer.Text = "0";
                        }
                    }
                    else if (bufline[i].StartsWith("ListUpdateRate:")) {
                        try {
                            List_Update_Rate.SelectedIndex = int.Parse(bufline[i].Substring("ListUpdateRate:".Length));
                        }
                        catch {
                            List_Update_Rate.SelectedIndex = 1;
                        }
                    }
                    else if (bufline[i].StartsWith("TimeOut:")) {
                        try {
                            // TimeOut, FileFilterIndex and FileDivCnt are not touched by
                            // Setting_Initialize, so without a line they keep their field
                            // initializers.
                            TimeOut = int.Parse(bufline[i].Substring("TimeOut:".Length));
                        }
                        catch {
                            TimeOut = DefaultTimeOut;
                        }
                    }
                    else if (bufline[i].StartsWith("DataLimit:")) {
                        try {
                            int DataLimit_Set = int.Parse(bufline[i].Substring("DataLimit:".Length));
                            if (DataLimit_Set == 1) {
                                DataLimit.IsChecked = true;
                            }
                            else {
                                DataLimit.IsChecked = false;
                            }
                        }
                        catch {
                            DataLimit.IsChecked = false;
                        }
                    }
                    else if (bufline[i].StartsWith("FileFilterIndex:")) {
                        try {
                            FileFilterIndex = int.Parse(bufline[i].Substring("FileFilterIndex:".Length));
                        }
                        catch {
                            FileFilterIndex = DEFAULT_FILE_FILTER_INDEX;
                        }
                    }
                    else if (bufline[i].StartsWith("FileDiveCount:")) {
                        try {
                            FileDivCnt = int.Parse(bufline[i].Substring("FileDiveCount:".Length));
                        }
                        catch {
                            FileDivCnt = DEFAULT_FILE_DIVE_COUNT;
                        }
                    }
                }
            }
            catch (Exception) // ファイルなし or 読み込めないファイルの場合
            {
                // A missing or unreadable file restores the panel defaults, also undoing lines
                // applied before the failure.
                Setting_Initialize();
            }
        }

        /// <summary>
        /// Resets the user-editable settings; the Initialize button calls it too. DataLimit is on
        /// by default.
        /// </summary>
        private void Setting_Initialize() {
            Decimal_Point.SelectedIndex = 1; // Decimal Point 初期値
            Continuous_Logging_Timer.Text = "0"; // Continuous Logging Timer 初期値
            Header_of_File_Name.Text = "WinCT-DLC"; // Header of File Name 初期値
            List_Update_Rate.SelectedIndex = 1;
            Save_Folder_Path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); // デスクトップを初期フォルダにしておく
            DataLimit.IsChecked = true;
        }

        //------------------------------------------
        // ウインドウ操作イベント
        // ※この↓に書かないとクローズしない
        //------------------------------------------
        // ウィンストウクローズ時の処理
        private void Window_Closed(object sender, EventArgs e) {
            // Closing the port first stops streaming and the timer before the settings are
            // written.
            if (serial.IsOpen) {
                Serial_Close_Proc(); // 強制終了
            }

            // 最新の設定保存
            if (File.Exists(setting_file)) {
                try {
                    // The StreamWriter below overwrites in any case, so a failed delete only shows
                    // a message.
                    File.Delete(setting_file);
                }
                catch {
                    string Cau_SetNG = "Failed to output the setting file.";
                    string Cau_title = "Coution";
                    MessageBoxButton Cau_btn = MessageBoxButton.OK;
                    MessageBoxImage Cau_image = MessageBoxImage.Error;
                    MessageBox.Show(Cau_SetNG, Cau_title, Cau_btn, Cau_image);
                }

            }

            // Writes the same keys Read_Setting_File reads.
            StreamWriter Device_Setting_File = new StreamWriter(setting_file, false, System.Text.Encoding.Default); // false:上書き（毎回新規に書き込む）
            Device_Setting_File.WriteLine("DecimalPointPosition:" + Decimal_Point.SelectedIndex.ToString("d"));
            Device_Setting_File.WriteLine("ContinuousLoggingTimer:" + Continuous_Logging_Timer.Text);
            Device_Setting_File.WriteLine("HeaderofFileName:" + Header_of_File_Name.Text);
            Device_Setting_File.WriteLine("LoggingFileLocation:" + Save_Folder_Path);
            Device_Setting_File.WriteLine("ListUpdateRate:" + List_Update_Rate.SelectedIndex.ToString("d"));
            Device_Setting_File.WriteLine("TimeOut:" + TimeOut.ToString("d"));
            Device_Setting_File.Write("DataLimit:");
            if (DataLimit.IsChecked == true) {
                Device_Setting_File.WriteLine("1");
            }
            else {
                Device_Setting_File.WriteLine("0");
            }
            Device_Setting_File.WriteLine("FileFilterIndex:" + FileFilterIndex.ToString("d"));
            Device_Setting_File.WriteLine("FileDiveCount:" + FileDivCnt.ToString("d"));
            Device_Setting_File.Close();
            while (MI_Status) {
                Thread.Sleep(1);
            };
        }

        // タイマー数変更時処理
        private void Continuous_Logging_Timer_TextChanged(object sender, TextChangedEventArgs e) {
            // Accepts up to five ASCII digits, so at most 99999 seconds; anything else puts back
            // the last accepted text with the caret at the end. Restoring Text raises this event
            // again with that old text, which passes.
            string temp = Continuous_Logging_Timer.Text;
            if (Continuous_Logging_Timer.Text.Length > 5) {
                Continuous_Logging_Timer.Text = pre_contlog_timer;
                Continuous_Logging_Timer.Select(Continuous_Logging_Timer.Text.Length, 0);
                return;
            }
            for (int i = 0; i < Continuous_Logging_Timer.Text.Length; i++) {
                if ('0' > temp[i] || '9' < temp[i]) {
                    Continuous_Logging_Timer.Text = pre_contlog_timer;
                    Continuous_Logging_Timer.Select(Continuous_Logging_Timer.Text.Length, 0);
                    return;
                }
            }
            // An empty box is accepted here; LostFocus turns it into 0.
            pre_contlog_timer = temp;
        }

        // Header of File Name 
        // フォーカス取得時
        private void Header_of_File_Name_GotFocus(object sender, RoutedEventArgs e) {
            // The text before editing is the fallback for a rejected change.
            pre_lfl_text = Header_of_File_Name.Text;
        }
        // テキスト編集完了時
        private void Header_of_File_Name_TextChanged(object sender, TextChangedEventArgs e) {
            // Setting Text below raises TextChanged again; the flag makes that nested call return
            // at once.
            if (lfl_text_flg == true) {
                return;
            }
            lfl_text_flg = true;
            string temp = Header_of_File_Name.Text;

            // Names longer than 200 characters are reverted and a tooltip appears under the box.
            if (Header_of_File_Name.Text.Length > 200) {
                Header_of_File_Name.Text = pre_lfl_text;
                Header_of_File_Name.Select(Header_of_File_Name.Text.Length, 0);
                
                tooltip.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                tooltip.PlacementTarget = Header_of_File_Name;
                tooltip.HorizontalOffset = Header_of_File_Name.Width / 2;
                tooltip.VerticalOffset = Header_of_File_Name.Height + 5;
                tooltip.Content = "The file name must be less than 200 characters.";
                tooltip.StaysOpen = true;
                if (tooltip.IsOpen == false) {
                    tooltip.IsOpen = true;
                }

                lfl_text_flg = false;
                return;
            }
            else {
                // The rejected characters are those Windows does not allow in file names.
                for (int i = 0; i < Header_of_File_Name.Text.Length; i++) {
                    if ('\\' == temp[i] || '/' == temp[i] || ':' == temp[i] || '*' == temp[i] || '?' == temp[i] ||
                        '\"' == temp[i] || '<' == temp[i] || '>' == temp[i] || '|' == temp[i]) {
                        Header_of_File_Name.Text = pre_lfl_text;
                        Header_of_File_Name.Select(Header_of_File_Name.Text.Length, 0);

                        tooltip.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                        tooltip.PlacementTarget = Header_of_File_Name;
                        tooltip.HorizontalOffset = Header_of_File_Name.Width / 2;
                        tooltip.VerticalOffset = Header_of_File_Name.Height + 5;
                        tooltip.Content = "A file name cannot contain any of the following characters;\r\n \\ / : * ? \" < > | ";
                        tooltip.StaysOpen = true;
                        if (tooltip.IsOpen == false) {
                            tooltip.IsOpen = true;
                        }

                        lfl_text_flg = false;
                        return;
                    }
                }
                // A valid name hides any earlier warning.
                tooltip.IsOpen = false;
            }
            pre_lfl_text = temp;
            lfl_text_flg = false;
        }       

        private void Header_of_File_Name_LostFocus(object sender, RoutedEventArgs e) {
            if(tooltip.IsOpen == true) {
                tooltip.IsOpen = false;
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e) {
            fbd.Description = "Please select save folder.";


            //ダイアログを表示する
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                Save_Folder_Path = fbd.SelectedPath;
            }
        }

        private void Initialize_Click(object sender, RoutedEventArgs e) {
            Setting_Initialize();
        }

        /// <summary>
        /// Confirms exit, then lets Check_Log_Clear keep unsaved rows; either refusal cancels the
        /// close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // 終了確認
            string Cau_conf = "Are you sure you want to exit?";
            string Cau_title = "Confirm";
            MessageBoxButton Cau_btn = MessageBoxButton.YesNo;
            MessageBoxImage Cau_image = MessageBoxImage.Exclamation;
            if (MessageBoxResult.No == MessageBox.Show(Cau_conf, Cau_title, Cau_btn, Cau_image)) {
                e.Cancel = true;
                return;
            }

            // 保存してないデータを消す場合に聞く処理
            if (Check_Log_Clear() != 0) {
                e.Cancel = true;
                return;
            }
        }

        private void Continuous_Logging_Timer_LostFocus(object sender, RoutedEventArgs e) {
            if(Continuous_Logging_Timer.Text == "") {
                Continuous_Logging_Timer.Text = "0";
            }
        }

        /// <summary>
        /// Hides the control column by giving it zero width; unchecking restores 250 pixels.
        /// </summary>
        private void Ctrl_Panel_Expand_Checked(object sender, RoutedEventArgs e) {
            Tab1Grid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Pixel);
        }

        private void Ctrl_Panel_Expand_Unchecked(object sender, RoutedEventArgs e) {
            Tab1Grid.ColumnDefinitions[1].Width = new GridLength(250, GridUnitType.Pixel);
        }

        /// <summary>
        /// The log row gets no star share to hide it and one share to show it.
        /// </summary>
        private void Log_Panel_Expand_Checked(object sender, RoutedEventArgs e) {
            LeftPanelGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Star);
        }

        private void Log_Panel_Expand_Unchecked(object sender, RoutedEventArgs e) {
            LeftPanelGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
        }

        private void Output_Rate_SelectionChanged(object sender, SelectionChangedEventArgs e) {

        }

        private void Output_Rate_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            e.Handled = true;
        }

        // Output Rate マウスホイール無効化
        private void Output_Rate_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            e.Handled = true; // 無効化
        }

        /// <summary>
        /// Example: Filter 8 sends SDGF08. Stop_Read_Weight halts the stream first; the SDGF reply
        /// restarts it and the timeout.
        /// </summary>
        private void Digital_Filter_DropDownClosed(object sender, EventArgs e) {
            if (Filter >= 0) {
                Stop_Read_Weight(STOP_MODE_CHANGERATE); // 通信停止
                Rev_Check_Stop();
                SerialCmdSend("SDGF" + Filter.ToString("d2")); // 設定変更 通信再開
            }
        }

        /// <summary>
        /// Example: Rate 2 sends SSMR03, turning the zero-based Rate back into the device's
        /// one-based value.
        /// </summary>
        private void Output_Rate_DropDownClosed(object sender, EventArgs e) {
            if (Rate >= 0) {
                Stop_Read_Weight(STOP_MODE_CHANGERATE); // 通信停止
                Rev_Check_Stop();
                SerialCmdSend("SSMR" + (Rate + 1).ToString("D2")); // 設定変更 通信再開
            }
        }

        // xlsx出力処理
        private async void Output_Xlsx_File(ObservableCollection<string> data, string file_path) {
            // Runs off the UI thread; Sav_Clr_Btn_Enable is set from there and Re_Weighing_Info is
            // run on the UI thread through Invoke.
            Task save_task = Task.Run(() =>
            {

                int temp = 0;
                int writed = 0;
                int div_num;
                // With more rows than FileDivCnt, files get suffixes -1, -2 and so on, inserted
                // before the five-character .xlsx. Example: 700000 rows at 300000 per file give
                // name-1, name-2 and name-3, the last holding 100000 rows.
                if (buf_data.Count > FileDivCnt) {
                    div_num = 1;
                }
                else {
                    div_num = 0;
                }
                // Runs at least once, so an empty log still saves a workbook with an empty sheet.
                do {
                    using (var workbook = new XLWorkbook(XLEventTracking.Disabled)) {
                        { var workSheet = workbook.Worksheets.Add("Sheet1");
                            int i;
                            // i is the worksheet row, restarting at 1 in each file; writed is the
                            // position in buf_data across all files.
                            for (i = 1; i <= FileDivCnt && writed < buf_data.Count; i++) {
                                int cell_cnt = 0;
                                int dec_pos;
                                int next_pos;
                                string temp_str = string.Copy(buf_data[writed]);
                                bool flg = true;
                                while (flg) {
                                    IXLCell cell;
                                    // Each field up to the next separator goes into the next cell,
                                    // and the text after the last separator ends the row; c_sep is
                                    // one character, so the next field starts at dec_pos + 1.
                                    dec_pos = temp_str.IndexOf(c_sep);
                                    if (dec_pos >= 0) {
                                        cell = workSheet.Cell(i, cell_cnt + 1);
                                        cell.Value = temp_str.Substring(0, dec_pos);
                                        cell_cnt++;
                                        next_pos = dec_pos + 1;
                                        temp_str = temp_str.Substring(next_pos);
                                    }
                                    else {
                                        cell = workSheet.Cell(i, cell_cnt + 1);
                                        cell.Value = temp_str;
                                        flg = false;
                                    }
                                    // Cells that ClosedXML types as TimeSpan get a format that
                                    // keeps the milliseconds visible.
                                    switch (cell.DataType) {
                                        case XLDataType.TimeSpan:
                                            cell.Style.NumberFormat.SetFormat("hh:mm:ss.000");
                                            break;
                                        case XLDataType.Text:
                                        case XLDataType.Number:
                                        case XLDataType.Boolean:
                                        case XLDataType.DateTime:
                                            break;
                                    }

                                }
                                writed++;
                            }
                            if (div_num > 0) {
                                workbook.SaveAs(file_path.Insert(file_path.Length - 5, "-" + div_num.ToString("d")));
                                div_num++;
                            }
                            else {
                                workbook.SaveAs(file_path);
                            }
                        }
                    }
                    // temp counts rows planned so far; the loop ends once it reaches the row
                    // count.
                    temp += FileDivCnt;
                } while (temp < buf_data.Count);
                Sav_Clr_Btn_Enable = true;
                this.Dispatcher.Invoke(new Action(() => {
                    Re_Weighing_Info();
                }));
            });
            // A failed save must not end the program: the error is shown and the port is reopened
            // here on the UI thread.
            try {
                await save_task;
            }
            catch {
                Save_Error();
                Sav_Clr_Btn_Enable = true;
                Re_Weighing_Info();
            }
        }

        // 保存失敗
        private void Save_Error() {
            // Marks the log unsaved again so clearing or closing asks first.
            save_enable = true; // 未保存
            string Cau_SaveError = "File Save Error.";
            string Cau_title = "Caution";
            MessageBoxButton Cau_btn = MessageBoxButton.OK;
            MessageBoxImage Cau_image = MessageBoxImage.Error;
            MessageBox.Show(Cau_SaveError, Cau_title, Cau_btn, Cau_image);
        }

        // 一時停止時の保存カウンタ
        private void Latch_Weighing_Info() {
            // Saves what the panel reset in Serial_Close_Proc will wipe, then closes the port, so
            // no reading arrives while the log is written.
            file_save_flg = true;
            pre_com_idx = Comm_Port_Names.SelectedIndex;
            // The port list stays locked until Re_Weighing_Info.
            Comm_Port_Names.IsEnabled = false;
            pre_zero_adj_enable = Zero_ADJ.IsEnabled;
            pre_zero_adj_clear_enable = Zero_ADJ_Clear.IsEnabled;
            pre_ReZero = RE_ZERO.IsChecked;
            pre_rezero_enable = RE_ZERO.IsEnabled;
            pre_Peak_Tgl = Peak_Tgl;
            pre_Bottom_Tgl = Bottom_Tgl;
            pre_zero_adj_weight = zero_adj_weight;
            pre_rezero_weight = rezero_weight;
            pre_disp_weight = disp_weight;
            pre_peak_visibility = Peak.Visibility;
            pre_peak_content = Peak.Content;
            pre_re_zero_disp = RE_ZERO_Disp.Visibility;
            pre_max_min_enable = Max_Min_Enable;
            pre_st_pkweight = St_PkWeight;
            pre_st_bmweight = St_BmWeight;
            Serial_Close_Proc();
        }
        // 一時停止時の保存カウンタ
        private void Re_Weighing_Info() {
            // The index goes back first because Serial_Open_Proc opens whatever Comm_Port_Names
            // shows; the info chain then runs again, and file_save_flg keeps ReadWeightUI from
            // overriding the controls restored here.
            Comm_Port_Names.SelectedIndex = pre_com_idx;
            Serial_Open_Proc();
            Comm_Port_Names.IsEnabled = true;
            Zero_ADJ.IsEnabled = pre_zero_adj_enable;
            Zero_ADJ_Clear.IsEnabled = pre_zero_adj_clear_enable;
            // Offsets and holds return, so a zero or hold set before the save still applies to new
            // readings.
            RE_ZERO.IsChecked = pre_ReZero;
            RE_ZERO.IsEnabled = pre_rezero_enable;
            Peak_Tgl = pre_Peak_Tgl;
            Bottom_Tgl = pre_Bottom_Tgl;
            zero_adj_weight = pre_zero_adj_weight;
            rezero_weight = pre_rezero_weight;
            disp_weight = pre_disp_weight;
            Peak.Visibility = pre_peak_visibility;
            Peak.Content = pre_peak_content;
            RE_ZERO_Disp.Visibility = pre_re_zero_disp;
            Max_Min_Enable = pre_max_min_enable;
            St_PkWeight = pre_st_pkweight;
            St_BmWeight = pre_st_bmweight;
        }
    }
}
