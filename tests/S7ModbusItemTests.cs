/*
 * Checks S7ModbusItem's text labels for each S7, controller and Modbus area, and the recalculation
 * of S7Count from ModbusCount. It also checks the two binary layouts written by ToArray and
 * ToArraySlave and read back by their FromArray counterparts. Item builds a base entry with
 * register number 5, address 10, S7 count 2 and Modbus count 12, and each test changes only the
 * fields it checks. The area codes tested here that are not handled give empty labels rather than
 * throwing. Both writers change the items passed to them, for example clearing S7RegNum on non-DB
 * entries.
 */
using System.Collections.Generic;
using NUnit.Framework;
using PriveLix;

namespace PriveLix.Tests
{
    [TestFixture]
    public class S7ModbusItemTests
    {
        /// <summary>
        /// A bit offset of 0xff means a range rather than a single bit, as the labels below show.
        /// </summary>
        private static S7ModbusItem Item(byte reg, byte bit, byte modbusReg)
        {
            S7ModbusItem item = new S7ModbusItem();
            item.S7Reg = reg;
            item.S7BitOffset = bit;
            item.ModbusReg = modbusReg;
            item.S7RegNum = 5;
            item.S7Addr = 10;
            item.S7Count = 2;
            item.ModbusCount = 12;
            return item;
        }

        [Test]
        public void S7LabelsForDbBitDbRangeAndAreas()
        {
            // A DB entry with a bit offset gives one bit address, and GetS7 adds the ID prefix.
            Assert.AreEqual("DB5.DBB10.3", Item(0, 3, 2).GetS7Slave());
            Assert.AreEqual("ID:2 DB5.DBB10.3", Item(0, 3, 2).GetS7());
            // With no bit offset and a register Modbus side (2), the DB range is in words: 10 to
            // 10+2-1 = 11. With a coil side (0), the slave label uses bytes with .0 bits instead.
            Assert.AreEqual("DB5.DBW10 - DBW11", Item(0, 0xff, 2).GetS7Slave());
            Assert.AreEqual("DB5.DBB10.0 - DBB11.0", Item(0, 0xff, 0).GetS7Slave());
            Assert.AreEqual("ID:2 DB5.DBB10 - DBB11", Item(0, 0xff, 0).GetS7());
            Assert.AreEqual("MB10 - 11", Item(1, 0xff, 3).GetS7Slave());
            Assert.AreEqual("I10.0 - 11.3", Item(2, 0xff, 1).GetS7Slave());
            Assert.AreEqual("Q10.6", Item(3, 6, 0).GetS7Slave());
            Assert.AreEqual("ID:2 QB10 - 11", Item(3, 0xff, 0).GetS7());
            Assert.AreEqual("ID:2 IB10.6", Item(2, 6, 0).GetS7());
            // Area 4 is not handled by these labels, so both come back empty.
            Assert.AreEqual("", Item(4, 0xff, 0).GetS7Slave());
            Assert.AreEqual("", Item(4, 0xff, 0).GetS7());
        }

        [Test]
        public void ControllerLabelsUseTheAreaBase()
        {
            S7ModbusItem item = Item(7, 0xff, 0);
            item.S7Addr = 8;
            item.S7Count = 8;
            // Area 7 writes its addresses in octal, so 8 to 8+8-1 = 15 appear as X10 to X17. Area
            // 0 stays decimal, giving D8 to D15.
            Assert.AreEqual("X10 - X17", item.GetMELSlave());
            item.S7Reg = 0;
            Assert.AreEqual("D8 - D15", item.GetMELSlave());
            item.S7Reg = 9;
            // In the QN labels, area 9 uses hexadecimal, so 15 shows as f, while area 8 stays
            // decimal.
            Assert.AreEqual("Y8 - Yf", item.GetMELQNSlave());
            item.S7Reg = 8;
            Assert.AreEqual("R8 - R15", item.GetMELQNSlave());
            item.S7Reg = 4;
            item.S7Addr = 35;
            item.S7Count = 10;
            // Area 4 splits a bit address into word and bit with 16 bits per word. 35 = 2*16+3
            // gives 2.3, and 35+10-1 = 44 = 2*16+12 gives 2.12.
            Assert.AreEqual("IB[2.3] - IB[2.12]", item.GetYASKAWASlave());
            item.S7Reg = 0;
            item.S7Addr = 255;
            item.S7Count = 2;
            // This word area shows hex, so 255 to 256 appear as FF and 100. Area 8 is not handled
            // here.
            Assert.AreEqual("IW[FF] - IW[100]", item.GetYASKAWASlave());
            item.S7Reg = 8;
            Assert.AreEqual("", item.GetYASKAWASlave());
        }

        [Test]
        public void CountsFollowTheBitWidthsOfBothSides()
        {
            // Word area from 20 coils, bit area from 3 registers, equal widths copied.
            S7ModbusItem item = Item(0, 0xff, 0);
            // 20 coils into a word area give 2 words, since 20/16 rounds up to 2, for all three
            // controller types.
            item.ModbusCount = 20;
            item.CalcYASKAWACount();
            Assert.AreEqual(2, item.S7Count);
            item.CalcMELCount();
            Assert.AreEqual(2, item.S7Count);
            item.CalcMELQNCount();
            Assert.AreEqual(2, item.S7Count);
            item.ModbusReg = 2;
            item.ModbusCount = 3;
            item.CalcYASKAWACount();
            // From registers to a word area the widths are equal, so the count 3 is copied.
            Assert.AreEqual(3, item.S7Count);
            item.S7Reg = 4;
            item.CalcYASKAWACount();
            // Area 4 is a bit area, so 3 registers become 3*16 = 48 bits. Areas 7 and 9 behave the
            // same way in the other two calculations.
            Assert.AreEqual(48, item.S7Count);
            item.S7Reg = 7;
            item.CalcMELCount();
            Assert.AreEqual(48, item.S7Count);
            item.S7Reg = 9;
            item.CalcMELQNCount();
            Assert.AreEqual(48, item.S7Count);
            item.ModbusReg = 1;
            item.CalcMELQNCount();
            // Modbus area 1 holds bits, so with bit area 9 the widths match and 3 is copied.
            Assert.AreEqual(3, item.S7Count);
        }

        [Test]
        public void ModbusLabelsForEachArea()
        {
            S7ModbusItem item = Item(0, 0xff, 0);
            item.ModbusStart = 100;
            item.ModbusCount = 10;
            // The label gives the Modbus function code in brackets and the range from start to
            // start+count-1, here 100 to 109.
            Assert.AreEqual("ID:1 [01]CoilStatus[100-109]", item.GetModbus());
            Assert.AreEqual("[01]CoilStatus[100-109]", item.GetModbusSlave());
            item.ModbusReg = 1;
            Assert.AreEqual("ID:1 [02]DiscreteInput[100-109]", item.GetModbus());
            Assert.AreEqual("[02]DiscreteInput[100-109]", item.GetModbusSlave());
            item.ModbusReg = 2;
            Assert.AreEqual("ID:1 [03]HoldingRegister[100-109]", item.GetModbus());
            Assert.AreEqual("[03]HoldingRegister[100-109]", item.GetModbusSlave());
            item.ModbusReg = 3;
            Assert.AreEqual("ID:1 [04]InputRegister[100-109]", item.GetModbus());
            Assert.AreEqual("[04]InputRegister[100-109]", item.GetModbusSlave());
            item.ModbusReg = 4;
            // Modbus area 4 is unknown, so both labels are empty.
            Assert.AreEqual("", item.GetModbus());
            Assert.AreEqual("", item.GetModbusSlave());
        }

        [Test]
        public void ToArrayThenFromArrayWithAndWithoutStateRecord()
        {
            S7ModbusItem db = Item(0, 3, 2);
            db.S7Addr = 0x123456;
            db.ModbusStart = 300;
            db.ModbusToS7 = 0;
            db.StateEnable = 1;
            db.StateReg = 0;
            db.StateRegNum = 9;
            db.StateAddr = 77;
            S7ModbusItem area = Item(1, 20, 0);
            List<S7ModbusItem> list = new List<S7ModbusItem> { db, area };
            byte[] data = new byte[128];
            // Entries are written from offset 8, and the call returns 68 for these two. The non-DB
            // entry's S7RegNum and bit offset are reset to 0 and 0xff, whatever they were before.
            Assert.AreEqual(68, S7ModbusItem.ToArray(data, 8, list));
            Assert.AreEqual(0, area.S7RegNum);
            Assert.AreEqual(0xff, area.S7BitOffset);

            List<S7ModbusItem> back = new List<S7ModbusItem>();
            Assert.AreEqual(68, S7ModbusItem.FromArray(data, 8, ref back));
            Assert.AreEqual(2, back.Count);
            Assert.AreEqual(5, back[0].S7RegNum);
            // An address above 16 bits survives the round trip.
            Assert.AreEqual(0x123456u, back[0].S7Addr);
            Assert.AreEqual(3, back[0].S7BitOffset);
            Assert.AreEqual(300, back[0].ModbusStart);
            Assert.AreEqual(0, back[0].ModbusToS7);
            Assert.AreEqual(1, back[0].StateEnable);
            Assert.AreEqual(9, back[0].StateRegNum);
            Assert.AreEqual(77u, back[0].StateAddr);
            Assert.AreEqual(1, back[1].S7Reg);
            Assert.AreEqual(0, back[1].S7RegNum);
            Assert.AreEqual(0xff, back[1].S7BitOffset);
            // The second entry was written without state fields and reads back with StateEnable 0.
            Assert.AreEqual(0, back[1].StateEnable);
            // ModbusToS7 set to 0 gives >>, and the second entry, where it was left unset, gives
            // <<.
            Assert.AreEqual(">>", back[0].GetDirection());
            Assert.AreEqual("<<", back[1].GetDirection());
        }

        [Test]
        public void ToArraySlaveThenFromArraySlave()
        {
            S7ModbusItem area = Item(2, 3, 3);
            area.ModbusStart = 40;
            area.ModbusId = 7;
            List<S7ModbusItem> list = new List<S7ModbusItem> { area, Item(0, 0xff, 2) };
            byte[] data = new byte[64];
            // The slave layout returns 40 for these two entries. ModbusId and the bit offset of
            // the non-DB entry come back as 0 and 0xff.
            Assert.AreEqual(40, S7ModbusItem.ToArraySlave(data, 0, list));
            Assert.AreEqual(0, area.S7RegNum);

            List<S7ModbusItem> back = new List<S7ModbusItem>();
            Assert.AreEqual(40, S7ModbusItem.FromArraySlave(data, 0, ref back));
            Assert.AreEqual(2, back.Count);
            Assert.AreEqual(2, back[0].S7Reg);
            Assert.AreEqual(3, back[0].ModbusReg);
            Assert.AreEqual(40, back[0].ModbusStart);
            Assert.AreEqual(0, back[0].ModbusId);
            Assert.AreEqual(0xff, back[0].S7BitOffset);
            // The DB entry keeps its register number and address in the slave layout.
            Assert.AreEqual(5, back[1].S7RegNum);
            Assert.AreEqual(10u, back[1].S7Addr);
        }
    }
}
