using System;
using System.ComponentModel;
using System.Resources;

namespace BSL_USB_GUI {

    public class Firmware : System.Windows.Forms.Form {

        private System.ComponentModel.Container components = null;

        public Firmware() {
        }
        private void ReleaseComponents() {
            if (components != null) {
                components.Dispose();
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing) {
            if (disposing) {
                try {
                    ReleaseComponents();
                } finally {
                    base.Dispose(true);
                }
            } else {
                base.Dispose(false);
            }
        }

    }

    public partial class DownloadView : System.Windows.Forms.Form {

        //These are the Windows device change messages
        const int USBmsg_Arrival = 0x8000;
        const int USBmsg_RemoveComplete = 0x8004;
        const int USBmsg_DeviceChange = 0x0219;

        protected static string myDeviceIndex = "0";
        protected static string myVID;
        protected static string myPID;
        protected static uint numberOfUSBDevicesConnected = 0;
        protected static uint startProgramTime;
        protected static uint stopProgramTime;
        protected static bool scanDeviceAgain = false;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        protected static uint totalProgramTime;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.RadioButton radioButton1;
        private System.Windows.Forms.RadioButton radioButton4;
        private System.Windows.Forms.Button btnUpgrade;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.TextBox filenameTextBox;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.OpenFileDialog openFileDialogBrowse;
        private System.Windows.Forms.TextBox statusBox;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.ComponentModel.BackgroundWorker backgroundWorkerCheckDevice;
        private System.Windows.Forms.Label labelNumOfDevices;
        private System.ComponentModel.Container components = null;

        public DownloadView() {
            InitializeComponent();
            InitializeVidPidFirmware();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Firmware));
            string defaultFwVersion = resources.GetString("DEFAULT_FW_VERSION");
            radioButton1.Text = "Default Firmware version (v" + defaultFwVersion + ")";
            System.Reflection.AssemblyName assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            this.Text = this.Text + assemblyName.Version.Major + "." + assemblyName.Version.Minor + "." + assemblyName.Version.Build;
            InitializeBackgroundWorker();
        }

        #region HID

        private unsafe byte RegisterUSBDevice(void* hWnd)
        {
            return BSL_RegisterUSBDeviceNotification(hWnd);
        }

        private byte UnRegisterUSBDevice()
        {
            return BSL_UnRegisterUSBDeviceNotification();
        }

        private void ReleaseResources() {
            UnRegisterUSBDevice();
            if (components != null) {
                components.Dispose();
            }
        }

        #endregion

        unsafe private void StringToChar(string str,byte* character)
        {
            for (int i = 0; i < str.Length; i++)
            {
                character[i] = (byte)(str[i]);
            }
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadView));
            this.btnClose = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.filenameTextBox = new System.Windows.Forms.TextBox();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton4 = new System.Windows.Forms.RadioButton();
            this.btnUpgrade = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.openFileDialogBrowse = new System.Windows.Forms.OpenFileDialog();
            this.statusBox = new System.Windows.Forms.TextBox();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerCheckDevice = new System.ComponentModel.BackgroundWorker();
            this.labelNumOfDevices = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(343, 366);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 30);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "&Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.MouseClick += new System.Windows.Forms.MouseEventHandler(this.btnClose_MouseClick);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnBrowse);
            this.groupBox1.Controls.Add(this.filenameTextBox);
            this.groupBox1.Controls.Add(this.radioButton1);
            this.groupBox1.Controls.Add(this.radioButton4);
            this.groupBox1.Location = new System.Drawing.Point(14, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(404, 110);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "1. Select which firmware to download";
            // 
            // btnBrowse
            // 
            this.btnBrowse.Enabled = false;
            this.btnBrowse.Location = new System.Drawing.Point(306, 42);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnBrowse.TabIndex = 4;
            this.btnBrowse.Text = "&Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.MouseClick += new System.Windows.Forms.MouseEventHandler(this.btnBrowse_MouseClick);
            // 
            // filenameTextBox
            // 
            this.filenameTextBox.Location = new System.Drawing.Point(17, 76);
            this.filenameTextBox.Name = "filenameTextBox";
            this.filenameTextBox.ReadOnly = true;
            this.filenameTextBox.Size = new System.Drawing.Size(364, 20);
            this.filenameTextBox.TabIndex = 3;
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Checked = true;
            this.radioButton1.Location = new System.Drawing.Point(17, 19);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(185, 17);
            this.radioButton1.TabIndex = 0;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "Default Firmware version (vx.x.x.x)";
            this.radioButton1.UseVisualStyleBackColor = true;
            this.radioButton1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.selectedRadioBtn);
            // 
            // radioButton4
            // 
            this.radioButton4.AutoSize = true;
            this.radioButton4.Location = new System.Drawing.Point(17, 45);
            this.radioButton4.Name = "radioButton4";
            this.radioButton4.Size = new System.Drawing.Size(143, 17);
            this.radioButton4.TabIndex = 2;
            this.radioButton4.Text = "Choose Firmware version";
            this.radioButton4.UseVisualStyleBackColor = true;
            this.radioButton4.MouseClick += new System.Windows.Forms.MouseEventHandler(this.selectedRadioBtn);
            // 
            // btnUpgrade
            // 
            this.btnUpgrade.Enabled = false;
            this.btnUpgrade.Location = new System.Drawing.Point(29, 24);
            this.btnUpgrade.Name = "btnUpgrade";
            this.btnUpgrade.Size = new System.Drawing.Size(137, 50);
            this.btnUpgrade.TabIndex = 3;
            this.btnUpgrade.Text = "Upload Firmware";
            this.btnUpgrade.UseVisualStyleBackColor = true;
            this.btnUpgrade.MouseClick += new System.Windows.Forms.MouseEventHandler(this.btnUpgrade_MouseClick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(170, 26);
            this.label1.TabIndex = 4;
            this.label1.Text = "Hold BSL Button (S1) and plug\r\nthe USB cable into the USB2ANY.";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(14, 258);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(404, 23);
            this.progressBar.Step = 5;
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 7;
            // 
            // openFileDialogBrowse
            // 
            this.openFileDialogBrowse.FileName = "openFileDialogBrowse";
            this.openFileDialogBrowse.Filter = "(*.txt)|*.txt|All files (*.*)|*.*";
            // 
            // statusBox
            // 
            this.statusBox.BackColor = System.Drawing.SystemColors.Window;
            this.statusBox.Location = new System.Drawing.Point(14, 300);
            this.statusBox.Multiline = true;
            this.statusBox.Name = "statusBox";
            this.statusBox.ReadOnly = true;
            this.statusBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.statusBox.Size = new System.Drawing.Size(299, 96);
            this.statusBox.TabIndex = 9;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            // 
            // labelNumOfDevices
            // 
            this.labelNumOfDevices.AutoSize = true;
            this.labelNumOfDevices.BackColor = System.Drawing.SystemColors.ControlLight;
            this.labelNumOfDevices.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelNumOfDevices.Location = new System.Drawing.Point(23, 62);
            this.labelNumOfDevices.Name = "labelNumOfDevices";
            this.labelNumOfDevices.Size = new System.Drawing.Size(153, 15);
            this.labelNumOfDevices.TabIndex = 10;
            this.labelNumOfDevices.Text = "  No USB2ANY device found  ";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.labelNumOfDevices);
            this.groupBox2.Location = new System.Drawing.Point(14, 139);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(197, 92);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "2. Prepare USB2ANY for download";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnUpgrade);
            this.groupBox3.Location = new System.Drawing.Point(229, 139);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(189, 92);
            this.groupBox3.TabIndex = 12;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "3. Click Upload Firmware button";
            // 
            // DownloadView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.ClientSize = new System.Drawing.Size(433, 412);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.statusBox);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "DownloadView";
            this.Text = "USB2ANY Firmware Loader v";
            this.Load += new System.EventHandler(this.DownloadView_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Device_control

        /// <summary>
        /// Initialize the VID and PID variable from the resource file
        /// </summary>
        private void InitializeVidPidFirmware() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Firmware));
            myVID = padHexStringValue(resources.GetString("VID"));
            myPID = padHexStringValue(resources.GetString("PID"));
        }

        private string padHexStringValue(string hexString) {
            if (hexString.Length < 4) {
                hexString = hexString.Insert(2, "000");
            }
            else if (hexString.Length < 5) {
                hexString = hexString.Insert(2, "00");
            }
            else if (hexString.Length < 6) {
                hexString = hexString.Insert(2, "0");
            }
            return hexString;
        }

        #endregion

        #region BackGroundWorker

        /// <summary>
        /// Initialize the background worker class
        /// </summary>
        private void InitializeBackgroundWorker() {
            //Upgrade task

            backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);

            //Checking if USB devices are connected
            backgroundWorkerCheckDevice.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerCheckDevice_DoWork);
            backgroundWorkerCheckDevice.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerCheckDevice_RunWorkerCompleted);
        }

        #endregion

        #region Button Actions
        private void btnClose_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e) {
            this.Close();
        }

        private void btnUpgrade_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e) {
            btnUpgrade.Enabled = false;
            statusBox.Text = "Starting\r\n";
            backgroundWorker1.RunWorkerAsync();
        }

        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            System.ComponentModel.BackgroundWorker backgroundWorker = sender as System.ComponentModel.BackgroundWorker;
            if (radioButton1.Checked) {
                DownloadUSB2ANY(backgroundWorker, e);
            }
            else if (radioButton4.Checked) {
                if (filenameTextBox.Text.Equals("")) {
                    backgroundWorker.ReportProgress(0, "No file specified\r\n");
                    e.Result = false;
                    return;
                }
                CustomSelectedFirmware(filenameTextBox.Text, backgroundWorker, e);
            }
            else {
                backgroundWorker.ReportProgress(0, "Please Select a firmware first\r\n");
                e.Result = false;
            }
        }

        private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
            progressBar.Value = e.ProgressPercentage;
            if (!e.UserState.ToString().Equals("")) {
                statusBox.AppendText(e.UserState.ToString());
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            if ((e.Error == null && !e.Cancelled && !Convert.ToBoolean(e.Result.ToString())) || (scanDeviceAgain && !backgroundWorkerCheckDevice.IsBusy)) {
                scanDeviceAgain = false;
                backgroundWorkerCheckDevice.RunWorkerAsync();
            }
        }

        private void backgroundWorkerCheckDevice_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            e.Result = BSL_NumOfUSBDevices(Convert.ToUInt16(myVID.Replace("0x", ""), 16), Convert.ToUInt16(myPID.Replace("0x", ""), 16));
        }

        private void backgroundWorkerCheckDevice_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            string text = null;
            if (e.Error == null && !e.Cancelled) {
                numberOfUSBDevicesConnected = Convert.ToUInt32(e.Result.ToString());
                if (numberOfUSBDevicesConnected > 0U) {
                    text = " " + numberOfUSBDevicesConnected + " USB2ANY device is ready ";
                    if (numberOfUSBDevicesConnected > 1U) {
                        text = " " + numberOfUSBDevicesConnected + " USB2ANY devices are ready ";
                    }
                    if (radioButton1.Checked || radioButton4.Checked) {
                        btnUpgrade.Enabled = true;
                    }
                }
                else if (numberOfUSBDevicesConnected == 0U) {
                    text = "  No USB2ANY device found  ";
                    btnUpgrade.Enabled = false;
                }
                labelNumOfDevices.Text = text;
            }
            if (scanDeviceAgain) {
                scanDeviceAgain = false;
                backgroundWorkerCheckDevice.RunWorkerAsync();
            }
        }

        #endregion

        #region HandleProcess

        /// <summary>
        /// This is the first routine called after the HWND is available
        /// </summary>
        /// <param name="e"></param>
        protected override unsafe void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (RegisterUSBDevice(this.Handle.ToPointer()) == 0) {
                backgroundWorkerCheckDevice.RunWorkerAsync();
            }
            else {
                labelNumOfDevices.Text = "ERROR: Unable to register device";
            }
        }

        /// <summary>
        /// Process the Windows messages 
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref System.Windows.Forms.Message m) {
            ParseMessages(ref m);
            // Pass the message to the default handler
            base.WndProc(ref m);
        }


        private void ParseMessages(ref System.Windows.Forms.Message m) {
            if (m.Msg == USBmsg_DeviceChange)
            {
                switch (m.WParam.ToInt32())
                {
                    case USBmsg_Arrival:   //Device arrived
                        if (!backgroundWorker1.IsBusy && !backgroundWorkerCheckDevice.IsBusy)
                        {
                            backgroundWorkerCheckDevice.RunWorkerAsync();
                        }
                        else
                        {
                            scanDeviceAgain = true;
                        }
                        break;
                    case USBmsg_RemoveComplete:   //Device remove
                        if (!backgroundWorker1.IsBusy && !backgroundWorkerCheckDevice.IsBusy)
                        {
                            backgroundWorkerCheckDevice.RunWorkerAsync();
                        }
                        else
                        {
                            scanDeviceAgain = true;
                        }
                        break;
                }
            }
        }
        #endregion

        private void btnBrowse_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e) {
            if (openFileDialogBrowse.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                filenameTextBox.Text = openFileDialogBrowse.FileName;
            }
        }

        private void selectedRadioBtn(object sender, System.Windows.Forms.MouseEventArgs e) {
            // check whether we found the USB2ANY device
            if (numberOfUSBDevicesConnected > 0) {
                btnUpgrade.Enabled = true;
            }
            if (radioButton4.Checked) {
                btnBrowse.Enabled = true;
            }
            else {
                btnBrowse.Enabled = false;
            }
        }

        private void DownloadView_Load(object sender, System.EventArgs e) {

        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing) {
            if (disposing) {
                try {
                    ReleaseResources();
                } finally {
                    base.Dispose(true);
                }
            } else {
                base.Dispose(false);
            }
        }

    }

}
