// Stand-in for the PLC Ethernet gateway device. It is not the device: it listens on TCP port
// 6009 at the address it is given and answers MainBase's frames from the state it holds (its
// config block, map table, request counters and tag memory), so the program can be run and
// tested without the hardware.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PriveLix
{
    public class Gateway
    {
        public byte[] mConfig = new byte[64 * 512];
        public byte[] mMapTable = new byte[60 * 1024];
        public byte[] mTagMemory = new byte[MainBase.MEM_RUN_MAX_SIZE];
        public uint mTcpRequest = 0;
        public uint mTcpResponse = 0;
        public int mLinks = 0;
        public string mDeviceName = "GW-SIM";

        private const int TAG_COUNT = 4;
        private object mLock = new object();
        private string mAddress;
        private TcpListener mListener;
        private List<Socket> mClients = new List<Socket>();
        private int mStartTime = Environment.TickCount;

        public Gateway(string address)
        {
            this.mAddress = address;
            CxConfig config = new CxConfig();
            config.setIP = address;
            config.setMask = "255.0.0.0";
            config.setGate = address;
            config.setDevice_Type = "0102";
            config.setDevice_Desc = "网关模拟";
            config.SaveToArray(this.mConfig);

            S7ModbusItem db = new S7ModbusItem();
            db.S7RegNum = 3;
            db.S7Addr = 10;
            db.S7Count = 4;
            db.ModbusStart = 100;
            db.ModbusCount = 4;
            db.StateEnable = 1;
            db.StateAddr = 200;
            S7ModbusItem area = new S7ModbusItem();
            area.S7Reg = 1;
            area.S7Addr = 20;
            area.ModbusReg = 0;
            area.ModbusStart = 8;
            area.ModbusCount = 16;
            area.ModbusToS7 = 0;
            int mEnd = S7ModbusItem.ToArray(this.mConfig, 512, new List<S7ModbusItem> { db, area });
            this.mConfig[mEnd] = 0;
            this.mConfig[508] = 0xdc;
            this.mConfig[509] = 0xcd;
            this.mConfig[510] = (byte)(mEnd + 1);
            this.mConfig[511] = (byte)((mEnd + 1) >> 8);

            byte[] mLeads = { 0xA8, 0xCE, 0xE7 };
            for (int i = 0; i < mLeads.Length; i++)
            {
                this.mMapTable[i * 8] = mLeads[i];
                this.mMapTable[i * 8 + 1] = (byte)(i + 1);
            }

            this.mTagMemory[0] = 0xEE;
            this.mTagMemory[1] = 0xEE;
            this.mTagMemory[2] = 0xEE;
            this.mTagMemory[3] = 0xEE;
            this.mTagMemory[4] = 6 + TAG_COUNT * 4;
        }

        public void Start()
        {
            this.mListener = new TcpListener(IPAddress.Parse(this.mAddress), 6009);
            this.mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            this.mListener.Start();
            Thread mThread = new Thread(this.Accept);
            mThread.IsBackground = true;
            mThread.Start();
            Console.WriteLine("网关模拟: 监听 " + this.mAddress + ":6009");
        }

        public void Stop()
        {
            this.mListener.Stop();
            lock (this.mLock)
            {
                foreach (Socket mClient in this.mClients)
                {
                    mClient.Close();
                }
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Socket mClient = this.mListener.AcceptSocket();
                    mClient.NoDelay = true;
                    lock (this.mLock)
                    {
                        this.mClients.Add(mClient);
                        this.mLinks++;
                    }
                    Console.WriteLine("连接: " + mClient.RemoteEndPoint);
                    Thread mThread = new Thread(this.Serve);
                    mThread.IsBackground = true;
                    mThread.Start(mClient);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static bool ReadFull(Socket client, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = client.Receive(buffer, offset, count, SocketFlags.None);
                if (n <= 0)
                {
                    return false;
                }
                offset += n;
                count -= n;
            }
            return true;
        }

        private void Serve(object state)
        {
            Socket mClient = (Socket)state;
            byte[] mRequest = new byte[1024];
            try
            {
                while (ReadFull(mClient, mRequest, 0, 3))
                {
                    int mLen = mRequest[1] | (mRequest[2] << 8);
                    if (mLen < 16 || mLen > mRequest.Length || !ReadFull(mClient, mRequest, 3, mLen - 3))
                    {
                        break;
                    }
                    byte[] mReply;
                    lock (this.mLock)
                    {
                        this.mTcpRequest++;
                        mReply = this.Handle(mRequest);
                        if (mReply != null)
                        {
                            this.mTcpResponse++;
                        }
                    }
                    Console.WriteLine("请求 " + mRequest[3].ToString("X2") + " " + mRequest[4].ToString("X2") +
                        " 参数 " + BitConverter.ToString(mRequest, 5, 4) + (mReply == null ? " 无应答" : " 应答" + mReply.Length));
                    if (mRequest[3] == 0x45 && mRequest[4] == 0x45)
                    {
                        break;
                    }
                    if (mReply != null)
                    {
                        mClient.Send(mReply);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            mClient.Close();
            lock (this.mLock)
            {
                this.mClients.Remove(mClient);
                this.mLinks--;
            }
            Console.WriteLine("断开");
        }

        private static byte[] Frame(byte[] request, int dataLen)
        {
            byte[] mFrame = new byte[dataLen + 10 < 16 ? 16 : dataLen + 10];
            mFrame[0] = 0x02;
            mFrame[1] = (byte)mFrame.Length;
            mFrame[2] = (byte)(mFrame.Length >> 8);
            Array.Copy(request, 3, mFrame, 3, 6);
            mFrame[mFrame.Length - 1] = 0x03;
            return mFrame;
        }

        private static byte[] Block(byte[] request, byte[] source)
        {
            int mOffset = request[5] | (request[6] << 8);
            byte[] mFrame = Frame(request, 512);
            mFrame[7] = 0x00;
            mFrame[8] = 0x02;
            Array.Copy(source, mOffset, mFrame, 9, Math.Min(512, source.Length - mOffset));
            return mFrame;
        }

        private static void Store(byte[] request, byte[] target)
        {
            int mOffset = request[5] | (request[6] << 8);
            Array.Copy(request, 9, target, mOffset, Math.Min(512, target.Length - mOffset));
        }

        private byte[] Handle(byte[] request)
        {
            int mCmd = (request[3] << 8) | request[4];
            switch (mCmd)
            {
                case 0x3030:
                    return this.DeviceInfoFrame(request);
                case 0x3230:
                    return Block(request, this.mConfig);
                case 0x3430:
                    return Block(request, this.mMapTable);
                case 0x3231:
                    Store(request, this.mConfig);
                    return Frame(request, 0);
                case 0x3431:
                    Store(request, this.mMapTable);
                    return Frame(request, 0);
                case 0xCECE:
                case 0x3344:
                    return Frame(request, 0);
                case 0x3330:
                    return this.DiacrisisFrame(request);
                case 0x3331:
                    if (request[5] == 0xCE && request[6] == 0xCE && request[7] == 0xCE && request[8] == 0xCE)
                    {
                        Array.Clear(this.mTagMemory, 6, this.mTagMemory.Length - 6);
                    }
                    else
                    {
                        this.mTcpRequest = 0;
                        this.mTcpResponse = 0;
                    }
                    return null;
                case 0x3333:
                    return this.ModbusS7Frame(request);
                case 0x3334:
                    for (int i = 0; i < TAG_COUNT; i++)
                    {
                        uint mValue = BitConverter.ToUInt32(this.mTagMemory, 6 + i * 4) + (uint)(i + 1);
                        BitConverter.GetBytes(mValue).CopyTo(this.mTagMemory, 6 + i * 4);
                    }
                    return Block(request, this.mTagMemory);
            }
            return null;
        }

        private byte[] DeviceInfoFrame(byte[] request)
        {
            byte[] mFrame = Frame(request, 118);
            // Type word as the config holds it, then IP, mask and gateway from config bytes 0-11.
            mFrame[5] = this.mConfig[12];
            mFrame[6] = this.mConfig[13];
            Array.Copy(this.mConfig, 0, mFrame, 7, 12);
            // The MAC's last three bytes (22-24) are the serial number.
            byte[] mMac = { 0x00, 0x1A, 0x2B, 0x00, 0x30, 0x39 };
            mMac.CopyTo(mFrame, 19);
            mFrame[27] = 0x07;
            mFrame[28] = 0xEA;
            mFrame[29] = 12;
            mFrame[30] = 1;
            mFrame[36] = 2;
            mFrame[33] = 1;
            mFrame[34] = 0;
            mFrame[35] = 5;
            byte[] mName = Encoding.UTF8.GetBytes(this.mDeviceName);
            Array.Copy(mName, 0, mFrame, 37, Math.Min(24, mName.Length));
            Array.Copy(this.mConfig, 28, mFrame, 61, 32);
            mFrame[121] = 0xEA;
            mFrame[122] = this.mConfig[13];
            mFrame[123] = this.mConfig[12];
            return mFrame;
        }

        private byte[] DiacrisisFrame(byte[] request)
        {
            byte[] mFrame = Frame(request, 512);
            Encoding.UTF8.GetBytes("S7-300").CopyTo(mFrame, 9);
            // Real and set serial parameters are both those of the config (bytes 16-25).
            Array.Copy(this.mConfig, 16, mFrame, 29, 5);
            Array.Copy(this.mConfig, 17, mFrame, 34, 4);
            Array.Copy(this.mConfig, 21, mFrame, 38, 5);
            Array.Copy(this.mConfig, 22, mFrame, 43, 4);
            mFrame[71] = (byte)this.mLinks;
            BitConverter.GetBytes(this.mTcpRequest).CopyTo(mFrame, 74);
            BitConverter.GetBytes(this.mTcpResponse).CopyTo(mFrame, 78);
            BitConverter.GetBytes((uint)(Environment.TickCount - this.mStartTime) / 1000).CopyTo(mFrame, 86);
            mFrame[90] = this.mConfig[26];
            mFrame[91] = this.mConfig[27];
            return mFrame;
        }

        private byte[] ModbusS7Frame(byte[] request)
        {
            byte[] mFrame = Frame(request, 512);
            int mIndex = (short)(request[5] | (request[6] << 8));
            int mPos = 512;
            for (int i = 0; this.mConfig[mPos] == 11; i++)
            {
                int mRecordLen = this.mConfig[mPos + 19] == 221 ? 40 : 20;
                if (i == mIndex)
                {
                    Array.Copy(this.mConfig, mPos, mFrame, 9, mRecordLen);
                    break;
                }
                mPos += mRecordLen;
            }
            return mFrame;
        }

        public static void Main(string[] args)
        {
            Gateway mGateway = new Gateway(args[0]);
            mGateway.Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
