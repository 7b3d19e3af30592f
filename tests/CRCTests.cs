/*
 * Checks that a CRC seeded with 0xFFFF yields 0x29B1 for ASCII "123456789", run twice so that
 * CrcInit must fully reset the state between passes.
 */
using System.Text;
using Xunit;

public class CRCTests {

    [Fact]
    public void Crc16OfTheCheckStringAndCrcInitStartsAfresh() {
        using (CRC crc = new CRC(0xFFFF)) {
            for (int block = 0; block < 2; block++) {
                crc.CrcInit(0xFFFF);
                foreach (byte value in Encoding.ASCII.GetBytes("123456789")) {
                    crc.CrcInput(value);
                }
                Assert.Equal(0x29B1, crc.GetCrcValue());
            }
        }
    }

}
