/*
 * Opens a real MainForm against a Gateway object that is started on the loopback address before
 * each test and stopped after it. Tests drive the form by clicking its buttons and read its log
 * list, result box and edit boxes. Results arrive after a click returns, so every check polls
 * through WaitFor, which pumps window messages and fails after ten seconds. The gateway's public
 * fields (config bytes, map table, counters, tag memory and link count) set up each case and show
 * what the form sent. Most tests begin with Open, which waits for the single open-success log
 * line.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using PriveLix;

namespace PriveLix.Tests
{
    /// <summary>
    /// Drives MainForm as Program runs it, against the gateway stand-in on 127.0.0.1:6009.
    /// </summary>
    [TestFixture, RequiresSTA]
    public class MainFormTests
    {
        /// <summary>
        /// A new gateway is made for each test, and TearDown stops it even when the test fails.
        /// </summary>
        private Gateway mGateway;
        /// <summary>
        /// This is null until Show runs. A test sets it back to null when the window cannot be
        /// closed, so CloseAll skips it.
        /// </summary>
        private MainForm mForm;

        [SetUp]
        public void StartGateway()
        {
            this.mGateway = new Gateway("127.0.0.1");
            this.mGateway.Start();
        }

        [TearDown]
        public void CloseAll()
        {
            // A test may already have closed the form, so it is only closed while still alive.
            if (this.mForm != null && !this.mForm.IsDisposed)
            {
                this.mForm.Close();
            }
            this.mGateway.Stop();
        }

        private void Show()
        {
            DeviceInfo.Init();
            this.mForm = new MainForm();
            // The address is set before Show, so it is in place when the window opens.
            this.mForm.mIPAddress = "127.0.0.1";
            this.mForm.Show();
        }

        private void Open()
        {
            this.Show();
            // Exactly one success line is awaited here; RestartReconnects relies on the count
            // reaching two after a restart.
            WaitFor(() => this.Count("打开成功") == 1);
        }

        private static void WaitFor(Func<bool> done)
        {
            int mStart = Environment.TickCount;
            while (!done())
            {
                // The TickCount difference is computed in unchecked int, so it stays correct even
                // when the counter wraps.
                Assert.Less(Environment.TickCount - mStart, 10000, "timed out");
                // DoEvents lets the form process its pending updates on this STA thread. Without
                // it, conditions that read the form's controls could not change.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private T Find<T>(string name) where T : Control
        {
            // The search covers child controls at every depth and takes the first match. A missing
            // name throws IndexOutOfRangeException.
            return (T)this.mForm.Controls.Find(name, true)[0];
        }

        private void Click(string name)
        {
            this.Find<Button>(name).PerformClick();
        }

        private string Result()
        {
            return this.Find<TextBox>("textBoxResult").Text;
        }

        private int Count(string text)
        {
            int n = 0;
            // Each matching line adds one, so a message logged twice counts as two.
            foreach (object line in this.Find<ListBox>("listBoxLog").Items)
            {
                if (line.ToString().Contains(text))
                {
                    n++;
                }
            }
            return n;
        }

        private string GatewayDesc()
        {
            // The description takes 32 bytes from offset 28 of the gateway's config; the zero
            // padding is trimmed.
            return Encoding.UTF8.GetString(this.mGateway.mConfig, 28, 32).Trim('\0');
        }

        [Test]
        public void LinkReadInfoAndHeartbeat()
        {
            this.Open();
            // The name is changed after opening, so a matching name in the result must come from
            // the read this click starts.
            this.mGateway.mDeviceName = "GW-TEST";
            this.Click("buttonReadInfo");
            WaitFor(() => this.Result().Contains("设备名称:GW-TEST"));
            StringAssert.Contains("设备类型:西门子S7300", this.Result());
            // The request counter rises without further clicks, while the link count stays at one
            // connection.
            uint mRequests = this.mGateway.mTcpRequest;
            WaitFor(() => this.mGateway.mTcpRequest > mRequests);
            Assert.AreEqual(1, this.mGateway.mLinks);
            Assert.AreEqual(0, this.Count("超时"));
        }

        [Test]
        public void LocalAddressNotOnThisMachineIsLoggedAndTheWindowCloses()
        {
            // The first local address is not a valid address. The second is in a documentation
            // range and is not on this machine. Both must produce a disconnect line and no
            // connecting line.
            foreach (string mLocal in new string[] { "127.0.0.x", "192.0.2.1" })
            {
                this.mForm = new MainForm();
                this.mForm.mIPAddress = "127.0.0.1";
                this.mForm.mLocalIPAddress = mLocal;
                this.mForm.Show();
                int mStart = Environment.TickCount;
                // This loop is written out by hand instead of using WaitFor, so the test can clear
                // mForm before failing on a timeout.
                while (this.Count("断开") == 0 && Environment.TickCount - mStart < 10000)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                if (this.Count("断开") == 0)
                {
                    // Close would wait forever on a worker stuck binding, so the window is left.
                    this.mForm = null;
                    Assert.Fail("the link never gave up the local address");
                }
                Assert.AreEqual(0, this.Count("正在连接"));
                this.mForm.Close();
            }
        }

        [Test]
        public void ReadConfigWithMapTableAndEntries()
        {
            this.Open();
            // Byte 3 of the gateway config is the last octet of the address, so the value 5 makes
            // the form show 127.0.0.5.
            this.mGateway.mConfig[3] = 5;
            this.Click("buttonReadConfig");
            WaitFor(() => this.Find<TextBox>("textBoxIP").Text == "127.0.0.5");
            ListBox mItems = this.Find<ListBox>("listBoxItems");
            Assert.AreEqual(2, mItems.Items.Count);
            // Each entry shows its S7 side, then the direction arrows, then its Modbus side, as
            // the S7ModbusItem labels build them.
            Assert.AreEqual("ID:2 DB3.DBB10 - DBB13<<ID:1 [03]HoldingRegister[100-103]", mItems.Items[0]);
            Assert.AreEqual("0102", this.Find<TextBox>("textBoxDeviceType").Text);
            Assert.AreEqual(24, this.mForm.mReadMapConfigLen);
        }

        [Test]
        public void WriteConfigStoresAndReadsBack()
        {
            this.Open();
            this.Click("buttonReadConfig");
            // Both reads must finish before anything is changed. The plain config-complete line is
            // expected twice, and the map line once.
            WaitFor(() => this.Count("读取映射配置完成") == 1 && this.Count("读取配置完成") == 2);
            // This nonzero mark is set so that a zero afterwards shows the write replaced the map
            // table at this offset.
            this.mGateway.mMapTable[24] = 0xCE;
            this.Find<TextBox>("textBoxIP").Text = "127.0.0.7";
            this.Find<TextBox>("textBoxDeviceDesc").Text = "网关二号";
            this.Click("buttonWriteConfig");
            // The box is cleared after the click, so the address reappearing shows the config was
            // read back after the write.
            this.Find<TextBox>("textBoxIP").Text = "";
            WaitFor(() => this.Find<TextBox>("textBoxIP").Text == "127.0.0.7");
            Assert.AreEqual("网关二号", this.Find<TextBox>("textBoxDeviceDesc").Text);
            Assert.AreEqual(7, this.mGateway.mConfig[3]);
            Assert.AreEqual("网关二号", this.GatewayDesc());
            Assert.AreEqual(0, this.mGateway.mMapTable[24]);
            Assert.AreEqual(0xE7, this.mGateway.mMapTable[16]);
        }

        [Test]
        public void BadAddressIsRefusedAndNothingIsWritten()
        {
            this.Open();
            this.Find<TextBox>("textBoxIP").Text = "1.2.3";
            this.Find<TextBox>("textBoxDeviceDesc").Text = "坏";
            this.Click("buttonWriteConfig");
            WaitFor(() => this.Count("IP地址:格式错误") == 1);
            int mStart = Environment.TickCount;
            // A full second passes after the refusal, so a late write would have had time to show
            // in the log or on the gateway.
            WaitFor(() => Environment.TickCount - mStart > 1000);
            Assert.AreEqual(0, this.Count("写入"));
            // The description is still the gateway's starting value, so the bad address stopped
            // the whole write.
            Assert.AreEqual("网关模拟", this.GatewayDesc());
        }

        [Test]
        public void DiacrisisShowsCounters()
        {
            this.Open();
            // 4000000000 is above int's range, so seeing its leading digits shows the counter is
            // displayed unsigned.
            this.mGateway.mTcpRequest = 4000000000;
            this.Click("buttonDiacrisis");
            WaitFor(() => this.Result().Contains("TCP请求:40000000"));
            StringAssert.Contains("PLC类型:S7-300", this.Result());
            StringAssert.Contains("X2:自适应1 9600,8,", this.Result());
        }

        [Test]
        public void ModbusS7DiacrisisShowsSelectedEntry()
        {
            this.Open();
            ListBox mItems = this.Find<ListBox>("listBoxItems");
            WaitFor(() => mItems.Items.Count == 2);
            mItems.SelectedIndex = 1;
            this.Click("buttonModbusS7");
            // The result must start with 20 config bytes from offset 552, formatted as
            // dash-separated hex.
            string mExpected = BitConverter.ToString(this.mGateway.mConfig, 552, 20);
            WaitFor(() => this.Result().StartsWith(mExpected));
        }

        [Test]
        public void DiacrisisResetZeroesCounters()
        {
            this.Open();
            this.mGateway.mTcpRequest = 1000;
            this.Click("buttonDiacrisisReset");
            // Any drop below 1000 is accepted, because requests keep arriving after the reset.
            WaitFor(() => this.mGateway.mTcpRequest < 1000);
        }

        [Test]
        public void MemoryResetClearsTags()
        {
            this.Open();
            this.mGateway.mTagMemory[6] = 0x55;
            this.Click("buttonMemoryReset");
            WaitFor(() => this.mGateway.mTagMemory[6] == 0);
            // Byte 0 still holds 0xEE, so the reset leaves that byte as it was.
            Assert.AreEqual(0xEE, this.mGateway.mTagMemory[0]);
        }

        [Test]
        public void RestartReconnects()
        {
            this.Open();
            this.Click("buttonReset");
            WaitFor(() => this.Count("打开成功") == 2);
            // A restart logs one reopening line and then a second success line.
            Assert.AreEqual(1, this.Count("正在重新打开设备"));
        }

        [Test]
        public void TagSyncShowsTags()
        {
            this.Open();
            this.Click("buttonTagSync");
            WaitFor(() => this.Result().Contains("EE-EE-EE-EE-16-00"));
        }

        [Test]
        public void CommandWithoutDeviceIsRefused()
        {
            // The gateway is stopped before the form opens, so the link never comes up and the
            // restart only logs a refusal.
            this.mGateway.Stop();
            this.Show();
            this.Click("buttonReset");
            WaitFor(() => this.Count("设备未连接，无法重启") == 1);
        }

        [Test]
        public void ClosingTheWindowClosesTheLink()
        {
            this.Open();
            this.mForm.Close();
            // Closing the form must drop the connection on the gateway side, which brings its link
            // count back to zero.
            WaitFor(() => this.mGateway.mLinks == 0);
        }
    }
}
