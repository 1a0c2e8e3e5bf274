/*
 * Runs one TCP link from a Windows form to a device at mIPAddress, port 6009, on a worker thread
 * that starts when the form loads. The request methods check the link status and then append
 * DeviceCmd values to mCmdList under mLockCmdList. The Run loop takes one command at a time,
 * builds a frame in mBufferSend and sends it. It then polls mBufferRecv, which ReceiveCallback
 * fills from chained asynchronous reads, until a reply arrives or 2 seconds pass. Replies are
 * stored in shared byte arrays and raise one-shot flags that callers read through the *Flag
 * properties. Progress and errors go to the timestamped mMessage list, and closing the form stops
 * the loop, which then closes the socket.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace PriveLix
{
    /// <summary>
    /// Form that owns all device traffic. Only Run sends, and only ReceiveCallback reads from the
    /// socket. GetConfig, WriteConfig, GetGeneralInfo, mOpenForm and mMessage are protected, so
    /// only subclasses can reach them.
    /// </summary>
    public class MainBase : System.Windows.Forms.Form
	{
        /// <summary>
        /// Request kinds handled by the worker loop. Every member except None has its own case in
        /// the send switch in Run, and None means idle.
        /// </summary>
        public enum DeviceCmd
        {
            /// <summary>
            /// A None entry in mCmdList is removed from the queue without replacing the current
            /// command.
            /// </summary>
            None,
            /// <summary>
            /// Heartbeat. Run chooses it itself after 3 s without a send, once device info and
            /// config are both read. No method here queues it.
            /// </summary>
            Handup,
            ReadConfig,
            WriteConfig,
            Diacrisis,
            Reset,
            ReadGeneral,
            DiacrisisReset,
            DiacrisisModbusS7,
            ReadTags,
            ClearTags,
            MemoryReset
        }

        /// <summary>
        /// Close: no connected socket, and every request method refuses or ignores calls.
        /// Connected: the TCP link is up and the first reads are pending. Open: device info and
        /// config have both been read on this link.
        /// </summary>
        public enum DeviceStatus
        {
            Connected,
            Open,
            Close
        }

        /// <summary>
        /// Signature of WriteConfigComplete. Run invokes it on the worker thread, not the UI
        /// thread.
        /// </summary>
        public delegate void WriteConfigEvent();

        /// <summary>
        /// Per-read state passed through BeginReceive: the socket the read was started on and a
        /// 1024-byte buffer of its own. A fresh instance is made for every read.
        /// </summary>
        public class StateObject
        {
            // Client socket.
            public Socket workSocket = null;
            // Size of receive buffer.
            public const int BUFFER_SIZE = 1024;
            // Receive buffer.
            public byte[] buffer = new byte[BUFFER_SIZE];
        }

        /// <summary>
        /// Loop condition for Run. Run sets it true on entry, and FormClosing sets it false. Run
        /// then closes the socket and returns.
        /// </summary>
        private bool mRun;
        /// <summary>
        /// Child forms that MainBase_FormClosing closes. Forms already disposed are skipped.
        /// </summary>
        protected List<Form> mOpenForm = new List<Form>();
        /// <summary>
        /// Written only by the worker thread. The UI-side request methods read it to refuse
        /// commands while the link is down.
        /// </summary>
        public DeviceStatus mDeviceStatus = DeviceStatus.Close;

        /// <summary>
        /// Current connection, or null to make Run reconnect on its next pass. ReceiveCallback
        /// compares its own socket with this field to tell a live read from one left over after a
        /// reconnect.
        /// </summary>
        public Socket mSocket;
        /// <summary>
        /// Parameters of the next DiacrisisModbusS7 frame, read when the frame is sent rather than
        /// when it is queued. Each goes out as 16-bit little-endian, so -1 is sent as 0xFF 0xFF.
        /// </summary>
        public short DiacrisisModbusS7Index = -1;
        public short DiacrisisSubIndex = -1;

        /// <summary>
        /// Parsed by IPAddress.Parse on every connect attempt. An empty or malformed value throws
        /// into the outer catch in Run, which logs the error and tries again after a second.
        /// </summary>
        public string mIPAddress = "";
        /// <summary>
        /// Optional local address to bind before connecting. An empty string lets the OS choose the
        /// address and port.
        /// </summary>
        public string mLocalIPAddress = "";
        /// <summary>
        /// Outgoing map config, sent in 512-byte chunks while mMapConfigOffset &lt; mMapConfigLen.
        /// Its size is 61440 bytes, so every offset fits the two-byte offset field of a frame.
        /// </summary>
        public byte[] mMapConfig = new byte[60 * 1024];
        /// <summary>
        /// Map config read back from the device, filled one chunk at a time at mReadMapConfigOffset
        /// until the entry scan finds its end.
        /// </summary>
        public byte[] mReadMapConfig = new byte[60 * 1024];
        /// <summary>
        /// While this is false, every idle pass with nothing else to do sends a map read. The reply
        /// parser sets it true once it finds the end of the map.
        /// </summary>
        public bool mReadMapConfigCompleted = true;
        public int mConfigBytesMaxLen = 64 * 512 - 4;
        /// <summary>
        /// Number of mConfigBytes bytes a write sends, rounded up to whole 512-byte chunks. For
        /// example, 700 sends chunks at 0 and 512, because 512 + 512 &gt;= 700 ends the write.
        /// </summary>
        public int mConfigBytesLen = 512;
        /// <summary>
        /// Local copy of the config, 32768 bytes. It is the source for config writes and the target
        /// for config reads.
        /// </summary>
        public byte[] mConfigBytes = new byte[64 * 512];
        /// <summary>
        /// Total config length taken from the first read chunk. Config reads continue until
        /// mConfigBytesReadOffset reaches it, and the parser never lets it go below 512.
        /// </summary>
        public int mConfigBytesReadLen = 512;
        /// <summary>
        /// Mirror of the device's tag memory. A reply whose offset plus length goes past this
        /// array's size is rejected.
        /// </summary>
        public byte[] mTagReadData = new byte[MEM_RUN_MAX_SIZE];
        /// <summary>
        /// First 128 bytes at most of the last accepted device-info reply, starting with the 0x02
        /// header byte.
        /// </summary>
        public byte[] mDeviceInfo = new byte[128];
        /// <summary>
        /// The whole 522-byte diagnosis reply frame, header and trailer included.
        /// </summary>
        public byte[] mDiacrisisInfo = new byte[522];
        /// <summary>
        /// The whole 522-byte DiacrisisModbusS7 reply frame, header and trailer included.
        /// </summary>
        public byte[] mDiacrisisModbusS7Info = new byte[522];
        /// <summary>
        /// Tag sync state. At 1, ClearTags is sent on every idle pass until it is acknowledged. The
        /// acknowledgment moves it to 2, which sends ReadTags on every idle pass. Every connect
        /// attempt resets it to 0.
        /// </summary>
        public byte cmd_read_tag_read = 0;
        /// <summary>
        /// Pending requests, oldest first, shared between the calling threads and the worker
        /// thread.
        /// </summary>
        public List<DeviceCmd> mCmdList = new List<DeviceCmd>();
        public object mLockCmdList = new object();
        /// <summary>
        /// Log lines, each with a timestamp prefix, appended by SendMessage.
        /// </summary>
        protected List<string> mMessage = new List<string>();
        protected object mMessageLock = new object();
        /// <summary>
        /// Outgoing frame buffer. 1024 bytes holds the largest frame built here, the 522-byte
        /// config write.
        /// </summary>
        private byte[] mBufferSend = new byte[1024];
        /// <summary>
        /// Latest chunk copied out by ReceiveCallback. mBufferRecvLen gives how many bytes are
        /// valid.
        /// </summary>
        private byte[] mBufferRecv = new byte[StateObject.BUFFER_SIZE];
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// True once a full config read has finished. GetConfig and Reset clear it, and so does a
        /// finished map read or config write, each of which then reads the config again.
        /// </summary>
        public bool IsReadConfig
        {
            get
            {
                return this.mReadConfig;
            }
        }

        /// <summary>
        /// Set when the last config chunk is acknowledged. WriteConfig and Reset clear it.
        /// </summary>
        public bool IsWriteConfig
        {
            get
            {
                return this.mWriteConfig;
            }
        }

        /// <summary>
        /// Set by an accepted device-info reply. GetGeneralInfo and Reset clear it.
        /// </summary>
        public bool IsReadGeneral
        {
            get
            {
                return this.mReadGeneral;
            }
        }

        /// <summary>
        /// Queues a diagnosis read unless one is already waiting, so repeated polling never stacks
        /// duplicates. It does nothing and logs nothing while the status is Close. The reply lands
        /// in mDiacrisisInfo and raises GetDiacrisisFlag.
        /// </summary>
        public void GetDiacrisis()
        {
            if (this.mDeviceStatus != DeviceStatus.Close)
            {
                lock (this.mLockCmdList)
                {
                    for (int i = 0; i < this.mCmdList.Count; i++)
                    {
                        if (this.mCmdList[i] == DeviceCmd.Diacrisis)
                        {
                            return;
                        }
                    }
                    this.mCmdList.Add(DeviceCmd.Diacrisis);
                }
            }
        }

        /// <summary>
        /// Sets sub-index 0 and the given index, then queues a DiacrisisModbusS7 request, but only
        /// when the queue is empty. Otherwise the call is dropped without a message.
        /// </summary>
        public void GetModbusS7Diacrisis(short index)
        {
            if (this.mDeviceStatus != DeviceStatus.Close &&
                this.mCmdList.Count == 0)
            {
                lock (this.mLockCmdList)
                {
                    this.DiacrisisSubIndex = 0;
                    this.DiacrisisModbusS7Index = index;
                    this.mCmdList.Add(DeviceCmd.DiacrisisModbusS7);
                }
            }
        }

        /// <summary>
        /// Queues a DiacrisisModbusS7 request unless one is already queued. In that case the queued
        /// request keeps its index pair and this call changes nothing. The pair is written under
        /// the same lock as the enqueue.
        /// </summary>
        public void GetModbusS7Diacrisis(short index,short subindex)
        {
            if (this.mDeviceStatus != DeviceStatus.Close)
            {
                lock (this.mLockCmdList)
                {
                    for (int i = 0; i < this.mCmdList.Count; i++)
                    {
                        if (this.mCmdList[i] == DeviceCmd.DiacrisisModbusS7)
                        {
                            return;
                        }
                    }
                    this.DiacrisisModbusS7Index = index;
                    this.DiacrisisSubIndex = subindex;
                    this.mCmdList.Add(DeviceCmd.DiacrisisModbusS7);
                }
            }
        }

        /// <summary>
        /// Queues a diagnosis clear without checking for duplicates, so each call sends one frame.
        /// Refused with a log line while the status is Close.
        /// </summary>
        public void DiacrisisReset()
        {
            if (this.mDeviceStatus == DeviceStatus.Close)
            {
                this.SendMessage("设备未连接，无法清零");
                return;
            }
            lock (this.mLockCmdList)
            {
                this.mCmdList.Add(DeviceCmd.DiacrisisReset);
            }
        }

        /// <summary>
        /// Queues a memory clear without checking for duplicates. Refused with a log line while the
        /// status is Close.
        /// </summary>
        public void MemoryReset()
        {
            if (this.mDeviceStatus == DeviceStatus.Close)
            {
                this.SendMessage("设备未连接，无法清零");
                return;
            }
            lock (this.mLockCmdList)
            {
                this.mCmdList.Add(DeviceCmd.MemoryReset);
            }
        }

        /// <summary>
        /// Queues a device restart and clears all three completion flags. After the reconnect that
        /// follows, the loop reads device info and config again before the status can become Open.
        /// </summary>
        public void Reset()
        {
            if (this.mDeviceStatus == DeviceStatus.Close)
            {
                this.SendMessage("设备未连接，无法重启");
                return;
            }
            lock (this.mLockCmdList)
            {
                this.mWriteConfig = false;
                this.mReadConfig = false;
                this.mReadGeneral = false;
                this.mCmdList.Add(DeviceCmd.Reset);
            }
        }

        /// <summary>
        /// Read-and-clear: returns true once for each completed config read, then false until the
        /// next one. The first reader takes the event, so only one place should poll this.
        /// </summary>
        public bool ReadConfigFlag
        {
            get
            {
                if (this.mConfigBytesNew)
                {
                    this.mConfigBytesNew = false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Read-and-clear: true once for each stored diagnosis reply.
        /// </summary>
        public bool GetDiacrisisFlag
        {
            get
            {
                if (this.mGetDiacrisisNew)
                {
                    this.mGetDiacrisisNew = false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Read-and-clear: true once for each accepted device-info reply.
        /// </summary>
        public bool DeviceInfoFlag
        {
            get
            {
                if (this.mDeviceInfoNew)
                {
                    this.mDeviceInfoNew = false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Read-and-clear: true once for each finished config write.
        /// </summary>
        public bool WriteConfigFlag
        {
            get
            {
                if (this.mWriteConfigNew)
                {
                    this.mWriteConfigNew = false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// When true, any 512-byte config chunk finishes the read, whatever total length the device
        /// reported.
        /// </summary>
        public bool mConfigOnly512 = false;
        /// <summary>
        /// Number of mMapConfig bytes to send. A nonzero value makes the next idle pass start a map
        /// write. The write path sets it back to 0 when it moves on to the config bytes.
        /// </summary>
        public int mMapConfigLen = 0;
        /// <summary>
        /// Next map chunk to send. Only an acknowledgment that echoes this offset advances it by
        /// 512.
        /// </summary>
        public int mMapConfigOffset = 0;
        /// <summary>
        /// Offset of the first entry the map scan did not accept, which the parser takes as the
        /// map's length.
        /// </summary>
        public int mReadMapConfigLen = 0;
        /// <summary>
        /// Next map chunk to read. It advances by the reply's payload length.
        /// </summary>
        public int mReadMapConfigOffset = 0;
        /// <summary>
        /// Next config chunk to write. A value of 0 with nothing queued means no write is in
        /// progress, so the first chunk needs an explicit WriteConfig command.
        /// </summary>
        public int mConfigBytesOffset = 0;
        /// <summary>
        /// Next config chunk to read. It advances only when a reply echoes this offset.
        /// </summary>
        public int mConfigBytesReadOffset = 0;
        /// <summary>
        /// Next tag chunk to request. It wraps to 0 at the end of the block that the tag header
        /// describes.
        /// </summary>
        public int mTagReadOffset = 0;
        /// <summary>
        /// Tag block length from mTagReadData[4..5], or 0 when the first four bytes are not all
        /// 0xEE.
        /// </summary>
        public int mTagReadBytes = 0;
        public int mTagReadLen = 0;
        public int mTagReadDataLen = 0;
        /// <summary>
        /// Size of mTagReadData, and also the upper bound for tag reply offset plus length.
        /// </summary>
        public const int MEM_RUN_MAX_SIZE = 32 * 1024;
        protected bool mConfigBytesNew = false;
        /// <summary>
        /// Set when a DiacrisisModbusS7 reply is stored. Unlike the other result flags it has no
        /// read-and-clear property, and nothing in this class resets it.
        /// </summary>
        public bool mGetDiacrisisModbusS7New = false;
        private bool mDeviceInfoNew = false;
        private bool mWriteConfigNew = false;
        private bool mGetDiacrisisNew = false;
        private bool mReadConfig = false;
        private bool mWriteConfig = false;
        private bool mReadGeneral = false;
        /// <summary>
        /// Optional callback invoked by Run on the worker thread when a config write finishes,
        /// before the read-back is queued.
        /// </summary>
        public WriteConfigEvent WriteConfigComplete;

        /// <summary>
        /// Starts a full write by rewinding both write offsets and queueing WriteConfig. If
        /// mMapConfigLen was set first, the map is sent first and then the config bytes. With
        /// mMapConfigLen at 0, only the config bytes are sent.
        /// </summary>
        protected void WriteConfig()
        {
            if (this.mDeviceStatus == DeviceStatus.Close)
            {
                this.SendMessage("设备未连接，无法读取配置");
                return;
            }
            lock (this.mLockCmdList)
            {
                this.mMapConfigOffset = 0;
                this.mConfigBytesOffset = 0;
                this.mWriteConfig = false;
                this.mCmdList.Add(DeviceCmd.WriteConfig);
            }
        }

        /// <summary>
        /// Clears mReadGeneral and queues a device-info read. While the flag stays false, the
        /// empty-queue fallback in Run keeps queueing ReadGeneral until a valid reply arrives.
        /// </summary>
        protected void GetGeneralInfo()
        {
            if (this.mDeviceStatus == DeviceStatus.Close)
            {
                this.SendMessage("设备未连接，无法刷新设备信息");
                return;
            }
            lock (this.mLockCmdList)
            {
                this.mReadGeneral = false;
                this.mCmdList.Add(DeviceCmd.ReadGeneral);
            }
        }

        /// <summary>
        /// Rewinds both read offsets and queues a config read. Because mReadConfig is now false,
        /// the empty-queue fallback queues ReadConfig again after each chunk until the whole length
        /// is read.
        /// </summary>
        protected void GetConfig()
        {
            if (this.mDeviceStatus == DeviceStatus.Close)
            {
                this.SendMessage("设备未连接，无法读取配置");
                return;
            }
            lock (this.mLockCmdList)
            {
                this.mReadConfig = false;
                this.mReadMapConfigOffset = 0;
                this.mConfigBytesReadOffset = 0;
                this.mCmdList.Add(DeviceCmd.ReadConfig);
            }
        }

        /// <summary>
        /// Adds a line prefixed with the local time as yyyy-MM-dd HH:mm:ss and a colon. It takes a
        /// lock, so both the worker thread and the UI thread can call it.
        /// </summary>
        public void SendMessage(string smsg)
        {
            lock(this.mMessageLock)
            {
                this.mMessage.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":" + smsg);
            }
        }


        /// <summary>
        /// Completion handler for one asynchronous read. If the socket is still mSocket, it stores
        /// the bytes and starts the next read with a fresh StateObject, so a read is always pending
        /// on the live link. If a reconnect has replaced mSocket, it closes the old socket and
        /// starts no further reads. Each stored read overwrites mBufferRecv, so Run only ever sees
        /// the most recent chunk.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            Socket client = state.workSocket;
            if (ar.AsyncState is Socket)
            {
                client = ar.AsyncState as Socket;
            }
            int bytesRead = 0;
            
            if (client != null)
            {
                try
                {
                    // Errors such as a read ended by Close are swallowed here. bytesRead then
                    // stays 0 and nothing is copied.
                    bytesRead = client.EndReceive(ar);
                }
                catch
                {

                }
            }
            ar.AsyncWaitHandle.Close();
            if (this.mSocket == client)
            {
                // Only reads of 1 to 1023 bytes are stored. A read that fills the whole 1024-byte
                // buffer is not copied.
                if (bytesRead > 0 && bytesRead < this.mBufferRecv.Length)
                {
                    Array.Copy(state.buffer, this.mBufferRecv, bytesRead);
                    // Run takes a nonzero length as the sign that a reply arrived. It sets the
                    // length to 0 before each send and after each parse attempt.
                    this.mBufferRecvLen = bytesRead;
                }
                StateObject obj = new StateObject();
                obj.workSocket = client;
                try
                {
                    client.BeginReceive(obj.buffer, 0, obj.buffer.Length, 0, new AsyncCallback(this.ReceiveCallback), obj);
                }
                catch
                {
                }
            }
            else
            {
                if (client != null)
                {
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private int mBufferRecvLen = 0;
        private System.Threading.Thread mThread;
        /// <summary>
        /// Worker loop, one pass about every 10 ms. With no socket, a pass connects. On a live
        /// link, a pass either picks and sends one request (mWait false) or checks for its reply
        /// and the 2 s timeout (mWait true), and then applies the 10 s watchdog. An exception
        /// anywhere in a pass is logged after a 1 s pause, and the loop carries on with the same
        /// state.
        /// </summary>
        private void Run()
        {
            this.mRun = true;
            // The request in flight or about to be sent. It is kept across passes so that a reply
            // is parsed by the command that asked for it.
            DeviceCmd mDeviceCmd = DeviceCmd.None;
            // mWait means a request was sent and its reply or timeout is pending. mWaitTime is the
            // tick count of the last send, used for the 2 s reply timeout and the 3 s heartbeat
            // gap. mTime is the tick count of the last reply-sized chunk, used by the watchdog.
            bool mWait = false;
            int mTime = 0;
            int mWaitTime = 0;
            while (mRun)
            {
                try
                {
                    if (this.mSocket == null)
                    {
                        // Every connect attempt turns tag sync off, so it has to be requested
                        // again on the new link by setting the state to 1.
                        this.cmd_read_tag_read = 0;
                        this.mDeviceStatus = DeviceStatus.Close;
                        // The device port is fixed at 6009, and the address is parsed again on
                        // every attempt.
                        IPEndPoint mRemoteIPEndPoint = new IPEndPoint(IPAddress.Parse(this.mIPAddress), 6009);
                        this.mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        if (this.mLocalIPAddress.Length > 0)
                        {
                            bool mOk = false;
                            ushort mPort = 10000;
                            IPEndPoint mLocalIPEndPoint = null;
                            // Tries local ports upward from 10000 until Bind succeeds. A malformed
                            // address, or one not on this machine, goes to the outer catch.
                            while (!mOk)
                            {
                                try
                                {
                                    mLocalIPEndPoint = new IPEndPoint(IPAddress.Parse(this.mLocalIPAddress), mPort++);
                                    this.mSocket.Bind(mLocalIPEndPoint);
                                    mOk = true;
                                }
                                catch (SocketException ex)
                                {
                                    // Other SocketExceptions, such as a port already in use, fall
                                    // through to the next port number.
                                    if (ex.SocketErrorCode == SocketError.AddressNotAvailable) throw;
                                }
                            }
                        }
                        // Used only for the log line.
                        string mLocalIP = this.mLocalIPAddress.Length > 0 ? this.mLocalIPAddress : "0.0.0.0";
                        this.SendMessage("[" + mLocalIP + "]正在连接:[" + this.mIPAddress + "]...");
                        // The connect is asynchronous with a 2 s wait, so an unreachable device
                        // holds up the loop for no more than that.
                        IAsyncResult mResult = this.mSocket.BeginConnect(mRemoteIPEndPoint,null,null);
                        mResult.AsyncWaitHandle.WaitOne(2000, true);
                        // IsCompleted alone is not enough, because a refused connection also
                        // completes. Connected decides.
                        if (mResult.IsCompleted && this.mSocket.Connected)
                        {
                            this.SendMessage("连接[" + this.mIPAddress + "]成功");
                            this.mDeviceStatus = DeviceStatus.Connected;
                            StateObject obj = new StateObject();
                            obj.workSocket = this.mSocket;
                            // Starts the first read. ReceiveCallback starts each one after it.
                            this.mSocket.BeginReceive(obj.buffer, 0, obj.buffer.Length, 0, new AsyncCallback(this.ReceiveCallback), obj);
                            mWait = false;
                            lock (this.mLockCmdList)
                            {
                                // Requests queued before this link came up are dropped. Only the
                                // missing initial reads are queued, device info first.
                                this.mCmdList.Clear();
                                if (!this.mReadGeneral)
                                {
                                    this.mCmdList.Add(DeviceCmd.ReadGeneral);
                                }
                                if (!this.mReadConfig)
                                {
                                    this.mConfigBytesReadOffset = 0;
                                    this.mCmdList.Add(DeviceCmd.ReadConfig);
                                }
                            }
                            mDeviceCmd = DeviceCmd.None;
                            // Both timers start here, so the first heartbeat comes 3 s and the
                            // watchdog 10 s after the connect.
                            mWaitTime = Environment.TickCount;
                            mTime = Environment.TickCount;
                        }
                        else
                        {
                            try
                            {
                                // After a failed attempt the closed socket stays in mSocket. The
                                // Connected check below sets it to null, and the 2 s sleep paces
                                // the retries.
                                this.mSocket.Close();
                                Thread.Sleep(2000);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Catches both a failed connect and a link the OS reports as dropped. Setting
                    // mSocket to null makes the next pass reconnect, and any late read on the old
                    // socket closes it in ReceiveCallback.
                    if (!this.mSocket.Connected)
                    {
                        try
                        {
                            this.mSocket.Close();
                        }
                        catch
                        {
                        }
                        this.mSocket = null;
                        this.SendMessage("设备:" + this.mIPAddress + "断开");
                    }
                    else
                    {
                        // Open means both device info and config have been read at least once on
                        // this link. Reset, GetConfig and GetGeneralInfo clear those flags, but a
                        // state already Open is not set back by this check.
                        if (this.mReadConfig && this.mReadGeneral
                            && this.mDeviceStatus != DeviceStatus.Open)
                        {
                            this.mDeviceStatus = DeviceStatus.Open;
                            this.SendMessage("设备:[" + this.mIPAddress + "]打开成功");
                        }
                        // Send phase: choose at most one command and send it.
                        if (!mWait)
                        {
                            lock (this.mLockCmdList)
                            {
                                // Queued requests come first, oldest first.
                                if (this.mCmdList.Count > 0)
                                {
                                    if (this.mCmdList[0] != DeviceCmd.None)
                                    {
                                        mDeviceCmd = this.mCmdList[0];
                                    }
                                    this.mCmdList.RemoveAt(0);
                                }
                                else
                                {
                                    // With an empty queue, device info is queued until it has been
                                    // read, then config until it has been read. After both, a
                                    // heartbeat goes out once 3 s pass without a send. Multi-chunk
                                    // config reads advance this way: each reply clears the current
                                    // command, the queue is empty again, and ReadConfig is queued
                                    // for the next offset.
                                    if (!this.mReadGeneral)
                                    {
                                        this.mCmdList.Add(DeviceCmd.ReadGeneral);
                                    }
                                    else
                                    {
                                        if (!this.mReadConfig)
                                        {
                                            this.mCmdList.Add(DeviceCmd.ReadConfig);
                                        }
                                        else
                                        {
                                            if (Math.Abs(Environment.TickCount - mWaitTime) > 3000)
                                            {
                                                mDeviceCmd = DeviceCmd.Handup;
                                            }
                                        }
                                    }
                                }
                            }
                            // Discards any unrequested bytes, so the wait phase only parses data
                            // that arrives after this send.
                            this.mBufferRecvLen = 0;
                            // Unfinished transfers resume only when nothing was chosen above, in
                            // this order: the map write, then a config write past its first chunk,
                            // then the map read.
                            if (mDeviceCmd == DeviceCmd.None)
                            {
                                if (this.mMapConfigOffset < this.mMapConfigLen)
                                {
                                    mDeviceCmd = DeviceCmd.WriteConfig;
                                }
                                else if (this.mConfigBytesOffset > 0 &&
                                   this.mConfigBytesOffset < this.mConfigBytesLen)
                                {
                                    mDeviceCmd = DeviceCmd.WriteConfig;
                                }
                                else if (!this.mReadMapConfigCompleted)
                                {
                                    mDeviceCmd = DeviceCmd.ReadConfig;
                                }
                            }
                            // Tag traffic has the lowest priority and uses the passes left over.
                            // At state 2 a ReadTags request goes out on every such pass.
                            if (mDeviceCmd == DeviceCmd.None)
                            {
                                if (this.cmd_read_tag_read == 1)
                                {
                                    mDeviceCmd = DeviceCmd.ClearTags;
                                }
                                else if (this.cmd_read_tag_read == 2)
                                {
                                    mDeviceCmd = DeviceCmd.ReadTags;
                                }
                            }
                            // Every request starts with 0x02, carries its total length
                            // little-endian in bytes 1-2 (0x10, 0x00 = 16), a two-byte command
                            // code in bytes 3-4, parameters from byte 5 on, and ends with 0x03.
                            // Each case that expects a reply records mWaitTime and sets mWait.
                            switch (mDeviceCmd)
                            {
                                // Fixed 16-byte request. The reply is accepted only if it echoes
                                // the same two command bytes.
                                case DeviceCmd.ReadGeneral:
                                {
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0x30;
                                    this.mBufferSend[4] = 0x30;
                                    this.mBufferSend[5] = 0x00;
                                    this.mBufferSend[6] = 0x00;
                                    this.mBufferSend[7] = 0x00;
                                    this.mBufferSend[8] = 0x00;
                                    this.mBufferSend[9] = 0x00;
                                    this.mBufferSend[10] = 0x00;
                                    this.mBufferSend[11] = 0x00;
                                    this.mBufferSend[12] = 0x00;
                                    this.mBufferSend[13] = 0x00;
                                    this.mBufferSend[14] = 0x00;
                                    this.mBufferSend[15] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    this.SendMessage( "正在读取设备信息,请稍候...");
                                    break;
                                }
                                // No reply is parsed for this command. The 2 s timeout below
                                // closes the socket so that the loop reconnects.
                                case DeviceCmd.Reset:
                                {
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0x45;
                                    this.mBufferSend[4] = 0x45;
                                    this.mBufferSend[5] = 0x00;
                                    this.mBufferSend[6] = 0x00;
                                    this.mBufferSend[7] = 0x00;
                                    this.mBufferSend[8] = 0x00;
                                    this.mBufferSend[9] = 0x00;
                                    this.mBufferSend[10] = 0x00;
                                    this.mBufferSend[11] = 0x00;
                                    this.mBufferSend[12] = 0x00;
                                    this.mBufferSend[13] = 0x00;
                                    this.mBufferSend[14] = 0x00;
                                    this.mBufferSend[15] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    this.SendMessage("正在重启设备,请稍候...");
                                    break;
                                }
                                // Its reply only has to echo 0xCE 0xCE. Any reply-sized chunk also
                                // refreshes the watchdog.
                                case DeviceCmd.Handup:
                                {
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0xCE;
                                    this.mBufferSend[4] = 0xCE;
                                    this.mBufferSend[5] = 0x00;
                                    this.mBufferSend[6] = 0x00;
                                    this.mBufferSend[7] = 0x00;
                                    this.mBufferSend[8] = 0x00;
                                    this.mBufferSend[9] = 0x00;
                                    this.mBufferSend[10] = 0x00;
                                    this.mBufferSend[11] = 0x00;
                                    this.mBufferSend[12] = 0x00;
                                    this.mBufferSend[13] = 0x00;
                                    this.mBufferSend[14] = 0x00;
                                    this.mBufferSend[15] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    break;
                                }
                                // The reply must echo 0x33 0x30 and be exactly 522 bytes long to
                                // be stored.
                                case DeviceCmd.Diacrisis:
                                {
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0x33;
                                    this.mBufferSend[4] = 0x30;
                                    this.mBufferSend[5] = 0x00;
                                    this.mBufferSend[6] = 0x00;
                                    this.mBufferSend[7] = 0x00;
                                    this.mBufferSend[8] = 0x00;
                                    this.mBufferSend[9] = 0x00;
                                    this.mBufferSend[10] = 0x00;
                                    this.mBufferSend[11] = 0x00;
                                    this.mBufferSend[12] = 0x00;
                                    this.mBufferSend[13] = 0x00;
                                    this.mBufferSend[14] = 0x00;
                                    this.mBufferSend[15] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    break;
                                }
                                // Parameters are little-endian. For example, index 3 with
                                // sub-index 1 gives 03 00 01 00 in bytes 5-8.
                                case DeviceCmd.DiacrisisModbusS7:
                                {
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0x33; //3
                                    this.mBufferSend[4] = 0x33; //3
                                    this.mBufferSend[5] = (byte)this.DiacrisisModbusS7Index;
                                    this.mBufferSend[6] = (byte)(this.DiacrisisModbusS7Index>>8);
                                    this.mBufferSend[7] = (byte)this.DiacrisisSubIndex;
                                    this.mBufferSend[8] = (byte)(this.DiacrisisSubIndex >> 8);
                                    this.mBufferSend[9] = 0;
                                    this.mBufferSend[10] = 0;
                                    this.mBufferSend[11] = 0;
                                    this.mBufferSend[12] = 0;
                                    this.mBufferSend[13] = 0;
                                    this.mBufferSend[14] = 0;
                                    this.mBufferSend[15] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    break;
                                }
                                // Sent without waiting for a reply, with only a 100 ms pause
                                // before the next pass. The command is cleared here, so no timeout
                                // handling follows.
                                case DeviceCmd.DiacrisisReset:
                                {
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0x33;
                                    this.mBufferSend[4] = 0x31;
                                    this.mBufferSend[5] = 0x00;
                                    this.mBufferSend[6] = 0x00;
                                    this.mBufferSend[7] = 0x00;
                                    this.mBufferSend[8] = 0x00;
                                    this.mBufferSend[9] = 0x00;
                                    this.mBufferSend[10] = 0x00;
                                    this.mBufferSend[11] = 0x00;
                                    this.mBufferSend[12] = 0x00;
                                    this.mBufferSend[13] = 0x00;
                                    this.mBufferSend[14] = 0x00;
                                    this.mBufferSend[15] = 0x03;
                                    mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    this.SendMessage("已发送清零指令");
                                    Thread.Sleep(100);
                                    mWait = false;
                                    mDeviceCmd = DeviceCmd.None;
                                    break;
                                }
                                // Same command bytes as DiacrisisReset, told apart only by 0xCE in
                                // bytes 5-8. It is also sent without waiting for a reply.
                                case DeviceCmd.MemoryReset:
                                {
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0x33;
                                    this.mBufferSend[4] = 0x31;
                                    this.mBufferSend[5] = 0xce;
                                    this.mBufferSend[6] = 0xce;
                                    this.mBufferSend[7] = 0xce;
                                    this.mBufferSend[8] = 0xce;
                                    this.mBufferSend[9] = 0x00;
                                    this.mBufferSend[10] = 0x00;
                                    this.mBufferSend[11] = 0x00;
                                    this.mBufferSend[12] = 0x00;
                                    this.mBufferSend[13] = 0x00;
                                    this.mBufferSend[14] = 0x00;
                                    this.mBufferSend[15] = 0x03;
                                    mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    this.SendMessage("已发送清零指令");
                                    Thread.Sleep(100);
                                    mWait = false;
                                    mDeviceCmd = DeviceCmd.None;
                                    break;
                                }
                                // Asks for 512 bytes at an offset. The map read takes precedence
                                // while mReadMapConfigCompleted is false. Otherwise the config
                                // read at mConfigBytesReadOffset is sent.
                                case DeviceCmd.ReadConfig:
                                {
                                    int mBufferSendLen = 0x200;
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    if (!this.mReadMapConfigCompleted)
                                    {
                                        this.mBufferSend[3] = 0x34;//4
                                        this.mBufferSend[4] = 0x30;//0
                                        this.mBufferSend[5] = (byte)this.mReadMapConfigOffset;
                                        this.mBufferSend[6] = (byte)(this.mReadMapConfigOffset >> 8);
                                        this.mBufferSend[7] = (byte)mBufferSendLen;
                                        this.mBufferSend[8] = (byte)(mBufferSendLen >> 8);
                                        this.mBufferSend[9] = 0x00;
                                        this.mBufferSend[10] = 0x00;
                                        this.mBufferSend[11] = 0x00;
                                        this.mBufferSend[12] = 0x00;
                                        this.mBufferSend[13] = 0x00;
                                        this.mBufferSend[14] = 0x00;
                                        this.SendMessage("正在读取映射配置,请稍候...");
                                    }
                                    else
                                    {
                                        // The config has already been read up to its length, so
                                        // nothing is sent and no wait starts on this pass.
                                        if (this.mConfigBytesReadOffset >= this.mConfigBytesReadLen)
                                        {
                                            break;
                                        }
                                        this.mBufferSend[3] = 0x32;//2
                                        this.mBufferSend[4] = 0x30;//0
                                        this.mBufferSend[5] = (byte)this.mConfigBytesReadOffset;
                                        this.mBufferSend[6] = (byte)(this.mConfigBytesReadOffset >> 8);
                                        this.mBufferSend[7] = (byte)mBufferSendLen;
                                        this.mBufferSend[8] = (byte)(mBufferSendLen >> 8);
                                        this.mBufferSend[9] = 0x00;
                                        this.mBufferSend[10] = 0x00;
                                        this.mBufferSend[11] = 0x00;
                                        this.mBufferSend[12] = 0x00;
                                        this.mBufferSend[13] = 0x00;
                                        this.mBufferSend[14] = 0x00;
                                        this.SendMessage("正在读取配置偏移" + this.mConfigBytesReadOffset.ToString() + ",请稍候...");
                                    }
                                    this.mBufferSend[15] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    break;
                                }
                                case DeviceCmd.ClearTags:
                                {
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0x33;
                                    this.mBufferSend[4] = 0x44;
                                    this.mBufferSend[5] = 0x00;
                                    this.mBufferSend[6] = 0x00;
                                    this.mBufferSend[7] = 0x00;
                                    this.mBufferSend[8] = 0x00;
                                    this.mBufferSend[9] = 0x00;
                                    this.mBufferSend[10] = 0x00;
                                    this.mBufferSend[11] = 0x00;
                                    this.mBufferSend[12] = 0x00;
                                    this.mBufferSend[13] = 0x00;
                                    this.mBufferSend[14] = 0x00;
                                    this.mBufferSend[15] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    this.SendMessage("请求同步标签开启");
                                    break;
                                }
                                // Asks for 512 bytes of tag memory at mTagReadOffset. The reply's
                                // own offset field decides where the data is stored.
                                case DeviceCmd.ReadTags:
                                {
                                    ushort mBufferSendLen = 0x200;
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = 0x10;
                                    this.mBufferSend[2] = 0x00;
                                    this.mBufferSend[3] = 0x33;
                                    this.mBufferSend[4] = 0x34;
                                    this.mBufferSend[5] = (byte)this.mTagReadOffset;
                                    this.mBufferSend[6] = (byte)(this.mTagReadOffset >> 8);
                                    this.mBufferSend[7] = (byte)mBufferSendLen;
                                    this.mBufferSend[8] = (byte)(mBufferSendLen >> 8);
                                    this.mBufferSend[9] = 0x00;
                                    this.mBufferSend[10] = 0x00;
                                    this.mBufferSend[11] = 0x00;
                                    this.mBufferSend[12] = 0x00;
                                    this.mBufferSend[13] = 0x00;
                                    this.mBufferSend[14] = 0x00;
                                    this.mBufferSend[15] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, 16, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    break;
                                }
                                // The frame is 522 bytes: 9 header bytes, a 512-byte payload at
                                // bytes 9-520, and the trailer at 521. The length 522 = 0x020A is
                                // sent as 0x0A, 0x02. The map chunk goes first while
                                // mMapConfigOffset < mMapConfigLen; otherwise the config chunk at
                                // mConfigBytesOffset is sent.
                                case DeviceCmd.WriteConfig:
                                {
                                    int mBufferSendLen = 0x200;
                                    this.mBufferSend[0] = 0x02;
                                    this.mBufferSend[1] = (byte)(mBufferSendLen + 0xA);
                                    this.mBufferSend[2] = (byte)((mBufferSendLen + 0xA) >> 8);
                                    if (this.mMapConfigOffset < this.mMapConfigLen)
                                    {
                                        this.mBufferSend[3] = 0x34;//4
                                        this.mBufferSend[4] = 0x31;//1
                                        this.mBufferSend[5] = (byte)this.mMapConfigOffset;
                                        this.mBufferSend[6] = (byte)(this.mMapConfigOffset >> 8);
                                        this.mBufferSend[7] = (byte)mBufferSendLen;
                                        this.mBufferSend[8] = (byte)(mBufferSendLen >> 8);
                                        // Always copies 512 bytes, so the last map chunk is padded
                                        // with whatever lies past mMapConfigLen in the array.
                                        Array.Copy(this.mMapConfig, this.mMapConfigOffset, this.mBufferSend, 9, 512);
                                        this.SendMessage("正在写入映射配置,偏移" +
                                            this.mMapConfigOffset.ToString() + ",请稍候...");
                                    }
                                    else
                                    {
                                        // Clearing the length stops the map branch from being
                                        // chosen again once the map has been sent.
                                        this.mMapConfigLen = 0;
                                        this.mBufferSend[3] = 0x32;//2
                                        this.mBufferSend[4] = 0x31;//1
                                        this.mBufferSend[5] = (byte)this.mConfigBytesOffset;
                                        this.mBufferSend[6] = (byte)(this.mConfigBytesOffset >> 8);
                                        this.mBufferSend[7] = (byte)mBufferSendLen;
                                        this.mBufferSend[8] = (byte)(mBufferSendLen >> 8);
                                        Array.Copy(this.mConfigBytes, this.mConfigBytesOffset, this.mBufferSend, 9, 512);
                                        this.SendMessage("正在写入配置,偏移" +
                                            this.mConfigBytesOffset.ToString() + ",请稍候...");
                                    }
                                    // 512 + 9 = 521, the last byte of the 522-byte frame.
                                    this.mBufferSend[mBufferSendLen + 0x9] = 0x03;
                                    this.mSocket.Send(this.mBufferSend, 0, mBufferSendLen + 0xA, 0);
                                    mWaitTime = Environment.TickCount;
                                    mWait = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Wait phase. Chunks of 10 bytes or fewer are ignored and stay in the
                            // buffer.
                            if (this.mBufferRecvLen > 10)
                            {
                                // Any chunk longer than 10 bytes refreshes the watchdog, even one
                                // that fails the frame checks below.
                                mTime = Environment.TickCount;
                                if (this.mBufferRecv[0] == 0x02)
                                {
                                    // Frame length from bytes 1-2, little-endian, so 0x0A, 0x02
                                    // gives 522. The frame is used only if it fits in what arrived
                                    // and its last byte is 0x03.
                                    int mPacketLen = this.mBufferRecv[1] | (this.mBufferRecv[2] << 8);
                                    if (mPacketLen <= this.mBufferRecvLen &&
                                        this.mBufferRecv[mPacketLen - 1] == 0x03)
                                    {
                                        // The waiting command interprets the reply. A reply that
                                        // is too short breaks out early and keeps the wait. A
                                        // frame with other command bytes still ends the wait for
                                        // every command except Handup. A reply that arrives while
                                        // Reset is waiting is discarded.
                                        switch (mDeviceCmd)
                                        {
                                            case DeviceCmd.ReadGeneral:
                                                {
                                                    // Too short for device info, so keep waiting for
                                                    // another chunk or the timeout.
                                                    if (mPacketLen < 64)
                                                    {
                                                        break;
                                                    }
                                                    if (this.mBufferRecv[3] == 0x30 && this.mBufferRecv[4] == 0x30)
                                                    {
                                                        // Only the first 128 bytes fit in mDeviceInfo.
                                                        if (mPacketLen > 128)
                                                        {
                                                            mPacketLen = 128;
                                                        }
                                                        Array.Copy(this.mBufferRecv, 0, this.mDeviceInfo, 0, mPacketLen);
                                                        this.SendMessage("读取信息完成");
                                                        this.mDeviceInfoNew = true;
                                                        // Marks the initial read as done. Both the Open
                                                        // check and the empty-queue fallback depend on this.
                                                        this.mReadGeneral = true;
                                                    }
                                                    mWait = false;
                                                    mDeviceCmd = DeviceCmd.None;
                                                    break;
                                                }
                                            case DeviceCmd.Diacrisis:
                                                {
                                                    if (mPacketLen < 64)
                                                    {
                                                        break;
                                                    }
                                                    if (this.mBufferRecv[3] == 0x33 && this.mBufferRecv[4] == 0x30 &&
                                                        mPacketLen == 522)
                                                    {
                                                        Array.Copy(this.mBufferRecv, 0, this.mDiacrisisInfo, 0, 522);
                                                        this.mGetDiacrisisNew = true;
                                                    }
                                                    mWait = false;
                                                    mDeviceCmd = DeviceCmd.None;
                                                    break;
                                                }
                                            case DeviceCmd.DiacrisisModbusS7:
                                                {
                                                    // Shorter than 512 bytes, so keep waiting.
                                                    if (mPacketLen < 512)
                                                    {
                                                        break;
                                                    }
                                                    if (this.mBufferRecv[3] == 0x33 && this.mBufferRecv[4] == 0x33 &&
                                                        mPacketLen == 522)
                                                    {
                                                        Array.Copy(this.mBufferRecv, 0, this.mDiacrisisModbusS7Info, 0, 522);
                                                        this.mGetDiacrisisModbusS7New = true;
                                                    }
                                                    mWait = false;
                                                    mDeviceCmd = DeviceCmd.None;
                                                    break;
                                                }
                                            case DeviceCmd.Handup:
                                                {
                                                    // Either branch ends the wait. The values in bytes
                                                    // 5-6 make no difference here.
                                                    if (mPacketLen >= 0x10 && this.mBufferRecv[3] == 0xCE && this.mBufferRecv[4] == 0xCE)
                                                    {
                                                        if (this.mBufferRecv[5] == 0 && this.mBufferRecv[6] == 0)
                                                        {
                                                            mWait = false;
                                                            mDeviceCmd = DeviceCmd.None;
                                                            break;
                                                        }
                                                        mWait = false;
                                                        mDeviceCmd = DeviceCmd.None;
                                                    }
                                                    break;
                                                }
                                            case DeviceCmd.ReadConfig:
                                                {
                                                    if (mPacketLen < 0x10)
                                                    {
                                                        break;
                                                    }
                                                    if (this.mBufferRecv[3] == 0x32 && this.mBufferRecv[4] == 0x30)
                                                    {
                                                        // The reply echoes the offset and payload length in
                                                        // bytes 5-8, little-endian.
                                                        ushort mPacketOffset = (ushort)(this.mBufferRecv[5] | (this.mBufferRecv[6] << 8));
                                                        ushort mPacketInfoLen = (ushort)(this.mBufferRecv[7] | (this.mBufferRecv[8] << 8));
                                                        // A payload longer than the frame, or one that runs
                                                        // past mConfigBytes, is discarded and the wait ends.
                                                        // mConfigBytesReadOffset did not advance, so the
                                                        // next request asks for the same offset again.
                                                        if (mPacketInfoLen + 10 > mPacketLen ||
                                                            mPacketOffset + mPacketInfoLen > this.mConfigBytes.Length)
                                                        {
                                                            mWait = false;
                                                            mDeviceCmd = DeviceCmd.None;
                                                            break;
                                                        }
                                                        // The chunk at offset 0 carries the total length.
                                                        // When bytes 517 and 518 match the two constants,
                                                        // bytes 519-520 give it little-endian, so 0x00, 0x04
                                                        // means 1024. Otherwise 512 is assumed.
                                                        if (mPacketOffset == 0)
                                                        {
                                                            if (this.mBufferRecv[517] == 0xdc &&
                                                                this.mBufferRecv[518] == 0xcd)
                                                            {
                                                                this.mConfigBytesReadLen = this.mBufferRecv[519] + (this.mBufferRecv[520] << 8);
                                                            }
                                                            else
                                                            {
                                                                this.mConfigBytesReadLen = 512;
                                                            }
                                                        }
                                                        // A reported length below 512, including 0, is
                                                        // raised to one chunk.
                                                        if (this.mConfigBytesReadLen < 512)
                                                        {
                                                            this.mConfigBytesReadLen = 512;
                                                        }
                                                        if (this.mConfigOnly512 && mPacketInfoLen == 512)
                                                        {
                                                            Array.Copy(this.mBufferRecv,
                                                                9,
                                                                this.mConfigBytes,
                                                                mPacketOffset,
                                                                mPacketInfoLen);
                                                            this.SendMessage("读取配置完成");
                                                            this.mReadConfig = true;
                                                            this.mConfigBytesNew = true;
                                                        }
                                                        else if (mPacketInfoLen == 512 &&
                                                            mPacketLen == mPacketInfoLen + 10 &&
                                                            mPacketOffset + mPacketInfoLen >= this.mConfigBytesReadLen)
                                                        {
                                                            // Final chunk: a full 512-byte frame that reaches
                                                            // the reported length. With a length of 1024, the
                                                            // chunk at 0 ends at 512 and is only stored, while
                                                            // the chunk at 512 ends at 1024 and finishes the
                                                            // read.
                                                            Array.Copy(this.mBufferRecv,
                                                                9,
                                                                this.mConfigBytes,
                                                                mPacketOffset,
                                                                mPacketInfoLen);
                                                            this.SendMessage("读取配置完成");
                                                            this.mReadConfig = true;
                                                            this.mConfigBytesNew = true;
                                                        }
                                                        else
                                                        {
                                                            // Intermediate chunk: stored and logged, but no flag
                                                            // is raised.
                                                            this.SendMessage("读取配置偏移" + mPacketOffset.ToString());
                                                            Array.Copy(this.mBufferRecv,
                                                                9,
                                                                this.mConfigBytes,
                                                                mPacketOffset,
                                                                mPacketInfoLen);
                                                        }

                                                        // Advances only when the reply echoes the offset
                                                        // that was requested. A repeated or stray chunk is
                                                        // still stored but does not skip ahead.
                                                        if (this.mConfigBytesReadOffset == mPacketOffset)
                                                        {
                                                            this.mConfigBytesReadOffset += 0x200;
                                                        }
                                                    }
                                                    else if (this.mBufferRecv[3] == 0x34 &&
                                                        this.mBufferRecv[4] == 0x30)
                                                    {
                                                        ushort mPacketOffset = (ushort)(this.mBufferRecv[5] | (this.mBufferRecv[6] << 8));
                                                        ushort mPacketInfoLen = (ushort)(this.mBufferRecv[7] | (this.mBufferRecv[8] << 8));
                                                        // Accepted only if it is a full 512-byte chunk at
                                                        // exactly the requested offset that fits in
                                                        // mReadMapConfig. Any other reply just ends the
                                                        // wait, and the same offset is asked for again.
                                                        if (mPacketInfoLen == 512 &&
                                                            mPacketLen == mPacketInfoLen + 10 &&
                                                            mPacketOffset == this.mReadMapConfigOffset &&
                                                            mPacketOffset + mPacketInfoLen <= this.mReadMapConfig.Length)
                                                        {
                                                            Array.Copy(this.mBufferRecv,
                                                                9,
                                                                this.mReadMapConfig,
                                                                mPacketOffset,
                                                                mPacketInfoLen);
                                                            // Treats every eighth byte of the new chunk as the
                                                            // first byte of an entry. The first entry whose
                                                            // first byte is not one of the two listed values and
                                                            // not in 0xA0-0xAF marks the end, and its offset
                                                            // becomes the map length. For example, such a byte
                                                            // at 1048 in the chunk at 1024 gives a length of
                                                            // 1048.
                                                            for (int i = mPacketOffset; i < mPacketOffset + mPacketInfoLen; i += 8)
                                                            {
                                                                if (this.mReadMapConfig[i] != 206 &&//0xCE
                                                                    this.mReadMapConfig[i] != 231 &&//0xE7
                                                                    (this.mReadMapConfig[i] & 240) != 160)
                                                                {
                                                                    this.mReadMapConfigLen = i;
                                                                    this.mReadMapConfigCompleted = true;
                                                                    break;
                                                                }
                                                            }
                                                            // If the scan found no end, mReadMapConfigCompleted
                                                            // stays false and the next idle pass asks for the
                                                            // chunk at the new offset.
                                                            this.mReadMapConfigOffset += mPacketInfoLen;
                                                            if (this.mReadMapConfigCompleted)
                                                            {
                                                                this.SendMessage("读取映射配置完成" +
                                                                    mPacketOffset.ToString());
                                                                // Once the map's length is known, the config bytes
                                                                // are read again from offset 0.
                                                                lock (this.mLockCmdList)
                                                                {
                                                                    this.mConfigBytesReadOffset = 0;
                                                                    this.mReadConfig = false;
                                                                    this.mCmdList.Add(DeviceCmd.ReadConfig);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                this.SendMessage("读取映射配置,偏移" +
                                                                    mPacketOffset.ToString());
                                                            }
                                                        }
                                                    }
                                                    // Every ReadConfig reply that passed the 16-byte
                                                    // length check ends the wait here.
                                                    mWait = false;
                                                    mDeviceCmd = DeviceCmd.None;
                                                    break;
                                                }
                                            case DeviceCmd.WriteConfig:
                                                {
                                                    if (mPacketLen < 0x10)
                                                    {
                                                        break;
                                                    }
                                                    // An acknowledgment that echoes the current map
                                                    // offset with length 512 advances it. For example,
                                                    // with mMapConfigLen 1200, acks for 0, 512 and 1024
                                                    // take it to 1536. WriteConfig is then queued, which
                                                    // switches the next pass to the config bytes
                                                    // starting at offset 0.
                                                    if (this.mBufferRecv[3] == 0x34 && this.mBufferRecv[4] == 0x31)
                                                    {
                                                        ushort mPacketOffset = (ushort)(this.mBufferRecv[5] | (this.mBufferRecv[6] << 8));
                                                        ushort mPacketInfoLen = (ushort)(this.mBufferRecv[7] | (this.mBufferRecv[8] << 8));
                                                        if (mPacketInfoLen == 512 && mPacketOffset == this.mMapConfigOffset)
                                                        {
                                                            this.mMapConfigOffset += 512;
                                                            if (this.mMapConfigOffset >= this.mMapConfigLen)
                                                            {
                                                                lock (this.mLockCmdList)
                                                                {
                                                                    this.mCmdList.Add(DeviceCmd.WriteConfig);
                                                                }
                                                                this.SendMessage("写入映射配置完成");
                                                            }
                                                        }
                                                    }
                                                    else if (this.mBufferRecv[3] == 0x32 && this.mBufferRecv[4] == 0x31)
                                                    {
                                                        ushort mPacketOffset = (ushort)(this.mBufferRecv[5] | (this.mBufferRecv[6] << 8));
                                                        ushort mPacketInfoLen = (ushort)(this.mBufferRecv[7] | (this.mBufferRecv[8] << 8));
                                                        // Example with mConfigBytesLen 1536: the acks for 0
                                                        // and 512 advance the offset to 512 and then 1024.
                                                        // The ack for 1024 gives 1024 + 512 >= 1536, which
                                                        // finishes the write.
                                                        if (mPacketInfoLen == 512 && mPacketOffset == this.mConfigBytesOffset)
                                                        {
                                                            if (this.mConfigBytesOffset + 512 >= this.mConfigBytesLen)
                                                            {
                                                                this.SendMessage("写入配置完成");
                                                                this.mWriteConfig = true;
                                                                this.mWriteConfigNew = true;
                                                                // Setting the offset back to 0 makes the idle loop's
                                                                // write condition (offset above 0) false, so no more
                                                                // chunks are sent.
                                                                this.mConfigBytesOffset = 0;
                                                                if (this.WriteConfigComplete != null)
                                                                {
                                                                    this.WriteConfigComplete();
                                                                }

                                                                // Reads the config back, so mConfigBytes and
                                                                // IsReadConfig reflect what the device now holds.
                                                                lock (this.mLockCmdList)
                                                                {
                                                                    this.mConfigBytesReadOffset = 0;
                                                                    this.mReadConfig = false;
                                                                    this.mCmdList.Add(DeviceCmd.ReadConfig);
                                                                }

                                                            }
                                                            else
                                                            {
                                                                this.mConfigBytesOffset += 512;
                                                            }
                                                        }
                                                    }
                                                    mWait = false;
                                                    mDeviceCmd = DeviceCmd.None;
                                                    break;
                                                }
                                            case DeviceCmd.ClearTags:
                                                {
                                                    if (mPacketLen < 0x10)
                                                    {
                                                        break;
                                                    }
                                                    if (this.mBufferRecv[3] == 0x33 && this.mBufferRecv[4] == 0x44)
                                                    {
                                                        // Switches tag sync to streaming, so every idle pass
                                                        // from now on sends ReadTags.
                                                        this.cmd_read_tag_read = 2;
                                                        this.SendMessage("请求同步标签成功");
                                                    }
                                                    mDeviceCmd = DeviceCmd.None;
                                                    mWait = false;
                                                    break;
                                                }
                                            case DeviceCmd.ReadTags:
                                                {
                                                    if (mPacketLen < 0x10)
                                                    {
                                                        break;
                                                    }
                                                    if (this.mBufferRecv[3] == 0x33 && this.mBufferRecv[4] == 0x34)
                                                    {
                                                        // Tag reply offset and length, little-endian. The
                                                        // data is stored at the reply's offset, and only if
                                                        // it ends within 32768 bytes and is at most 512
                                                        // bytes long.
                                                        int mMemOffset = this.mBufferRecv[5] | (this.mBufferRecv[6] << 8);
                                                        int mPacketInfoLen = this.mBufferRecv[7] | (this.mBufferRecv[8] << 8);
                                                        if (mMemOffset + mPacketInfoLen <= MEM_RUN_MAX_SIZE &&
                                                            mPacketInfoLen <= 0x200)
                                                        {
                                                            Array.Copy(this.mBufferRecv, 
                                                                9, this.mTagReadData, mMemOffset, mPacketInfoLen);
                                                            // Example: the header says 1300 bytes. Chunks at 0,
                                                            // 512 and 1024 take the offset to 1536, which is
                                                            // past 1300, so it wraps to 0 and the block is read
                                                            // again. Without the four 0xEE header bytes,
                                                            // mTagReadBytes is 0 and every chunk wraps, so only
                                                            // offset 0 is ever requested.
                                                            this.mTagReadOffset += mPacketInfoLen;
                                                            if (this.mTagReadData[0] == 0xEE &&
                                                                this.mTagReadData[1] == 0xEE &&
                                                                this.mTagReadData[2] == 0xEE &&
                                                                this.mTagReadData[3] == 0xEE)
                                                            {
                                                                this.mTagReadBytes = this.mTagReadData[4] + (this.mTagReadData[5] << 8);
                                                            }
                                                            else
                                                            {
                                                                this.mTagReadBytes = 0;
                                                            }
                                                            if (this.mTagReadOffset >= this.mTagReadBytes)
                                                            {
                                                                this.mTagReadOffset = 0;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // An out-of-range reply starts the tag block again
                                                            // from 0.
                                                            this.mTagReadOffset = 0;
                                                        }
                                                    }
                                                    mWait = false;
                                                    mDeviceCmd = DeviceCmd.None;
                                                    break;
                                                }
                                        }
                                    }
                                }
                                // The chunk is consumed whether or not it parsed, and the next
                                // pass waits for a new read.
                                this.mBufferRecvLen = 0;
                            }
                            // When 2 s pass after the last send with no accepted reply, the wait
                            // is abandoned. Only Reset gets extra handling: the socket is closed
                            // so the loop reconnects. Other commands are dropped, apart from
                            // unfinished reads, which the empty-queue fallback queues again.
                            if (Math.Abs(Environment.TickCount - mWaitTime) > 2000)
                            {
                                if (mDeviceCmd == DeviceCmd.Reset)
                                {
                                    this.SendMessage("正在重新打开设备，请稍候...");
                                    if (this.mSocket != null)
                                    {
                                        try
                                        {
                                            this.mSocket.Close();
                                        }
                                        catch
                                        {
                                        }
                                        this.mSocket = null;
                                    }
                                }
                                if (mDeviceCmd == DeviceCmd.Handup)
                                {
                                    this.SendMessage("设备:[" + this.mIPAddress + "]握手超时");
                                }
                                if (mDeviceCmd == DeviceCmd.ReadConfig)
                                {
                                    this.SendMessage("设备:[" + this.mIPAddress + "]读配置文件超时");
                                }
                                if (mDeviceCmd == DeviceCmd.WriteConfig)
                                {
                                    this.SendMessage("设备:[" + this.mIPAddress + "]写配置文件超时");
                                }
                                if (mDeviceCmd == DeviceCmd.ReadGeneral)
                                {
                                    this.SendMessage("设备:[" + this.mIPAddress + "]读取设备信息超时");
                                }
                                mWait = false;
                                mDeviceCmd = DeviceCmd.None;
                            }
                        }
                        // Ten seconds with no parsed frame drops the link. The heartbeat every
                        // three seconds keeps a live device inside this window. The watchdog starts
                        // when the link opens, so a new link gets its full ten seconds.
                        if (Math.Abs(Environment.TickCount - mTime) > 10000)
                        {
                            if (this.mSocket != null)
                            {
                                try
                                {
                                    this.mSocket.Close();
                                }
                                catch
                                {
                                }
                                this.mSocket = null;
                            }
                            this.SendMessage("设备:[" + this.mIPAddress + "]超时");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The pause keeps a persistent failure, such as a bad address, from filling
                    // the log every 10 ms.
                    Thread.Sleep(1000);
                    this.SendMessage(ex.Message);
                }
                // Paces the loop, since the wait phase polls the receive buffer instead of
                // blocking on it.
                System.Threading.Thread.Sleep(10);
            }
            // Runs once mRun is false, so the last link is closed on the worker thread.
            if (this.mSocket != null)
            {
                try
                {
                    this.mSocket.Close();
                }
                catch
                {
                }
            }
            this.mSocket = null;
        }

		/// <summary>
		/// Only builds the form. The worker thread and the connection start in the Load event
		/// handler.
		/// </summary>
		public MainBase()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Releases the designer components only. The socket is closed by Run after FormClosing
			// stops the loop.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainBase));
            this.SuspendLayout();
            // 
            // MainBase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(250, 97);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainBase";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MainBase";
            this.Load += new System.EventHandler(this.MainBase_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainBase_FormClosing);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Starts Run on a new foreground thread. mIPAddress should already be set; otherwise every
		/// pass fails to parse it, logs the error and retries after a second.
		/// </summary>
		private void MainBase_Load(object sender, EventArgs e)
		{
            this.mThread = new System.Threading.Thread(Run);
            this.mThread.Start();
        }

        /// <summary>
        /// Closes the child forms, then stops the worker loop and waits while its thread reports
        /// Running.
        /// </summary>
        private void MainBase_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Forms already disposed are skipped, and errors from Close are ignored so that one
            // child cannot block shutdown.
            foreach (Form mform in this.mOpenForm)
            {
                if (!mform.IsDisposed)
                {
                    try
                    {
                        mform.Close();
                    }
                    catch
                    {
                    }
                }
            }
            this.mRun = false;
            // Polls every 10 ms on the UI thread. The worker sees mRun as false at the end of its
            // current pass, closes the socket and exits.
            while (this.mThread.ThreadState == System.Threading.ThreadState.Running)
            {
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
