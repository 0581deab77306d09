/*
 * Checks Utils.GenerateHexOtp in two ways. A PID within 24 bits becomes a three-record Intel HEX
 * text, each line ending in a newline, with its data at 0x1FFF7000. A larger PID throws.
 */
using System;
using Xunit;

namespace RENVABEXElectronics.DUELink.Programmer.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void GenerateHexOtpGivesTheOtpImageAt1FFF7000()
        {
            // The PID 0x00F3A1 appears in the data record as A1 F3 00 00, low byte first, after
            // four fixed bytes.
            string expected = string.Join(Environment.NewLine,
                ":020000041FFFDC",
                ":10700000ADDEEFBEA1F30000FFFFFFFFFFFFFFFFBC",
                ":00000001FF") + Environment.NewLine;

            Assert.Equal(expected, Utils.GenerateHexOtp(0x00F3A1));
        }

        [Fact]
        public void GenerateHexOtpRefusesAPidAbove24Bits()
        {
            // 0x1000000 is the smallest value that needs 25 bits, and Assert.Throws matches the
            // exact type, so a subclass of Exception would fail here.
            Assert.Throws<Exception>(() => Utils.GenerateHexOtp(0x1000000));
        }
    }
}
