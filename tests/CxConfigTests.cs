/*
 * Checks CxConfig's string setters for addresses, device type and description, then a round trip
 * through SaveToArray and ParseFromArray. Each test builds its own config, so no state is shared.
 * A refused value must throw a plain Exception, and where the message is checked it starts with
 * the field's label. The asserts after the throws show that a refused value leaves the earlier
 * good value in place.
 */
using System;
using NUnit.Framework;
using PriveLix;

namespace PriveLix.Tests
{
    [TestFixture]
    public class CxConfigTests
    {
        [Test]
        public void AddressSettersKeepGoodAndRefuseBadWithFieldMessage()
        {
            CxConfig config = new CxConfig();
            config.setIP = "192.168.1.10";
            config.setMask = "255.255.255.0";
            config.setGate = "192.168.1.1";
            // Only three parts are given, so the address is refused. The value set before it must
            // survive, as the asserts below check.
            Assert.AreEqual("IP地址:格式错误", Assert.Throws<Exception>(() => config.setIP = "192.168.1").Message);
            // The mask has four parts, but 256 does not fit in a byte, so it is refused.
            Assert.AreEqual("子网掩码:格式错误", Assert.Throws<Exception>(() => config.setMask = "255.255.256.0").Message);
            Assert.AreEqual("默认网关:格式错误", Assert.Throws<Exception>(() => config.setGate = "a.b.c.d").Message);
            Assert.AreEqual("192.168.1.10", config.IP);
            Assert.AreEqual("255.255.255.0", config.Mask);
            Assert.AreEqual("192.168.1.1", config.Gate);
        }

        [Test]
        public void DeviceTypeIsFourHexDigits()
        {
            CxConfig config = new CxConfig();
            // The four characters are read as hexadecimal, so "0102" becomes 0x0102 = 258. A
            // three-digit string or one containing a non-hex letter throws.
            config.setDevice_Type = "0102";
            Assert.AreEqual(0x0102, config.Device_Type);
            Assert.Throws<Exception>(() => config.setDevice_Type = "102");
            Assert.Throws<Exception>(() => config.setDevice_Type = "01G2");
        }

        [Test]
        public void DeviceDescIsLimitedTo32Utf8Bytes()
        {
            CxConfig config = new CxConfig();
            // 32 ASCII characters are 32 UTF-8 bytes and fit. 11 copies of a three-byte CJK
            // character make 33 bytes and are refused, which keeps the 32-character value.
            config.setDevice_Desc = new string('a', 32);
            Assert.Throws<Exception>(() => config.setDevice_Desc = new string('设', 11));
            Assert.AreEqual(new string('a', 32), config.Device_Desc);
        }

        [Test]
        public void SaveToArrayThenParseFromArrayGivesFieldsBack()
        {
            CxConfig config = new CxConfig();
            config.setIP = "10.0.0.5";
            config.setMask = "255.0.0.0";
            config.setGate = "10.0.0.1";
            config.setDevice_Type = "0301";
            config.setDevice_Desc = "网关一号";
            config.Protocol_port = 6009;
            config.X1_brate = 4;
            config.X2_stop = 2;
            config.Promode = 1;
            // 512 bytes is the size SaveToArray accepts; the next test shows that 511 is refused.
            byte[] data = new byte[512];
            config.SaveToArray(data);
            // Device type 0x0301 is stored low byte first, at offsets 12 and 13.
            Assert.AreEqual(0x01, data[12]);
            Assert.AreEqual(0x03, data[13]);
            // Parsing the saved buffer must give every field back, including the multi-byte UTF-8
            // description.
            CxConfig back = CxConfig.ParseFromArray(data);
            Assert.AreEqual("10.0.0.5", back.IP);
            Assert.AreEqual("255.0.0.0", back.Mask);
            Assert.AreEqual("10.0.0.1", back.Gate);
            Assert.AreEqual(0x0301, back.Device_Type);
            Assert.AreEqual("网关一号", back.Device_Desc);
            Assert.AreEqual(6009, back.Protocol_port);
            Assert.AreEqual(4, back.X1_brate);
            Assert.AreEqual(2, back.X2_stop);
            Assert.AreEqual(1, back.Promode);
        }

        [Test]
        public void SaveToArrayRefusesShortArray()
        {
            CxConfig config = new CxConfig();
            config.setIP = "10.0.0.5";
            // The length is checked before anything is written, and a short buffer raises its own
            // message.
            Assert.AreEqual("保存的数值长度不够", Assert.Throws<Exception>(() => config.SaveToArray(new byte[511])).Message);
        }
    }
}
