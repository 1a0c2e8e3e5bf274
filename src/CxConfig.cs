/*
 * Converts fixed byte layouts exchanged with a device into C# objects and back. CxConfig holds one
 * writable configuration: its set* properties check text input before storing it, and SaveToArray
 * and ParseFromArray write and read the same 60-byte layout, so a saved buffer parses back to the
 * same field values. CxDiacrisisInfo only reads: it turns coded bytes of a status buffer into baud
 * rates, bit counts and labels, and combines four-byte groups into counters. DeviceInfo decodes a
 * device description buffer and looks up a display name in a static table, so DeviceInfo.Init must
 * run before DeviceInfo.ParseFromArray or every name comes out as "未知".
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace PriveLix
{
  /// <summary>
  /// One configuration record: ParseFromArray fills the public fields from a buffer, SaveToArray
  /// writes them back, and the set* properties validate text before assigning to IP, Mask, Gate,
  /// Device_Type and Device_Desc.
  /// </summary>
  public class CxConfig
    {
        /// <summary>
        /// 配置的IP地址
        /// </summary>
        public string IP = "";
        /// <summary>
        /// 子网掩码
        /// </summary>
        public string Mask = "";
        /// <summary>
        /// 默认网关
        /// </summary>
        public string Gate = "";
        /// <summary>
        /// 协议 TCP端口
        /// </summary>
        public UInt16 Protocol_port = 7000;
        /// <summary>
        /// X1 自适应波特率
        /// 0 表示工作模式即时生效，0比非0优先级高
        /// </summary>
        public byte X1_auto = 1;
        /// <summary>
        /// X1 工作模式的波特率
        /// </summary>
        public byte X1_brate = 0;

        /// <summary>
        /// X1 数据位的长度
        /// </summary>
        public byte X1_data = 1;
        /// <summary>
        /// X1 奇偶校验 0 - None，1 - Even，2 - Odd
        /// </summary>
        public byte X1_parity = 2;

        /// <summary>
        /// X1 停止位长度 1-1，2-2
        /// </summary>
        public byte X1_stop = 1;
        /// <summary>
        /// X2 自适应波特率
        /// 0 表示工作模式即时生效，0比非0优先级高，X1 > X2
        /// </summary>
        public byte X2_auto = 1;
        /// <summary>
        /// X2 工作模式的波特率
        /// </summary>
        public byte X2_brate = 0;

        /// <summary>
        /// X2 数据位的长度
        /// </summary>
        public byte X2_data = 1;
        /// <summary>
        /// X2 奇偶校验 0 - None，1 - Even，2 - Odd
        /// </summary>
        public byte X2_parity = 2;

        /// <summary>
        /// X2 停止位长度 1-1，2-2
        /// </summary>
        public byte X2_stop = 1;

        /// <summary>
        ///  设备链接计数
        /// </summary>
        public byte Plcnumber = 1;

        /// <summary>
        /// 模式
        /// </summary>
        public byte Promode = 0;
        /// <summary>
        /// 设备类型 字段由16进制表示 0x0000 - 0xFFFF.
        /// </summary>
        public UInt16 Device_Type = 0;
        /// <summary>
        /// 设备描述 缩写不要超过32字节
        /// </summary>
        public string Device_Desc = "";

  


        public byte[] IpToBytes(string sip)
        {
            string[] strBytes = sip.Split('.');
            if (strBytes.Length != 4) throw new Exception("格式错误");
            byte[] retBytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    // Convert.ToByte throws for non-numeric text and for values outside 0..255;
                    // the catch turns either case into the single format message.
                    retBytes[i] = Convert.ToByte(strBytes[i]);
                }
                catch
                {
                    throw new Exception("格式错误");
                }
            }
            return retBytes;
        }


        /// <summary>
        ///  IP format check
        /// </summary>
        public string setIP
        {
            // Write-only validator: IpToBytes is called only for its exception, and IP is assigned
            // after it returns, so bad input leaves the previous IP unchanged and the message gets
            // an "IP地址:" prefix.
            set
            {
                try
                {
                    IpToBytes(value);
                    IP = value;
                }
                catch (Exception er)
                {
                    throw new Exception("IP地址:" + er.Message);
                }
            }
        }

        /// <summary>
        ///  Mask format check
        /// </summary>
        public string setMask
        {
            // Same pattern as setIP: Mask changes only when the text parses as four bytes,
            // otherwise the message gets the mask label prefix.
            set
            {
                try
                {
                    IpToBytes(value);
                    Mask = value;
                }
                catch (Exception er)
                {
                    throw new Exception("子网掩码:" + er.Message);
                }
            }
        }
        /// <summary>
        ///  Gate format check
        /// </summary>
        public string setGate
        {
            // Same pattern again for Gate, with the gateway label prefix on failure.
            set
            {
                try
                {
                    IpToBytes(value);
                    Gate = value;
                }
                catch (Exception er)
                {
                    throw new Exception("默认网关:" + er.Message);
                }
            }
        }

        /// <summary>
        /// Takes exactly four hex digits, first pair as the high byte: "0A1B" gives 0x0A &lt;&lt; 8
        /// = 0x0A00, OR 0x1B = 0x0A1B (2587). If only the second pair is invalid, Device_Type
        /// already holds the new high byte when the exception is thrown.
        /// </summary>
        public string setDevice_Type
        {
            set
            {
                if (value.Length != 4)
                {
                    throw new Exception("设备类型错误");
                }
                try
                {
                    Device_Type = (UInt16)(Convert.ToByte(value.Substring(0, 2), 16) << 8);
                    Device_Type |= Convert.ToByte(value.Substring(2, 2), 16);
                }
                catch
                {
                    throw new Exception("设备类型错误");
                }
            }
        }

        public string setDevice_Desc
        {
            set
            {
                // The limit counts UTF-8 bytes, not characters, to match the 32-byte slot
                // SaveToArray writes at offset 28; ten three-byte characters (30 bytes) pass,
                // eleven (33) fail.
                if (Encoding.UTF8.GetBytes(value).Length > 32)
                {
                    throw new Exception("设备名称超过32字节,请确认后再试");
                }
                Device_Desc = value;
            }
        }



        /// <summary>
        /// 从数组中解析远程结构体
        /// </summary>
        /// <param name="arrayData"></param>
        /// <returns></returns>
        public static CxConfig ParseFromArray(byte[] arrayData)
        {
            // Reads offsets 0 through 59 in the same layout SaveToArray writes, with no length
            // check, so a buffer shorter than 60 bytes throws from the indexing or from GetString.
            CxConfig remote = new CxConfig();
            remote.IP = arrayData[0].ToString() + "." + arrayData[1].ToString() + "." + arrayData[2].ToString() + "." + arrayData[3].ToString();
            remote.Mask = arrayData[4].ToString() + "." + arrayData[5].ToString() + "." + arrayData[6].ToString() + "." + arrayData[7].ToString();
            remote.Gate = arrayData[8].ToString() + "." + arrayData[9].ToString() + "." + arrayData[10].ToString() + "." + arrayData[11].ToString();
            // Two-byte values are little-endian: bytes 12 = 0x01 and 13 = 0x03 give 0x0301.
            remote.Device_Type = (UInt16)(arrayData[13] << 8 | arrayData[12]);
            // For the default port, bytes 14 = 0x58 and 15 = 0x1B give 0x1B58 = 7000.
            remote.Protocol_port = (UInt16)(arrayData[15] << 8 | arrayData[14]);
            remote.X1_auto = arrayData[16];
            remote.X1_brate = arrayData[17];
            remote.X1_data = arrayData[18];
            remote.X1_parity = arrayData[19];
            remote.X1_stop = arrayData[20];
            remote.X2_auto = arrayData[21];
            remote.X2_brate= arrayData[22];
            remote.X2_data= arrayData[23];
            remote.X2_parity= arrayData[24];
            remote.X2_stop = arrayData[25];
            remote.Plcnumber = arrayData[26];
            remote.Promode = arrayData[27];
            // SaveToArray pads the 32-byte slot with zeros, and trimming them here gives back the
            // stored text.
            remote.Device_Desc = Encoding.UTF8.GetString(arrayData, 28, 32).Trim('\0');
            return remote;
        }
        /// <summary>
        /// 将配置保存到数组中
        /// </summary>
        /// <param name="arrayData"></param>
        public void SaveToArray(byte[] arrayData)
        {
            byte[] tmp = null;
            // Requires 512 bytes even though only indices 0..59 are written; the remaining bytes
            // are left as the caller filled them.
            if (arrayData.Length < 512) throw new Exception("保存的数值长度不够");
            // Fields assigned directly bypass the set* checks, so IpToBytes validates them here;
            // if Mask or Gate fails, the bytes of the earlier addresses have already been written.
            tmp = IpToBytes(IP);
            arrayData[0] = tmp[0];
            arrayData[1] = tmp[1];
            arrayData[2] = tmp[2];
            arrayData[3] = tmp[3];
            tmp = IpToBytes(Mask);
            arrayData[4] = tmp[0];
            arrayData[5] = tmp[1];
            arrayData[6] = tmp[2];
            arrayData[7] = tmp[3];
            tmp = IpToBytes(Gate);
            arrayData[8] = tmp[0];
            arrayData[9] = tmp[1];
            arrayData[10] = tmp[2];
            arrayData[11] = tmp[3];

            // Low byte first, the order ParseFromArray expects; e.g. Protocol_port 7000 (0x1B58)
            // becomes 0x58 at 14 and 0x1B at 15.
            arrayData[12] = (byte)Device_Type;
            arrayData[13]= (byte)(Device_Type>>8);
            arrayData[14]= (byte)Protocol_port;
            arrayData[15]= (byte)(Protocol_port>>8);
            arrayData[16] = X1_auto;
            arrayData[17] = X1_brate;
            arrayData[18] = X1_data;
            arrayData[19] = X1_parity;
            arrayData[20] = X1_stop;
            arrayData[21] = X2_auto;
            arrayData[22] = X2_brate;
            arrayData[23] = X2_data;
            arrayData[24] = X2_parity;
            arrayData[25] = X2_stop;
            arrayData[26] = Plcnumber;
            arrayData[27] = Promode;
            tmp = Encoding.UTF8.GetBytes(Device_Desc);
            // Copies at most 32 bytes of the UTF-8 text and fills the rest of the slot with 0x00;
            // longer text set directly on Device_Desc is cut at byte 32.
            for (int i = 0; i < 32;i++ )
            {
                if(i<tmp.Length)
                arrayData[28 + i] = tmp[i];
                else
                arrayData[28 + i] = 0x00;
            }
        }

        /// <summary>
        /// Each value equals the index SaveToArray and ParseFromArray use for that field; changing
        /// the layout means changing all three together.
        /// </summary>
        public enum ConfigOffset
        {
            IP_ADDRESS = 0,
            NETMASK_ADDRESS = 4,
            GATEWAY_ADDRESS = 8,
            DEVICE_TYPE= 12,
            PROTOCOL_PORT= 14,
            X1_AUTO = 16,
            X1_BRATE = 17,
            X1_DATA = 18,
            X1_PARITY = 19,
            X1_STOP = 20,
            X2_AUTO =21,
            X2_BRATE=22,
            X2_DATA=23,
            X2_PARITY=24,
            X2_STOP=25,
            PLCNUMBER=26,
            PROMODE=27,
            DEVICE_DESC=28
        };
    
    }

    /// <summary>
    /// Readable form of a status buffer: coded settings become numbers or labels, and request,
    /// response and error counters are kept as raw 32-bit values.
    /// </summary>
    public class CxDiacrisisInfo
    {
        public int Plcnumber;
        public string Promode;
        public string Plctype;

        public int X1_Auto;
        public int X1_Brate_real;
        public int X1_Data_real;
        public string X1_Parity_real;
        public int X1_Stop_real;
        public int X1_Brate_hand;
        public int X1_Data_hand;
        public string X1_Parity_hand;
        public int X1_Stop_hand;
        public int X2_Auto;
        public int X2_Brate_real;
        public int X2_Data_real;
        public string X2_Parity_real;
        public int X2_Stop_real;
        public int X2_Brate_hand;
        public int X2_Data_hand;
        public string X2_Parity_hand;
        public int X2_Stop_hand;

        public int Tcp_count;
        public int Etlan_count;
        public int Modbus_count;

        public UInt32 X1Request;
        public UInt32 X1Response;
        public UInt32 X1Error;

        public UInt32 X2Request;
        public UInt32 X2Response;
        public UInt32 X2Error;

        public UInt32 TcpRequest;
        public UInt32 TcpResponse;
        public UInt32 TcpError;

        public UInt32 ModbusRequest;
        public UInt32 ModbusResponse;

        public UInt32 RunningTime;

        /// <summary>
        /// info must already be allocated, since every field is assigned through it; the buffer
        /// needs at least 92 bytes because the highest index read is 91.
        /// </summary>
        public static void ParseFromArray(byte[] array,  ref CxDiacrisisInfo info)
        {

            // Reads 20 bytes with no trimming, so any zero padding stays at the end of Plctype.
            info.Plctype = Encoding.UTF8.GetString(array, 9, 20);


            info.X1_Auto = array[29];
            // Baud code table: 0..5 give 9600, 19200, 38400, 57600, 115200, 230400, and any other
            // code gives 0; e.g. code 4 means 115200.
            if (array[30] == 0)
                info.X1_Brate_real = 9600;
            else if (array[30] == 1)
                info.X1_Brate_real = 19200;
            else if (array[30] == 2)
                info.X1_Brate_real = 38400;
            else if (array[30] == 3)
                info.X1_Brate_real = 57600;
            else if (array[30] == 4)
                info.X1_Brate_real = 115200;
            else if (array[30] == 5)
                info.X1_Brate_real = 230400;
            else info.X1_Brate_real = 0;
            // The "hand" settings at 34..37 use the same code tables as the "real" settings at
            // 30..33.
            if (array[34] == 0)
                info.X1_Brate_hand = 9600;
            else if (array[34] == 1)
                info.X1_Brate_hand = 19200;
            else if (array[34] == 2)
                info.X1_Brate_hand = 38400;
            else if (array[34] == 3)
                info.X1_Brate_hand = 57600;
            else if (array[34] == 4)
                info.X1_Brate_hand = 115200;
            else if (array[34] == 5)
                info.X1_Brate_hand = 230400;
            else info.X1_Brate_hand = 0;

            // Data bits: code 0 means 7, code 1 means 8, anything else 0.
            if (array[31] == 0)
                info.X1_Data_real = 7;
            else if (array[31] == 1)
                info.X1_Data_real = 8;
            else info.X1_Data_real = 0;

            if (array[35] == 0)
                info.X1_Data_hand = 7;
            else if (array[35] == 1)
                info.X1_Data_hand = 8;
            else info.X1_Data_hand = 0;

            // Parity: codes 0, 1, 2 give "None", "Even", "Odd"; an unknown code gives an empty
            // string.
            if (array[32] == 0)
                info.X1_Parity_real = "None";
            else if (array[32] == 1)
                info.X1_Parity_real = "Even";
            else if (array[32] == 2)
                info.X1_Parity_real = "Odd";
            else info.X1_Parity_real = "";

            if (array[36] == 0)
                info.X1_Parity_hand = "None";
            else if (array[36] == 1)
                info.X1_Parity_hand = "Even";
            else if (array[36] == 2)
                info.X1_Parity_hand = "Odd";
            else info.X1_Parity_hand = "";
            
            
            // Stop bits: code 0 means 1 and code 1 means 2, so this coding differs from the 1 and
            // 2 values noted on the CxConfig stop fields.
            if (array[33] == 0)
                info.X1_Stop_real = 1;
            else if (array[33] == 1)
                info.X1_Stop_real = 2;
            else info.X1_Stop_real = 0;

            if (array[37] == 0)
                info.X1_Stop_hand = 1;
            else if (array[37] == 1)
                info.X1_Stop_hand = 2;
            else info.X1_Stop_hand = 0;

            // The X2 block repeats the X1 layout nine bytes later: auto at 38, real settings
            // 39..42, hand settings 43..46.
            info.X2_Auto =  array[38];
            if (array[39] == 0)
                info.X2_Brate_real = 9600;
            else if (array[39] == 1)
                info.X2_Brate_real = 19200;
            else if (array[39] == 2)
                info.X2_Brate_real = 38400;
            else if (array[39] == 3)
                info.X2_Brate_real = 57600;
            else if (array[39] == 4)
                info.X2_Brate_real = 115200;
            else if (array[39] == 5)
                info.X2_Brate_real = 230400;
            else info.X2_Brate_real = 0;

            if (array[43] == 0)
                info.X2_Brate_hand = 9600;
            else if (array[43] == 1)
                info.X2_Brate_hand = 19200;
            else if (array[43] == 2)
                info.X2_Brate_hand = 38400;
            else if (array[43] == 3)
                info.X2_Brate_hand = 57600;
            else if (array[43] == 4)
                info.X2_Brate_hand = 115200;
            else if (array[43] == 5)
                info.X2_Brate_hand = 230400;
            else info.X2_Brate_hand = 0;

            if (array[40] == 0)
                info.X2_Data_real = 7;
            else if (array[40] == 1)
                info.X2_Data_real = 8;
            else info.X2_Data_real = 0;
            if (array[44] == 0)
                info.X2_Data_hand = 7;
            else if (array[44] == 1)
                info.X2_Data_hand = 8;
            else info.X2_Data_hand = 0;
            if (array[41] == 0)
                info.X2_Parity_real = "None";
            else if (array[41] == 1)
                info.X2_Parity_real = "Even";
            else if (array[41] == 2)
                info.X2_Parity_real = "Odd";
            else info.X2_Parity_real = "";

            if (array[45] == 0)
                info.X2_Parity_hand = "None";
            else if (array[45] == 1)
                info.X2_Parity_hand = "Even";
            else if (array[45] == 2)
                info.X2_Parity_hand = "Odd";
            else info.X2_Parity_hand = "";

            if (array[42] == 0)
                info.X2_Stop_real = 1;
            else if (array[42] == 1)
                info.X2_Stop_real = 2;
            else info.X2_Stop_real = 0;

            if (array[46] == 0)
                info.X2_Stop_hand = 1;
            else if (array[46] == 1)
                info.X2_Stop_hand = 2;
            else info.X2_Stop_hand = 0;

            // Only codes 0 and 1 have labels; other values give an empty string.
            if (array[91] == 0)
                info.Promode = "C-Mode";
            else if (array[91] == 1)
                info.Promode = "NT-Link";
            else
                info.Promode = "";

            // These three counts are single bytes, so they range from 0 to 255.
            info.Tcp_count = array[71];
            info.Etlan_count = array[72];
            info.Modbus_count = array[73];
            info.Plcnumber=array[90];
            // Counters are little-endian 32-bit: bytes 47..50 = 10 27 00 00 give 0x00002710 =
            // 10000.
            info.X1Request = (UInt32)(array[47] | array[48] << 8 | array[49] << 16 | array[50] << 24);
            info.X1Response = (UInt32)(array[51] | array[52] << 8 | array[53] << 16 | array[54] << 24);
            info.X2Request = (UInt32)(array[59] | array[60] << 8 | array[61] << 16 | array[62] << 24);
            info.X2Response = (UInt32)(array[63] | array[64] << 8 | array[65] << 16 | array[66] << 24);
            info.TcpRequest = (UInt32)(array[74] | array[75] << 8 | array[76] << 16 | array[77] << 24);
            info.TcpResponse = (UInt32)(array[78] | array[79] << 8 | array[80] << 16 | array[81] << 24);
            info.RunningTime = (UInt32)(array[86] | array[87] << 8 | array[88] << 16 | array[89] << 24);
            info.X1Error = (UInt32)(array[55] | array[56] << 8 | array[57] << 16 | array[58] << 24);
            info.X2Error = (UInt32)(array[67] | array[68] << 8 | array[69] << 16 | array[70] << 24);
            info.TcpError = (UInt32)(array[82] | array[83] << 8 | array[84] << 16 | array[85] << 24);
  
        }


        /// <summary>
        /// Each value is the start index ParseFromArray reads for that field; counters take four
        /// bytes from their offset.
        /// </summary>
        public enum DiacrisisOffset
        {
            Plctype = 9,

            X1_Auto = 29,
            X1_Brate_real = 30,
            X1_Data_real = 31,
            X1_Parity_real = 32,
            X1_Stop_real = 33,
            X1_Brate_hand = 34,
            X1_Data_hand = 35,
            X1_Parity_hand = 36,
            X1_Stop_hand = 37,
            X2_Auto = 38,
            X2_Brate_real = 39,
            X2_Data_real = 40,
            X2_Parity_real = 41,
            X2_Stop_real = 42,
            X2_Brate_hand = 43,
            X2_Data_hand = 44,
            X2_Parity_hand = 45,
            X2_Stop_hand = 46,

            X1Request = 47,
            X1Response = 51,
            X1Error = 55,
            X2Request = 59,
            X2Response = 63,
            X2Error = 67,
            Tcp_count = 71,
            Etlan_count = 72,
            Modbus_count = 73,
            TcpRequest = 74,
            TcpResponse = 78,
            TcpError = 82,
            RunningTime = 86,
            Plcnumber = 90,
            Promode = 91,
        }
    
    }
	
    /// <summary>
    /// Decoded description of one device; ParseFromArray builds it from a received buffer and
    /// resolves DeviceTypeName through the shared DeviceType table.
    /// </summary>
    public class DeviceInfo
    {


        /// <summary>
        /// Keys are four uppercase hex digits, class byte then type byte, e.g. "0301"; the table
        /// stays null until Init runs.
        /// </summary>
        public static Dictionary<string, string> DeviceType ;

        /// <summary>
        /// Device type as four hex digits built from bytes 5 (low) and 6 (high).
        /// </summary>
        public string mDeviceType = "";//原始数据类型
        public string IP_ADDRESS = "";
        public string NETMASK_ADDRESS = "";
        public string GATEWAY_ADDRESS = "";
        public string mMACAddr = "";
        public string SerialNumber = "";
        public string VersionString = "";
        public string DeviceName = "";
        public string DeviceTypeName = "";
        public string DeviceOutDate = "";//设备出厂
        public string DeviceDesc = "";//设备描述
        public string LOCAL_IP_ADDRESS = "";

        public byte PLC_TYPE_EA = 0;
        public byte PLC_CLASS = 0;
        public byte PLC_TYPE = 0;
        /// <summary>
        /// Set from byte 126 by ParseFromArray: true when that byte is zero.
        /// </summary>
        public bool IsSame = true;//是否有分控


        /// <summary>
        /// Fills the name table once; it can be called repeatedly.
        /// </summary>
        public static void Init()
        {
            // Dictionary.Add throws on an existing key, so the null check keeps a second call from
            // failing.
            if (DeviceInfo.DeviceType == null)
            {
                DeviceInfo.DeviceType = new Dictionary<string, string>();
                DeviceInfo.DeviceType.Add("0000", "Bootloader");
                DeviceInfo.DeviceType.Add("0101", "西门子S7200");
                DeviceInfo.DeviceType.Add("0102", "西门子S7300");
                DeviceInfo.DeviceType.Add("0103", "西门子S7300 PRO");
                DeviceInfo.DeviceType.Add("0104", "西门子S7200 NC");
                DeviceInfo.DeviceType.Add("0105", "西门子S7200 PRO");
                DeviceInfo.DeviceType.Add("0106", "西门子S7 3C");
                DeviceInfo.DeviceType.Add("0107", "创为BP");
                DeviceInfo.DeviceType.Add("0201", "三菱FX");
                DeviceInfo.DeviceType.Add("0202", "三菱Q");
                DeviceInfo.DeviceType.Add("0203", "三菱A");
                DeviceInfo.DeviceType.Add("0301", "欧姆龙CP/CJ");
                DeviceInfo.DeviceType.Add("0302", "欧姆龙CX");
                DeviceInfo.DeviceType.Add("0401", "松下FP");
                DeviceInfo.DeviceType.Add("0501", "台达DVP");
                DeviceInfo.DeviceType.Add("0502", "台达DVP");
                DeviceInfo.DeviceType.Add("0601", "光洋KYO");
                DeviceInfo.DeviceType.Add("0701", "Modbus设备");
                DeviceInfo.DeviceType.Add("0801", "NAT网桥");
                DeviceInfo.DeviceType.Add("0802", "NAT-S7网桥");
                DeviceInfo.DeviceType.Add("0803", "NAT-FX5U网桥");
                DeviceInfo.DeviceType.Add("0804", "NAT-Q网桥");
                DeviceInfo.DeviceType.Add("0805", "NAT-安川MP");
                DeviceInfo.DeviceType.Add("0806", "NAT-海天注塑机");
                DeviceInfo.DeviceType.Add("0901", "立达纺机RIETER");
                DeviceInfo.DeviceType.Add("1001", "汇川HnU");
                DeviceInfo.DeviceType.Add("1101", "信捷XJ");
                DeviceInfo.DeviceType.Add("1201", "B&R2003");
                DeviceInfo.DeviceType.Add("1202", "B&R2003HMI");
                DeviceInfo.DeviceType.Add("1301", "永宏FB");
                DeviceInfo.DeviceType.Add("1401", "产电LS");
                DeviceInfo.DeviceType.Add("1501", "富士NB");
                DeviceInfo.DeviceType.Add("1601", "大连立达");
                DeviceInfo.DeviceType.Add("1701", "基恩士KV");
                DeviceInfo.DeviceType.Add("1801", "海天HT");
                DeviceInfo.DeviceType.Add("1901", "丰炜VGR");
                DeviceInfo.DeviceType.Add("2001", "注塑机KEBA");
                DeviceInfo.DeviceType.Add("2101", "安川MP");
                DeviceInfo.DeviceType.Add("2201", "罗克韦尔AB");
            }
        
        }

        /// <summary>
        /// Needs at least 127 bytes because the highest index read is 126; the branch on the device
        /// type picks which layout the serial, version and class fields use.
        /// </summary>
        public static DeviceInfo ParseFromArray(byte[] dataRecv)
        {
            UInt32 val = 0;
            DeviceInfo device = new DeviceInfo();
            // Byte 5 is low and byte 6 high: 0x01 and 0x03 give 0x0301, formatted "0301".
            val = (UInt16)(dataRecv[5] | dataRecv[6] << 8);
            device.mDeviceType = val.ToString("X4");

            // Type "0000" takes the else branch below with its own serial and name; any other type
            // reads version, name, description and date.
            if (device.mDeviceType != "0000")
            {
                // The serial here is three bytes, big-endian, from 22 to 24, padded to six digits,
                // e.g. 00 30 39 is 0x003039 = 12345, shown as "012345".
                device.SerialNumber = (dataRecv[24] | dataRecv[23] << 8 | dataRecv[22] << 16).ToString("D6");

                device.VersionString = dataRecv[36].ToString();
                device.VersionString += ".";
                device.VersionString += dataRecv[33].ToString();
                device.VersionString += ".";
                device.VersionString += dataRecv[34].ToString();
                device.VersionString += ".";
                device.VersionString += dataRecv[35].ToString();
                // Name and description are fixed-width slots (24 bytes at 37, 32 at 61) padded
                // with zeros, which the trims remove.
                device.DeviceName = System.Text.Encoding.UTF8.GetString(dataRecv, 37, 24);
                device.DeviceName = device.DeviceName.Trim('\0');
                device.DeviceDesc = System.Text.Encoding.UTF8.GetString(dataRecv, 61, 32);
                device.DeviceDesc = device.DeviceDesc.Trim('\0');
                // Year is big-endian in bytes 27..28, then month and day padded to two digits, so
                // month 3 becomes "03".
                device.DeviceOutDate = (dataRecv[27] << 8 | dataRecv[28]).ToString() + "-" + dataRecv[29].ToString("D2") + "-" + dataRecv[30].ToString("D2");
                device.PLC_TYPE_EA = dataRecv[121];
                // When byte 121 holds 0xEA, class and type come from bytes 122 and 123; otherwise
                // they reuse the device type bytes, class from 6 (high) and type from 5 (low).
                if (device.PLC_TYPE_EA == 0xEA)
                {
                    device.PLC_CLASS = dataRecv[122];
                    device.PLC_TYPE = dataRecv[123];
                }
                else
                {
                    device.PLC_CLASS = dataRecv[6];
                    device.PLC_TYPE = dataRecv[5];
                }
            }
            else
            {

                // Serial is three little-endian 32-bit words from 22..33, each printed as eight
                // hex digits: bytes 78 56 34 12 give "12345678", giving 24 characters in all.
                val = (UInt32)(dataRecv[22] | dataRecv[23] << 8 | dataRecv[24] << 16 | dataRecv[25] << 24);
                device.SerialNumber = val.ToString("X8");

                val = (UInt32)(dataRecv[26] | dataRecv[27] << 8 | dataRecv[28] << 16 | dataRecv[29] << 24);
                device.SerialNumber += val.ToString("X8");

                val = (UInt32)(dataRecv[30] | dataRecv[31] << 8 | dataRecv[32] << 16 | dataRecv[33] << 24);
                device.SerialNumber += val.ToString("X8");

                device.VersionString = "0.0.0";
                device.DeviceName = "EXC-Bootloader";
                device.DeviceDesc = "";
                // PLC_TYPE_EA stays 0 on this path, so the name lookup below still uses
                // mDeviceType "0000" rather than these two bytes.
                device.PLC_CLASS = dataRecv[122];
                device.PLC_TYPE = dataRecv[123];
            }

            // Without the 0xEA marker the key is mDeviceType; with it the key is rebuilt from
            // PLC_CLASS and PLC_TYPE.
            try
            {
                if (device.PLC_TYPE_EA != 0xEA)
                {
                    device.DeviceTypeName = DeviceInfo.DeviceType[device.mDeviceType];
                }
                else
                {
                    // The key is class then type in two-digit hex each, e.g. class 0x03 and type
                    // 0x01 give "0301".
                    device.DeviceTypeName = DeviceInfo.DeviceType[device.PLC_CLASS.ToString("X2") + device.PLC_TYPE.ToString("X2")];
                }
            }
            catch
            {
                // Reached for a key missing from the table and also when Init has not run and
                // DeviceType is null, since the catch takes every exception.
                device.DeviceTypeName = "未知";
            }
            // Addresses occupy bytes 7..18, four bytes each, printed as dotted decimal.
            device.IP_ADDRESS = dataRecv[7].ToString() + "." + dataRecv[8].ToString() + "." + dataRecv[9].ToString() + "." + dataRecv[10].ToString();
            device.NETMASK_ADDRESS = dataRecv[11].ToString() + "." + dataRecv[12].ToString() + "." + dataRecv[13].ToString() + "." + dataRecv[14].ToString();
            device.GATEWAY_ADDRESS = dataRecv[15].ToString() + "." + dataRecv[16].ToString() + "." + dataRecv[17].ToString() + "." + dataRecv[18].ToString();
            // BitConverter.ToString gives hyphen-separated uppercase hex for bytes 19..24, e.g.
            // "00-1A-2B-3C-4D-5E".
            device.mMACAddr = BitConverter.ToString(dataRecv, 19, 6);
            device.IsSame = dataRecv[0x7e] == 0;
            return device;

        }
        /// <summary>
        /// Start index of each field ParseFromArray reads; 0x7e used for IsSame is 126.
        /// </summary>
        public enum SettingOffset
        {
            DEVICE_TYPE = 5,
            IP_ADDRESS = 7,
            NETMASK_ADDRESS = 11,
            GATEWAY_ADDRESS = 15,
            MAC_ADDRESS = 19,
            SERIAL_NUMBER = 22,
            OUT_DATE = 27,
            VERSION = 33,
            DEVICE_NAME = 37,
            DEVICE_DESC = 61,

            PLC_TYPE_EA = 121,
            PLC_CLASS = 122,
            PLC_TYPE = 123,
            IS_SAME = 126,
        }
    }



}
