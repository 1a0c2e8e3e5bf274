/*
 * Feeds hand-built 522-byte frames to CxDiacrisisInfo.ParseFromArray. It checks how coded bytes
 * become numbers and names, and how a four-byte counter is read.
 */
using NUnit.Framework;
using PriveLix;

namespace PriveLix.Tests
{
    [TestFixture]
    public class CxDiacrisisInfoTests
    {
        [Test]
        public void KnownCodesAreNamedAndUnknownCodesAreEmpty()
        {
            byte[] frame = new byte[522];
            // X1 real: 115200, 8 bits, Even, 2 stop; X1 hand: all unknown codes.
            frame[30] = 4; frame[31] = 1; frame[32] = 1; frame[33] = 1;
            frame[34] = 9; frame[35] = 9; frame[36] = 9; frame[37] = 9;
            // Byte 91 holds the protocol mode code; 1 is named NT-Link.
            frame[91] = 1;
            CxDiacrisisInfo info = new CxDiacrisisInfo();
            CxDiacrisisInfo.ParseFromArray(frame, ref info);
            Assert.AreEqual(115200, info.X1_Brate_real);
            Assert.AreEqual(8, info.X1_Data_real);
            Assert.AreEqual("Even", info.X1_Parity_real);
            Assert.AreEqual(2, info.X1_Stop_real);
            Assert.AreEqual("NT-Link", info.Promode);
            Assert.AreEqual(0, info.X1_Brate_hand);
            Assert.AreEqual(0, info.X1_Data_hand);
            Assert.AreEqual("", info.X1_Parity_hand);
            Assert.AreEqual(0, info.X1_Stop_hand);
            frame[91] = 7;
            // Parsing again into the same instance overwrites the mode, and the unknown code 7
            // leaves it empty.
            CxDiacrisisInfo.ParseFromArray(frame, ref info);
            Assert.AreEqual("", info.Promode);
        }

        [Test]
        public void CounterWithTopBitSetKeepsItsValue()
        {
            byte[] frame = new byte[522];
            // Bytes 74 to 77 are read low byte first, so 01 00 00 80 is 0x80000001. The top bit
            // must not turn the result negative.
            frame[74] = 0x01; frame[75] = 0x00; frame[76] = 0x00; frame[77] = 0x80;
            CxDiacrisisInfo info = new CxDiacrisisInfo();
            CxDiacrisisInfo.ParseFromArray(frame, ref info);
            Assert.AreEqual(0x80000001u, info.TcpRequest);
        }
    }
}
