/*
 * Describes one mapping entry between a range of Modbus registers and a range of PLC memory, and
 * formats and serializes it. The same S7Reg index selects an area from different tables: the S7
 * switch blocks (DB/M/I/Q), the YASKAWA tables or either MEL table, depending on which Get/Calc
 * pair the caller uses. Each Calc*Count method sets S7Count from ModbusCount, and the matching
 * Get*Slave method then prints the inclusive address range from S7Addr and S7Count.
 * ToArray/FromArray and ToArraySlave/FromArraySlave pack entries into 20-byte records and read
 * them back, each pair with its own tag byte.
 */
using System;
using System.Collections.Generic;

namespace PriveLix
{
    /// <summary>
    /// The fields are public and mutable. The serializers change S7RegNum, StateRegNum and
    /// S7BitOffset on the items they write, so list entries can differ after a save.
    /// </summary>
    public class S7ModbusItem : ClientItem
    {
        /// <summary>
        /// Written and read only by the ToArray/FromArray pair; the slave pair always sets it to 0.
        /// </summary>
        public byte S7Id = 0x02;
        public byte S7Reg;        // 0x00=DB 0x01=M 0x02=I 0x03=Q
        /// <summary>
        /// Values 0 to 7 select one bit. Any value of 8 or more means a byte or word range, and
        /// ToArray stores every such value as 0xff.
        /// </summary>
        public byte S7BitOffset = 0xff;
        public ushort S7RegNum = 1;
        /// <summary>
        /// Only the low 24 bits are serialized (bytes 5 to 7), so addresses at or above 0x1000000
        /// do not survive a round trip.
        /// </summary>
        public uint S7Addr;     // 偏移的地址
        public ushort S7Count = 2;
        /// <summary>
        /// GetDirection shows the value 1 as "&lt;&lt;" and any other value as "&gt;&gt;".
        /// </summary>
        public byte ModbusToS7 = 1;
        public byte ModbusId = 1;
        public byte ModbusReg = 2;    // 0x00=COIL 0x01=DISCRETE 0x02=HOLDING 0x03=INPUT
        public ushort ModbusStart;
        public ushort ModbusCount = 1;
        public byte Mode = 1;
        public byte ModbusId2 = 1;
        /// <summary>
        /// When this is 1, ToArray writes an extra 20-byte state record after the entry.
        /// </summary>
        public byte StateEnable;
        public byte StateReg;        // 0x00=DB 0x01=M 0x02=I 0x03=Q
        public uint StateAddr;   // 偏移的地址
        public ushort StateRegNum = 1;
        /// <summary>
        /// Neither CopyFrom nor the deserializers set this, so copies keep their own value and
        /// parsed items keep true.
        /// </summary>
        public bool IsEdit = true;

        /// <summary>
        /// Indexed by ModbusReg: coils and discrete inputs are 1 bit wide, holding and input
        /// registers 16. The trailing zeros match neither 1 nor 16, so the Calc methods fall
        /// through to a one-to-one count.
        /// </summary>
        public static byte[] MODBUS_REG_BITS = { 1, 1, 16, 16,0,0,0 };

        public static string[] MODBUS_REG_NAME = { "[01]CoilStatus", "[02]DiscreteInput", "[03]HoldingRegister", "[04]InputRegister" };

        /// <summary>
        /// The three YASKAWA arrays run in parallel by S7Reg: bit width, radix for printing the
        /// address, and area name.
        /// </summary>
        public static byte[] YASKAWA_REG_BITS =    { 16, 16, 16, 16, 1, 1,  1,  1 };
        public static byte[] YASKAWA_REG_BASE =    { 16, 16, 10, 10, 16,16, 10, 10 };
        public static string[] YASKAWA_REG_NAME =   { "IW", "OW", "SW", "MW", "IB", "OB", "SB", "MB" };

        /// <summary>
        /// The three MEL arrays run in parallel with 22 entries each. Radix 8 or 16 makes
        /// Convert.ToString print X and Y style addresses in octal or hex.
        /// </summary>
        public static byte[] MEL_REG_BITS = { 16, 16, 16, 16, 16, 16, 16,
                                               1,1,1,1,1,1,1,1,1,1,1,1,1,1,1
                                            };
        public static byte[] MEL_REG_BASE = { 10, 10, 16, 16, 10, 10, 10,
                                               8,8,16,10,10,10,10,10,16,10, 10,10,10,10, 10
                                              };
        public static string[] MEL_REG_NAME = { "D","SD","W","SW","TN","STN","CN",
                                                   "X","Y","B","CS","CC","F","S", "L", "SB","M","SM","STS","STC","TS","TC"
                                                 };

        /// <summary>
        /// The three MELQN arrays run in parallel with 28 entries each, indexed by S7Reg.
        /// </summary>
        public static byte[] MELQN_REG_BITS = { 16, 16, 16, 16, 16, 16, 16, 16, 16,
                                               1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,16
                                            };
        public static byte[] MELQN_REG_BASE = { 10, 10, 16, 16, 10, 10, 10, 10, 10,
                                               16,16,10,10,10,10,16,10, 10,10,10,10,
                                               10,16,10,10,16,16,10
                                              };
        public static string[] MELQN_REG_NAME = { "D","SD","W","SW","TN","SN","CN","Z","R",
                                                   "Y","DY","M","SM","S","V","B","TS","TC","SS","SC","CS", "CC","SB","F", "L", "X","DX","ZR"
                                                 };
        /// <summary>
        /// Pairs MELQN device names with byte codes. The member names follow MELQN_REG_NAME, and
        /// there is no member for ZR.
        /// </summary>
        public enum RegCode_QN
        {
            REG_D_CODE =    0xa8,
            REG_SD_CODE =   0xa9,
            REG_W_CODE =   0xb4,
            REG_SW_CODE =   0xb5,
            REG_TN_CODE =   0xc2,
            REG_SN_CODE =   0xc8,
            REG_CN_CODE =   0xc5,
            REG_Z_CODE =   0xcc,
            REG_R_CODE =   0xaf,
            REG_Y_CODE =   0x9d,
            REG_DY_CODE =   0xa3,
            REG_M_CODE =   0x90,
            REG_SM_CODE =   0x91,
            REG_S_CODE =   0x98,
            REG_V_CODE =   0x94,
            REG_B_CODE =   0xa0,
            REG_TS_CODE =   0xc1,
            REG_TC_CODE =   0xc0,
            REG_SS_CODE =   0xc7,
            REG_SC_CODE =   0xc6,
            REG_CS_CODE =   0xc4,
            REG_CC_CODE =   0xc3,
            REG_SB_CODE =   0xa1,
            REG_F_CODE =   0x93,
            REG_L_CODE =   0x92,
            REG_X_CODE =   0x9c,
            REG_DX_CODE =   0xa2,
        };
        /// <summary>
        /// Copies the mapping, direction, mode and state fields. ModbusId2, IsEdit and anything
        /// inherited from ClientItem stay as they were on the target.
        /// </summary>
        public void CopyFrom(S7ModbusItem src)
        {
            this.S7Id = src.S7Id;
            this.S7Reg = src.S7Reg;
            this.S7BitOffset = src.S7BitOffset;
            this.S7RegNum = src.S7RegNum;
            this.S7Addr = src.S7Addr;
            this.S7Count = src.S7Count;
            this.ModbusToS7 = src.ModbusToS7;
            this.ModbusId = src.ModbusId;
            this.ModbusReg = src.ModbusReg;
            this.ModbusStart = src.ModbusStart;
            this.ModbusCount = src.ModbusCount;
            this.Mode = src.Mode;
            this.StateAddr = src.StateAddr;
            this.StateEnable = src.StateEnable;
            this.StateReg = src.StateReg;
            this.StateRegNum = src.StateRegNum;
        }

        //---------------------
        public string GetYASKAWASlave()
        {
            // Out-of-range areas give an empty string here, while the MEL formatters index without
            // a check and throw IndexOutOfRangeException.
            if (S7Reg >= YASKAWA_REG_NAME.Length) return "";
            string name = YASKAWA_REG_NAME[S7Reg];
            byte bits = YASKAWA_REG_BITS[S7Reg];
            int baseval = YASKAWA_REG_BASE[S7Reg];
            // Bit areas print as word.bit, with the word in the table radix and the bit as
            // decimal. Example: IB, S7Addr 35, S7Count 10 gives word 35/16=2 bit 3 to word 44/16=2
            // bit 12, so "IB[2.3] - IB[2.12]".
            if (bits == 1)
                return string.Format("{0}[{1}.{2}] - {3}[{4}.{5}]", name, Convert.ToString(S7Addr / 16, baseval).ToUpper(), S7Addr % 16, name,
                    Convert.ToString(((S7Addr + S7Count - 1) / 16), baseval).ToUpper(), (S7Addr + S7Count - 1) % 16);
            else return string.Format("{0}[{1}] - {2}[{3}]", name, Convert.ToString(S7Addr, baseval).ToUpper(), name, Convert.ToString((S7Addr + S7Count - 1), baseval).ToUpper());
        }
        /// <summary>
        /// Converts the Modbus count into units of the PLC area: words to words and bits to bits
        /// copy the count, bits into words round up, words into bits multiply by 16.
        /// </summary>
        public void CalcYASKAWACount()
        {
            int bits = YASKAWA_REG_BITS[S7Reg];
            int mbbits = MODBUS_REG_BITS[ModbusReg];
            // Example: 20 coils into a 16-bit area gives (20-1)/16+1 = 2 words. 20 registers into
            // a bit area gives 320 bits. Any ModbusCount of 4096 or more wraps around in the
            // ushort cast.
            if (bits == 16 && mbbits == 16)
                S7Count = ModbusCount;
            else if (bits == 16 && mbbits == 1)
                S7Count = (ushort)((ModbusCount - 1) / 16 + 1);
            else if (bits == 1 && mbbits == 16)
                S7Count = (ushort)(ModbusCount * 16);
            else S7Count = ModbusCount;
        }

        //---------------------
        public string GetMELSlave()
        {
            // The address is printed without ToUpper, so hex areas such as W show lowercase
            // digits; the range is S7Addr to S7Addr+S7Count-1.
            string name = MEL_REG_NAME[S7Reg];
            int baseval = MEL_REG_BASE[S7Reg];
            return string.Format("{0}{1} - {2}{3}", name, Convert.ToString(S7Addr, baseval), name, Convert.ToString((S7Addr + S7Count - 1), baseval));
        }
        /// <summary>
        /// Uses the same conversion rules as CalcYASKAWACount, but with the MEL bit widths.
        /// </summary>
        public void CalcMELCount()
        {
            int bits = MEL_REG_BITS[S7Reg];
            int mbbits = MODBUS_REG_BITS[ModbusReg];
            if (bits == 16 && mbbits == 16)
                S7Count = ModbusCount;
            else if (bits == 16 && mbbits == 1)
                S7Count = (ushort)((ModbusCount - 1) / 16 + 1);
            else if (bits == 1 && mbbits == 16)
                S7Count = (ushort)(ModbusCount * 16);
            else S7Count = ModbusCount;
        }
        //---------------------
        public string GetMELQNSlave()
        {
            // Same format as GetMELSlave, using the 28-entry MELQN tables.
            string name = MELQN_REG_NAME[S7Reg];
            int baseval = MELQN_REG_BASE[S7Reg];
            return string.Format("{0}{1} - {2}{3}", name, Convert.ToString(S7Addr, baseval), name, Convert.ToString((S7Addr + S7Count - 1), baseval));
        }
        /// <summary>
        /// Uses the same conversion rules as CalcYASKAWACount, but with the MELQN bit widths.
        /// </summary>
        public void CalcMELQNCount()
        {
            int bits = MELQN_REG_BITS[S7Reg];
            int mbbits = MODBUS_REG_BITS[ModbusReg];
            if (bits == 16 && mbbits == 16)
                S7Count = ModbusCount;
            else if (bits == 16 && mbbits == 1)
                S7Count = (ushort)((ModbusCount - 1) / 16 + 1);
            else if (bits == 1 && mbbits == 16)
                S7Count = (ushort)(ModbusCount * 16);
            else S7Count = ModbusCount;
        }



        /// <summary>
        /// Builds the S7 side text for the slave view. The Modbus register type decides whether the
        /// range is shown as words or bytes (types 2 and 3) or as bits (types 0 and 1).
        /// </summary>
        public string GetS7Slave()
        {
            if (S7Reg == 0) // DB, DBW, DBB
            {
                // An offset of 8 or more means the entry covers a range of bytes or words. An
                // offset of 0 to 7 addresses the single bit S7Addr.S7BitOffset, and the count is
                // not shown.
                if (S7BitOffset >= 8)
                {
                    // Holding and input registers map to data-block words, and coils and discrete
                    // inputs to data-block bytes.
                    if (ModbusReg == 2 || ModbusReg == 3)
                        return string.Format("DB{0}.DBW{1} - DBW{2}", S7RegNum, S7Addr, S7Addr + S7Count - 1);
                    else
                        return string.Format("DB{0}.DBB{1}.0 - DBB{2}.0", S7RegNum, S7Addr, S7Addr + S7Count - 1);
                }
                else
                    return string.Format("DB{0}.DBB{1}.{2}", S7RegNum, S7Addr, S7BitOffset);
            }
            // Any S7Reg above 3 returns an empty string.
            string sreg = "";
            if (S7Reg == 1)
            {
                if (ModbusReg == 2 || ModbusReg == 3) sreg = "MB";
                else sreg = "M";
            }
            else if (S7Reg == 2)
            {
                if (ModbusReg == 2 || ModbusReg == 3) sreg = "IB";
                else sreg = "I";
            }
            else if (S7Reg == 3)
            {
                if (ModbusReg == 2 || ModbusReg == 3) sreg = "QB";
                else sreg = "Q";
            }
            else return "";
            if (S7BitOffset >= 8)
            {
                // For bit types, the end bit comes from ModbusCount, not S7Count. Example: M,
                // S7Addr 10, S7Count 2, ModbusCount 12 gives "M10.0 - 11.3", because (12-1)%8 = 3.
                if (ModbusReg == 2 || ModbusReg == 3)
                    return string.Format("{0}{1} - {2}", sreg, S7Addr, S7Addr + S7Count - 1);
                else
                    return string.Format("{0}{1}.0 - {2}.{3}", sreg, S7Addr, S7Addr + S7Count - 1, (ModbusCount - 1) % 8);
            }
            else
                return string.Format("{0}{1}.{2}", sreg, S7Addr, S7BitOffset);

        }

        // ======================================================================
        public string GetS7()
        {
            // Unlike GetS7Slave, this always shows byte addressing and puts the S7 station id in
            // front.
            if (S7Reg == 0) // DB, DBW, DBB
            {
                if (S7BitOffset >= 8)
                {
                    return string.Format("ID:{0} DB{1}.DBB{2} - DBB{3}", S7Id, S7RegNum, S7Addr, S7Addr + S7Count - 1);
                }
                else
                    return string.Format("ID:{0} DB{1}.DBB{2}.{3}", S7Id, S7RegNum, S7Addr, S7BitOffset);
            }
            string sreg = "";
            // Areas 1 to 3 are shown as MB, IB or QB whatever the Modbus type, and other values
            // return "".
            if (S7Reg == 1) sreg = "MB";
            else if (S7Reg == 2) sreg = "IB";
            else if (S7Reg == 3) sreg = "QB";
            else return "";
            if (S7BitOffset >= 8)
            {
                return string.Format("ID:{0} {1}{2} - {3}", S7Id, sreg, S7Addr, S7Addr + S7Count - 1);
            }
            else
                return string.Format("ID:{0} {1}{2}.{3}", S7Id, sreg, S7Addr, S7BitOffset);
        }
        /// <summary>
        /// Only the exact value 1 means Modbus to S7.
        /// </summary>
        public string GetDirection()
        {
            if (ModbusToS7 == 1)
                return "<<";
            else
                return ">>";
        }

        // ======================================================================
        public string GetModbusSlave()
        {
            // The range is inclusive and uses int arithmetic, so a ModbusCount of 0 prints an end
            // one below the start, for example "[5-4]".
            if (ModbusReg == 2)
            {
                return string.Format("[03]HoldingRegister[{0}-{1}]", ModbusStart, ModbusStart + ModbusCount - 1);
            }
            else if (ModbusReg == 3)
            {
                return string.Format("[04]InputRegister[{0}-{1}]", ModbusStart, ModbusStart + ModbusCount - 1);
            }
            string sreg = "";
            if (ModbusReg == 0)
            {
                sreg = "[01]CoilStatus";
            }
            else if (ModbusReg == 1)
            {
                sreg = "[02]DiscreteInput";
            }
            else return "";
            // ModbusReg values above 3 have already returned "".
            return string.Format("{0}[{1}-{2}]", sreg, ModbusStart, ModbusStart + ModbusCount - 1);
        }
        /// <summary>
        /// Same text as GetModbusSlave, with the Modbus unit id in front.
        /// </summary>
        public string GetModbus()
        {
            if (ModbusReg == 2)
            {
                return string.Format("ID:{0} [03]HoldingRegister[{1}-{2}]", ModbusId, ModbusStart, ModbusStart + ModbusCount - 1);
            }
            else if (ModbusReg == 3)
            {
                return string.Format("ID:{0} [04]InputRegister[{1}-{2}]", ModbusId, ModbusStart, ModbusStart + ModbusCount - 1);
            }
            string sreg = "";
            if (ModbusReg == 0)
            {
                sreg = "[01]CoilStatus";
            }
            else if (ModbusReg == 1)
            {
                sreg = "[02]DiscreteInput";
            }
            else return "";
            return string.Format("ID:{0} {1}[{2}-{3}]", ModbusId, sreg, ModbusStart, ModbusStart + ModbusCount - 1);
        }

        // ======================================================================
        public static int ToArray(byte[] data, int pos, List<S7ModbusItem> list)
        {
            // Each entry takes 20 bytes, or 40 with a state record. The caller must size data for
            // this, or the writes throw IndexOutOfRangeException. The return value is the offset
            // just past the last record.
            for (int i = 0; i < list.Count; ++i)
            {
                // Tag 11 marks a mapping record, and FromArray reads only while it sees this tag.
                data[pos] = 11;
                data[pos + 1] = list[i].S7Id;
                data[pos + 2] = list[i].S7Reg;
                // This resets the in-memory item as well, so a DB number entered for a non-DB area
                // is lost.
                if (list[i].S7Reg != 0) list[i].S7RegNum = 0;
                data[pos + 3] = (byte)list[i].S7RegNum;
                data[pos + 4] = (byte)(list[i].S7RegNum >> 8);
                // All multi-byte fields are little-endian, and the address is cut to 3 bytes.
                data[pos + 5] = (byte)list[i].S7Addr;
                data[pos + 6] = (byte)(list[i].S7Addr >> 8);
                data[pos + 7] = (byte)(list[i].S7Addr >> 16);
                data[pos + 8] = (byte)list[i].S7Count;
                data[pos + 9] = (byte)(list[i].S7Count >> 8);
                data[pos + 10] = list[i].ModbusId;
                data[pos + 11] = list[i].ModbusReg;
                data[pos + 12] = (byte)list[i].ModbusStart;
                data[pos + 13] = (byte)(list[i].ModbusStart >> 8);
                data[pos + 14] = (byte)list[i].ModbusCount;
                data[pos + 15] = (byte)(list[i].ModbusCount >> 8);
                data[pos + 16] = list[i].ModbusToS7;
                // Offsets of 8 or more are stored as 0xff so that every range entry has the same
                // marker.
                if (list[i].S7BitOffset >= 8) list[i].S7BitOffset = 0xff;
                data[pos + 17] = list[i].S7BitOffset;
                data[pos + 18] = list[i].Mode;
                // Byte 19 tells whether a state record follows: 221 if it does, 0 if it does not.
                if (list[i].StateEnable == 1)
                {
                    data[pos + 19] = 221;
                    // The state record fills the next 20-byte slot, but only bytes 0 to 7 are
                    // written, so bytes 8 to 19 keep whatever the buffer held.
                    pos = pos + 20;
                    data[pos] = 221;
                    data[pos + 1] = list[i].S7Id;
                    data[pos + 2] = list[i].StateReg;
                    if (list[i].StateReg != 0) list[i].StateRegNum = 0;
                    data[pos + 3] = (byte)list[i].StateRegNum;
                    data[pos + 4] = (byte)(list[i].StateRegNum >> 8);
                    data[pos + 5] = (byte)list[i].StateAddr;
                    data[pos + 6] = (byte)(list[i].StateAddr >> 8);
                    data[pos + 7] = (byte)(list[i].StateAddr >> 16);
                }
                else
                {
                    data[pos + 19] = 0;
                }
                // Moves past the main record, or past the state record when one was written.
                pos = pos + 20;
            }
            return pos;
        }
        /// <summary>
        /// Appends to the given list, so list must not be null. Parsing stops at the first record
        /// whose tag is not 11, so the data needs a non-11 byte after the last record to avoid
        /// reading past the array.
        /// </summary>
        public static int FromArray(byte[] data, int pos, ref List<S7ModbusItem> list)
        {
            while (data[pos] == 11)
            {
                S7ModbusItem item = new S7ModbusItem();
                item.S7Id = data[pos + 1];
                item.S7Reg = data[pos + 2];
                item.S7RegNum = (ushort)(data[pos + 3] | (data[pos + 4] << 8));
                // Rebuilds the 24-bit address; bits 24 to 31 are always 0.
                item.S7Addr = (uint)(data[pos + 5] | (data[pos + 6] << 8) | (data[pos + 7] << 16));
                item.S7Count = (ushort)(data[pos + 8] | (data[pos + 9] << 8));
                item.ModbusId = data[pos + 10];
                item.ModbusReg = data[pos + 11];
                item.ModbusStart = (ushort)(data[pos + 12] | (data[pos + 13] << 8));
                item.ModbusCount = (ushort)(data[pos + 14] | (data[pos + 15] << 8));
                item.ModbusToS7 = data[pos + 16];
                item.S7BitOffset = data[pos + 17];
                item.Mode = data[pos + 18];
                // A 221 in byte 19 makes the next slot a state record. Its own tag and id byte are
                // not checked or stored.
                if (data[pos + 19] == 221)
                {
                    pos += 20;
                    item.StateEnable = 1;
                    // pos now points at the state slot, so these offsets match the writes in
                    // ToArray.
                    item.StateReg = data[pos + 2];
                    item.StateRegNum = (ushort)(data[pos + 3] | (data[pos + 4] << 8));
                    item.StateAddr = (uint)(data[pos + 5] | (data[pos + 6] << 8) | (data[pos + 7] << 16));
                }
                pos += 20;
                list.Add(item);
            }
            return pos;
        }

        /// <summary>
        /// Writes tag-14 records that carry only the area, address and Modbus range. Id, direction
        /// and mode bytes are 0, and the bit offset is 0xff, so bit-level S7 entries are not kept
        /// in this format.
        /// </summary>
        public static int ToArraySlave(byte[] data, int pos, List<S7ModbusItem> list)
        {
            for (int i = 0; i < list.Count; ++i)
            {
                // Tag 14 keeps these records apart from the tag-11 records of ToArray, so
                // FromArray and FromArraySlave each stop at the other's records.
                data[pos] = 14;
                data[pos + 1] = 0;
                data[pos + 2] = list[i].S7Reg;
                if (list[i].S7Reg != 0) list[i].S7RegNum = 0;
                data[pos + 3] = (byte)list[i].S7RegNum;
                data[pos + 4] = (byte)(list[i].S7RegNum >> 8);
                data[pos + 5] = (byte)list[i].S7Addr;
                data[pos + 6] = (byte)(list[i].S7Addr >> 8);
                data[pos + 7] = (byte)(list[i].S7Addr >> 16);
                data[pos + 8] = (byte)list[i].S7Count;
                data[pos + 9] = (byte)(list[i].S7Count >> 8);
                data[pos + 10] = 0;
                data[pos + 11] = list[i].ModbusReg;
                data[pos + 12] = (byte)list[i].ModbusStart;
                data[pos + 13] = (byte)(list[i].ModbusStart >> 8);
                data[pos + 14] = (byte)list[i].ModbusCount;
                data[pos + 15] = (byte)(list[i].ModbusCount >> 8);
                data[pos + 16] = 0;
                // The same 0xff range marker is always written, whatever S7BitOffset holds.
                data[pos + 17] = 0xff;
                data[pos + 18] = 0;
                data[pos + 19] = 0;
                pos = pos + 20;
            }
            return pos;
        }
        /// <summary>
        /// Rebuilds items from tag-14 records. The fields that ToArraySlave does not store are set
        /// to fixed values, and the state fields keep their defaults.
        /// </summary>
        public static int FromArraySlave(byte[] data, int pos, ref List<S7ModbusItem> list)
        {
            // Stops at the first byte that is not 14, which must lie inside data.
            while (data[pos] == 14)
            {
                S7ModbusItem item = new S7ModbusItem();
                item.S7Id = 0;
                item.S7Reg = data[pos + 2];
                item.S7RegNum = (ushort)(data[pos + 3] | (data[pos + 4] << 8));
                item.S7Addr = (uint)(data[pos + 5] | (data[pos + 6] << 8) | (data[pos + 7] << 16));
                item.S7Count = (ushort)(data[pos + 8] | (data[pos + 9] << 8));
                item.ModbusId = 0;
                item.ModbusReg = data[pos + 11];
                item.ModbusStart = (ushort)(data[pos + 12] | (data[pos + 13] << 8));
                item.ModbusCount = (ushort)(data[pos + 14] | (data[pos + 15] << 8));
                item.ModbusToS7 = 0;
                item.S7BitOffset = 0xff;
                item.Mode = 0;
                pos += 20;
                list.Add(item);
            }
            return pos;
        }

    }
}
