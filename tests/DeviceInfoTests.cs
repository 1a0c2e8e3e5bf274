/*
 * Builds a 128-byte device frame and checks what DeviceInfo.ParseFromArray makes of it. Every test
 * first calls DeviceInfo.Init, before any parse. The type word at bytes 5 and 6 names the device
 * unless a marker at bytes 121 to 123 is present. A zero type word selects a bootloader reading of
 * the frame instead.
 */
using System.Text;
using NUnit.Framework;
using PriveLix;

namespace PriveLix.Tests
{
    [TestFixture]
    public class DeviceInfoTests
    {
        /// <summary>
        /// The type word goes low byte at 5 and high byte at 6, and bytes 7 to 10 hold the address.
        /// Bytes 22 to 24 give serial 0x003039 = 12345, shown as "012345". Bytes 27 and 28 give the
        /// year 0x07E8 = 2024, high byte first, followed by month and day. Bytes 33 to 36 hold the
        /// version, whose last byte becomes its leading part, and the name starts at 37.
        /// </summary>
        private static byte[] Frame(byte low, byte high)
        {
            byte[] frame = new byte[128];
            frame[5] = low;
            frame[6] = high;
            frame[7] = 192; frame[8] = 168; frame[9] = 0; frame[10] = 7;
            frame[22] = 0x00; frame[23] = 0x30; frame[24] = 0x39;
            frame[27] = 0x07; frame[28] = 0xE8; frame[29] = 3; frame[30] = 9;
            frame[33] = 2; frame[34] = 3; frame[35] = 4; frame[36] = 1;
            Encoding.UTF8.GetBytes("GW-1").CopyTo(frame, 37);
            return frame;
        }

        [SetUp]
        public void Init()
        {
            DeviceInfo.Init();
        }

        [Test]
        public void MarkerTakesClassAndTypeFromItsBytes()
        {
            byte[] frame = Frame(0x02, 0x01);
            // When this marker is present, the name comes from the marker and not from the type
            // word; the next test shows what the type word alone gives.
            frame[121] = 0xEA; frame[122] = 0x03; frame[123] = 0x01;
            DeviceInfo device = DeviceInfo.ParseFromArray(frame);
            Assert.AreEqual("欧姆龙CP/CJ", device.DeviceTypeName);
            // The type word is shown as four hex digits, high byte first, so 0x01 and 0x02 give
            // "0102".
            Assert.AreEqual("0102", device.mDeviceType);
            Assert.AreEqual("012345", device.SerialNumber);
            Assert.AreEqual("1.2.3.4", device.VersionString);
            Assert.AreEqual("2024-03-09", device.DeviceOutDate);
            Assert.AreEqual("GW-1", device.DeviceName);
            Assert.AreEqual("192.168.0.7", device.IP_ADDRESS);
        }

        [Test]
        public void WithoutMarkerTheTypeWordNamesTheDevice()
        {
            DeviceInfo device = DeviceInfo.ParseFromArray(Frame(0x02, 0x01));
            Assert.AreEqual("西门子S7300", device.DeviceTypeName);
            // PLC_CLASS is the high byte of the type word and PLC_TYPE the low byte.
            Assert.AreEqual(0x01, device.PLC_CLASS);
            Assert.AreEqual(0x02, device.PLC_TYPE);
        }

        [Test]
        public void BootloaderHasItsOwnSerialAndName()
        {
            byte[] frame = Frame(0x00, 0x00);
            // For a bootloader the serial comes from bytes 22 to 25, low byte first, so it starts
            // with 12345678 and is 24 characters long. The name and version are fixed and ignore
            // the frame's own bytes.
            frame[22] = 0x78; frame[23] = 0x56; frame[24] = 0x34; frame[25] = 0x12;
            DeviceInfo device = DeviceInfo.ParseFromArray(frame);
            Assert.AreEqual("Bootloader", device.DeviceTypeName);
            Assert.AreEqual("EXC-Bootloader", device.DeviceName);
            Assert.AreEqual("0.0.0", device.VersionString);
            Assert.AreEqual(24, device.SerialNumber.Length);
            StringAssert.StartsWith("12345678", device.SerialNumber);
        }

        [Test]
        public void UnknownTypeIsNamedUnknown()
        {
            // The type word 0x0999 matches no known entry.
            Assert.AreEqual("未知", DeviceInfo.ParseFromArray(Frame(0x99, 0x09)).DeviceTypeName);
        }
    }
}
