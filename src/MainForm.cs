/*
 * Lets a user trigger MainBase device operations from buttons and shows what comes back. Click
 * handlers call MainBase methods or set its fields and then return. Results arrive through shared
 * MainBase state: byte buffers, flags and a message list guarded by mMessageLock. timerPoll_Tick
 * reads that state on the UI thread and renders it. Writing the configuration builds on an earlier
 * read, because the write handler edits the read config bytes and reuses the read map table.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PriveLix
{
    /// <summary>
    /// 主窗口: 每个按钮调用 MainBase 的一项功能, 定时器把日志和结果显示出来。
    /// </summary>
    public class MainForm : MainBase
    {
        /// <summary>
        /// Owns timerPoll, which is created with this container, so disposing the container in
        /// Dispose also releases the timer.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Enabled at design time with the default 100 ms interval, so shared MainBase state is
        /// polled about ten times a second.
        /// </summary>
        private System.Windows.Forms.Timer timerPoll;
        private System.Windows.Forms.ListBox listBoxItems;
        private System.Windows.Forms.TextBox textBoxResult;
        private System.Windows.Forms.ListBox listBoxLog;
        private System.Windows.Forms.Label labelIP;
        private System.Windows.Forms.TextBox textBoxIP;
        private System.Windows.Forms.Label labelMask;
        private System.Windows.Forms.TextBox textBoxMask;
        private System.Windows.Forms.Label labelGate;
        private System.Windows.Forms.TextBox textBoxGate;
        private System.Windows.Forms.Label labelDeviceType;
        private System.Windows.Forms.TextBox textBoxDeviceType;
        private System.Windows.Forms.Label labelDeviceDesc;
        private System.Windows.Forms.TextBox textBoxDeviceDesc;
        private System.Windows.Forms.Button buttonReadInfo;
        private System.Windows.Forms.Button buttonReadConfig;
        private System.Windows.Forms.Button buttonWriteConfig;
        private System.Windows.Forms.Button buttonDiacrisis;
        private System.Windows.Forms.Button buttonModbusS7;
        private System.Windows.Forms.Button buttonDiacrisisReset;
        private System.Windows.Forms.Button buttonMemoryReset;
        private System.Windows.Forms.Button buttonReset;
        private System.Windows.Forms.Button buttonTagSync;

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// components is disposed only when disposing is true, that is on an explicit Dispose call,
        /// not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void buttonReadInfo_Click(object sender, EventArgs e)
        {
            this.GetGeneralInfo();
        }

        private void buttonReadConfig_Click(object sender, EventArgs e)
        {
            // Cleared before GetConfig, so the flag can only be true again once something sets it
            // after this new read starts.
            this.mReadMapConfigCompleted = false;
            this.GetConfig();
        }

        private void buttonWriteConfig_Click(object sender, EventArgs e)
        {
            // Starts from the bytes of the last config read, so fields without a text box keep the
            // values read earlier.
            CxConfig config = CxConfig.ParseFromArray(this.mConfigBytes);
            try
            {
                config.setIP = this.textBoxIP.Text;
                config.setMask = this.textBoxMask.Text;
                config.setGate = this.textBoxGate.Text;
                config.setDevice_Type = this.textBoxDeviceType.Text;
                config.setDevice_Desc = this.textBoxDeviceDesc.Text;
            }
            catch (Exception ex)
            {
                // If any setter throws, the message is reported and the handler returns before
                // SaveToArray and WriteConfig run, so mConfigBytes is not rewritten.
                this.SendMessage(ex.Message);
                return;
            }
            config.SaveToArray(this.mConfigBytes);
            // The write length and the map table both come from the last read: the config length
            // is the read length, and mReadMapConfigLen bytes of the read map are copied unchanged
            // into mMapConfig before WriteConfig.
            this.mConfigBytesLen = this.mConfigBytesReadLen;
            Array.Copy(this.mReadMapConfig, this.mMapConfig, this.mReadMapConfigLen);
            this.mMapConfigLen = this.mReadMapConfigLen;
            this.WriteConfig();
        }

        private void buttonDiacrisis_Click(object sender, EventArgs e)
        {
            this.GetDiacrisis();
        }

        private void buttonModbusS7_Click(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when no line is selected, and Math.Max turns that into 0, so the
            // first entry is requested. Selecting the third line sends 2.
            this.GetModbusS7Diacrisis((short)Math.Max(0, this.listBoxItems.SelectedIndex));
        }

        private void buttonDiacrisisReset_Click(object sender, EventArgs e)
        {
            this.DiacrisisReset();
        }

        private void buttonMemoryReset_Click(object sender, EventArgs e)
        {
            this.MemoryReset();
        }

        private void buttonReset_Click(object sender, EventArgs e)
        {
            this.Reset();
        }

        private void buttonTagSync_Click(object sender, EventArgs e)
        {
            // Only stores a request value and calls nothing. timerPoll_Tick shows tag data
            // whenever this field holds 2.
            this.cmd_read_tag_read = 1;
        }

        private void timerPoll_Tick(object sender, EventArgs e)
        {
            // Anything that adds to mMessage must take the same lock, or a line added between the
            // copy loop and Clear would be dropped unseen.
            lock (this.mMessageLock)
            {
                foreach (string mLine in this.mMessage)
                {
                    this.listBoxLog.Items.Add(mLine);
                }
                if (this.mMessage.Count > 0)
                {
                    // Scrolls to the newest line only when lines were added, so idle ticks leave
                    // the scroll position alone.
                    this.listBoxLog.TopIndex = this.listBoxLog.Items.Count - 1;
                }
                this.mMessage.Clear();
            }
            // The flag is not cleared here, so while it stays true the info is parsed and
            // textBoxResult rewritten on every tick.
            if (this.DeviceInfoFlag)
            {
                DeviceInfo info = DeviceInfo.ParseFromArray(this.mDeviceInfo);
                this.textBoxResult.Text = "设备名称:" + info.DeviceName + "\r\n设备类型:" + info.DeviceTypeName +
                    "\r\n序列号:" + info.SerialNumber + "\r\n版本:" + info.VersionString +
                    "\r\n出厂日期:" + info.DeviceOutDate + "\r\nIP地址:" + info.IP_ADDRESS +
                    "\r\n子网掩码:" + info.NETMASK_ADDRESS + "\r\n默认网关:" + info.GATEWAY_ADDRESS +
                    "\r\nMAC地址:" + info.mMACAddr + "\r\n设备描述:" + info.DeviceDesc;
            }
            // Also not cleared here: while ReadConfigFlag stays true, the five text boxes and the
            // item list are reloaded on each tick, replacing anything typed into them.
            if (this.ReadConfigFlag)
            {
                CxConfig config = CxConfig.ParseFromArray(this.mConfigBytes);
                this.textBoxIP.Text = config.IP;
                this.textBoxMask.Text = config.Mask;
                this.textBoxGate.Text = config.Gate;
                // Shown as four upper-case hex digits, so 258 appears as "0102".
                this.textBoxDeviceType.Text = config.Device_Type.ToString("X4");
                this.textBoxDeviceDesc.Text = config.Device_Desc;
                // 映射条目紧跟在第一个512字节块之后
                List<S7ModbusItem> mItems = new List<S7ModbusItem>();
                S7ModbusItem.FromArray(this.mConfigBytes, 512, ref mItems);
                this.listBoxItems.Items.Clear();
                foreach (S7ModbusItem item in mItems)
                {
                    // The S7 side, direction and Modbus side are joined without separators. The
                    // list order follows the buffer, which is what the selected index refers to.
                    this.listBoxItems.Items.Add(item.GetS7() + item.GetDirection() + item.GetModbus());
                }
            }
            if (this.GetDiacrisisFlag)
            {
                CxDiacrisisInfo info = new CxDiacrisisInfo();
                CxDiacrisisInfo.ParseFromArray(this.mDiacrisisInfo, ref info);
                // Trim('\0') strips NUL characters from both ends of the PLC type before it is
                // shown.
                this.textBoxResult.Text = "PLC类型:" + info.Plctype.Trim('\0') + "\r\n模式:" + info.Promode +
                    "\r\nPLC数量:" + info.Plcnumber +
                    "\r\nX1:自适应" + info.X1_Auto + " " + info.X1_Brate_real + "," + info.X1_Data_real + "," + info.X1_Parity_real + "," + info.X1_Stop_real +
                    " 设定" + info.X1_Brate_hand + "," + info.X1_Data_hand + "," + info.X1_Parity_hand + "," + info.X1_Stop_hand +
                    "\r\nX2:自适应" + info.X2_Auto + " " + info.X2_Brate_real + "," + info.X2_Data_real + "," + info.X2_Parity_real + "," + info.X2_Stop_real +
                    " 设定" + info.X2_Brate_hand + "," + info.X2_Data_hand + "," + info.X2_Parity_hand + "," + info.X2_Stop_hand +
                    "\r\nX1请求:" + info.X1Request + " 应答:" + info.X1Response + " 错误:" + info.X1Error +
                    "\r\nX2请求:" + info.X2Request + " 应答:" + info.X2Response + " 错误:" + info.X2Error +
                    "\r\nTCP连接:" + info.Tcp_count + " Etlan:" + info.Etlan_count + " Modbus:" + info.Modbus_count +
                    "\r\nTCP请求:" + info.TcpRequest + " 应答:" + info.TcpResponse + " 错误:" + info.TcpError +
                    "\r\n运行时间:" + info.RunningTime;
            }
            // Unlike the other flags, this one is reset after use, so each Modbus/S7 result is
            // written once.
            if (this.mGetDiacrisisModbusS7New)
            {
                this.mGetDiacrisisModbusS7New = false;
                // Hex dump of 512 bytes from offset 9, as hyphen-joined pairs. The buffer must
                // hold at least 521 bytes, or BitConverter throws.
                this.textBoxResult.Text = BitConverter.ToString(this.mDiacrisisModbusS7Info, 9, 512);
            }
            if (this.cmd_read_tag_read == 2)
            {
                // Shows the count, then the first mTagReadBytes bytes in hex. A count of 0 gives
                // an empty dump. While the field stays 2, this repeats every tick.
                this.textBoxResult.Text = "标签长度:" + this.mTagReadBytes + "\r\n" +
                    BitConverter.ToString(this.mTagReadData, 0, this.mTagReadBytes);
            }
        }

        #region Windows 窗体设计器生成的代码
        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timerPoll = new System.Windows.Forms.Timer(this.components);
            this.listBoxItems = new System.Windows.Forms.ListBox();
            this.textBoxResult = new System.Windows.Forms.TextBox();
            this.listBoxLog = new System.Windows.Forms.ListBox();
            this.labelIP = new System.Windows.Forms.Label();
            this.textBoxIP = new System.Windows.Forms.TextBox();
            this.labelMask = new System.Windows.Forms.Label();
            this.textBoxMask = new System.Windows.Forms.TextBox();
            this.labelGate = new System.Windows.Forms.Label();
            this.textBoxGate = new System.Windows.Forms.TextBox();
            this.labelDeviceType = new System.Windows.Forms.Label();
            this.textBoxDeviceType = new System.Windows.Forms.TextBox();
            this.labelDeviceDesc = new System.Windows.Forms.Label();
            this.textBoxDeviceDesc = new System.Windows.Forms.TextBox();
            this.buttonReadInfo = new System.Windows.Forms.Button();
            this.buttonReadConfig = new System.Windows.Forms.Button();
            this.buttonWriteConfig = new System.Windows.Forms.Button();
            this.buttonDiacrisis = new System.Windows.Forms.Button();
            this.buttonModbusS7 = new System.Windows.Forms.Button();
            this.buttonDiacrisisReset = new System.Windows.Forms.Button();
            this.buttonMemoryReset = new System.Windows.Forms.Button();
            this.buttonReset = new System.Windows.Forms.Button();
            this.buttonTagSync = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // timerPoll
            // 
            this.timerPoll.Enabled = true;
            this.timerPoll.Tick += new System.EventHandler(this.timerPoll_Tick);
            // 
            // labelIP
            // 
            this.labelIP.AutoSize = true;
            this.labelIP.Location = new System.Drawing.Point(12, 18);
            this.labelIP.Name = "labelIP";
            this.labelIP.Text = "IP地址";
            // 
            // textBoxIP
            // 
            this.textBoxIP.Location = new System.Drawing.Point(83, 15);
            this.textBoxIP.Name = "textBoxIP";
            this.textBoxIP.Size = new System.Drawing.Size(150, 21);
            this.textBoxIP.TabIndex = 0;
            // 
            // labelMask
            // 
            this.labelMask.AutoSize = true;
            this.labelMask.Location = new System.Drawing.Point(12, 45);
            this.labelMask.Name = "labelMask";
            this.labelMask.Text = "子网掩码";
            // 
            // textBoxMask
            // 
            this.textBoxMask.Location = new System.Drawing.Point(83, 42);
            this.textBoxMask.Name = "textBoxMask";
            this.textBoxMask.Size = new System.Drawing.Size(150, 21);
            this.textBoxMask.TabIndex = 1;
            // 
            // labelGate
            // 
            this.labelGate.AutoSize = true;
            this.labelGate.Location = new System.Drawing.Point(12, 72);
            this.labelGate.Name = "labelGate";
            this.labelGate.Text = "默认网关";
            // 
            // textBoxGate
            // 
            this.textBoxGate.Location = new System.Drawing.Point(83, 69);
            this.textBoxGate.Name = "textBoxGate";
            this.textBoxGate.Size = new System.Drawing.Size(150, 21);
            this.textBoxGate.TabIndex = 2;
            // 
            // labelDeviceType
            // 
            this.labelDeviceType.AutoSize = true;
            this.labelDeviceType.Location = new System.Drawing.Point(12, 99);
            this.labelDeviceType.Name = "labelDeviceType";
            this.labelDeviceType.Text = "设备类型";
            // 
            // textBoxDeviceType
            // 
            this.textBoxDeviceType.Location = new System.Drawing.Point(83, 96);
            this.textBoxDeviceType.Name = "textBoxDeviceType";
            this.textBoxDeviceType.Size = new System.Drawing.Size(150, 21);
            this.textBoxDeviceType.TabIndex = 3;
            // 
            // labelDeviceDesc
            // 
            this.labelDeviceDesc.AutoSize = true;
            this.labelDeviceDesc.Location = new System.Drawing.Point(12, 126);
            this.labelDeviceDesc.Name = "labelDeviceDesc";
            this.labelDeviceDesc.Text = "设备描述";
            // 
            // textBoxDeviceDesc
            // 
            this.textBoxDeviceDesc.Location = new System.Drawing.Point(83, 123);
            this.textBoxDeviceDesc.Name = "textBoxDeviceDesc";
            this.textBoxDeviceDesc.Size = new System.Drawing.Size(150, 21);
            this.textBoxDeviceDesc.TabIndex = 4;
            // 
            // buttonReadInfo
            // 
            this.buttonReadInfo.Location = new System.Drawing.Point(250, 12);
            this.buttonReadInfo.Name = "buttonReadInfo";
            this.buttonReadInfo.Size = new System.Drawing.Size(95, 23);
            this.buttonReadInfo.TabIndex = 5;
            this.buttonReadInfo.Text = "读取信息";
            this.buttonReadInfo.UseVisualStyleBackColor = true;
            this.buttonReadInfo.Click += new System.EventHandler(this.buttonReadInfo_Click);
            // 
            // buttonReadConfig
            // 
            this.buttonReadConfig.Location = new System.Drawing.Point(355, 12);
            this.buttonReadConfig.Name = "buttonReadConfig";
            this.buttonReadConfig.Size = new System.Drawing.Size(95, 23);
            this.buttonReadConfig.TabIndex = 6;
            this.buttonReadConfig.Text = "读取配置";
            this.buttonReadConfig.UseVisualStyleBackColor = true;
            this.buttonReadConfig.Click += new System.EventHandler(this.buttonReadConfig_Click);
            // 
            // buttonWriteConfig
            // 
            this.buttonWriteConfig.Location = new System.Drawing.Point(250, 41);
            this.buttonWriteConfig.Name = "buttonWriteConfig";
            this.buttonWriteConfig.Size = new System.Drawing.Size(95, 23);
            this.buttonWriteConfig.TabIndex = 7;
            this.buttonWriteConfig.Text = "写入配置";
            this.buttonWriteConfig.UseVisualStyleBackColor = true;
            this.buttonWriteConfig.Click += new System.EventHandler(this.buttonWriteConfig_Click);
            // 
            // buttonDiacrisis
            // 
            this.buttonDiacrisis.Location = new System.Drawing.Point(355, 41);
            this.buttonDiacrisis.Name = "buttonDiacrisis";
            this.buttonDiacrisis.Size = new System.Drawing.Size(95, 23);
            this.buttonDiacrisis.TabIndex = 8;
            this.buttonDiacrisis.Text = "诊断";
            this.buttonDiacrisis.UseVisualStyleBackColor = true;
            this.buttonDiacrisis.Click += new System.EventHandler(this.buttonDiacrisis_Click);
            // 
            // buttonModbusS7
            // 
            this.buttonModbusS7.Location = new System.Drawing.Point(250, 70);
            this.buttonModbusS7.Name = "buttonModbusS7";
            this.buttonModbusS7.Size = new System.Drawing.Size(95, 23);
            this.buttonModbusS7.TabIndex = 9;
            this.buttonModbusS7.Text = "Modbus/S7诊断";
            this.buttonModbusS7.UseVisualStyleBackColor = true;
            this.buttonModbusS7.Click += new System.EventHandler(this.buttonModbusS7_Click);
            // 
            // buttonDiacrisisReset
            // 
            this.buttonDiacrisisReset.Location = new System.Drawing.Point(355, 70);
            this.buttonDiacrisisReset.Name = "buttonDiacrisisReset";
            this.buttonDiacrisisReset.Size = new System.Drawing.Size(95, 23);
            this.buttonDiacrisisReset.TabIndex = 10;
            this.buttonDiacrisisReset.Text = "诊断清零";
            this.buttonDiacrisisReset.UseVisualStyleBackColor = true;
            this.buttonDiacrisisReset.Click += new System.EventHandler(this.buttonDiacrisisReset_Click);
            // 
            // buttonMemoryReset
            // 
            this.buttonMemoryReset.Location = new System.Drawing.Point(250, 99);
            this.buttonMemoryReset.Name = "buttonMemoryReset";
            this.buttonMemoryReset.Size = new System.Drawing.Size(95, 23);
            this.buttonMemoryReset.TabIndex = 11;
            this.buttonMemoryReset.Text = "内存清零";
            this.buttonMemoryReset.UseVisualStyleBackColor = true;
            this.buttonMemoryReset.Click += new System.EventHandler(this.buttonMemoryReset_Click);
            // 
            // buttonReset
            // 
            this.buttonReset.Location = new System.Drawing.Point(355, 99);
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.Size = new System.Drawing.Size(95, 23);
            this.buttonReset.TabIndex = 12;
            this.buttonReset.Text = "重启设备";
            this.buttonReset.UseVisualStyleBackColor = true;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // buttonTagSync
            // 
            this.buttonTagSync.Location = new System.Drawing.Point(250, 128);
            this.buttonTagSync.Name = "buttonTagSync";
            this.buttonTagSync.Size = new System.Drawing.Size(95, 23);
            this.buttonTagSync.TabIndex = 13;
            this.buttonTagSync.Text = "同步标签";
            this.buttonTagSync.UseVisualStyleBackColor = true;
            this.buttonTagSync.Click += new System.EventHandler(this.buttonTagSync_Click);
            // 
            // listBoxItems
            // 
            this.listBoxItems.Location = new System.Drawing.Point(12, 155);
            this.listBoxItems.Name = "listBoxItems";
            this.listBoxItems.Size = new System.Drawing.Size(438, 100);
            this.listBoxItems.TabIndex = 14;
            // 
            // textBoxResult
            // 
            this.textBoxResult.Location = new System.Drawing.Point(460, 12);
            this.textBoxResult.Multiline = true;
            this.textBoxResult.Name = "textBoxResult";
            this.textBoxResult.ReadOnly = true;
            this.textBoxResult.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxResult.Size = new System.Drawing.Size(300, 243);
            this.textBoxResult.TabIndex = 15;
            // 
            // listBoxLog
            // 
            this.listBoxLog.Location = new System.Drawing.Point(12, 265);
            this.listBoxLog.Name = "listBoxLog";
            this.listBoxLog.Size = new System.Drawing.Size(748, 244);
            this.listBoxLog.TabIndex = 16;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(772, 521);
            this.Controls.Add(this.listBoxLog);
            this.Controls.Add(this.textBoxResult);
            this.Controls.Add(this.listBoxItems);
            this.Controls.Add(this.labelIP);
            this.Controls.Add(this.textBoxIP);
            this.Controls.Add(this.labelMask);
            this.Controls.Add(this.textBoxMask);
            this.Controls.Add(this.labelGate);
            this.Controls.Add(this.textBoxGate);
            this.Controls.Add(this.labelDeviceType);
            this.Controls.Add(this.textBoxDeviceType);
            this.Controls.Add(this.labelDeviceDesc);
            this.Controls.Add(this.textBoxDeviceDesc);
            this.Controls.Add(this.buttonReadInfo);
            this.Controls.Add(this.buttonReadConfig);
            this.Controls.Add(this.buttonWriteConfig);
            this.Controls.Add(this.buttonDiacrisis);
            this.Controls.Add(this.buttonModbusS7);
            this.Controls.Add(this.buttonDiacrisisReset);
            this.Controls.Add(this.buttonMemoryReset);
            this.Controls.Add(this.buttonReset);
            this.Controls.Add(this.buttonTagSync);
            this.Name = "MainForm";
            this.Text = "网关配置与诊断";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
