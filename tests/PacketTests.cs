/*
 * Checks TekmarPacket's framing and temperature scales. Build is compared with a full expected
 * frame, escapes and framing bytes included, while Parse takes a body without them and returns
 * null with a message for each kind of damage. The conversions are checked in both Fahrenheit and
 * centigrade.
 */
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class PacketTests
    {
        // Address 0x0035 and value 0x2f: both need an ESC on the wire.
        static readonly byte[] body = { 0x08, 0x06, 0x00, 0x27, 0x01, 0x00, 0x00, 0x35, 0x00, 0x2f, 0x9a };

        [Fact]
        public void BuildEscapesAndParseReadsTheBodyBack()
        {
            var frame = TekmarPacket.Build(TekmarService.Update, TekmarMethod.ModeSetting, (ushort)0x35, (byte)0x2f);
            Assert.Equal(new byte[] { 0xca, 0x08, 0x06, 0x00, 0x27, 0x01, 0x00, 0x00, 0x2f, 0x35, 0x00, 0x2f, 0x2f, 0x9a, 0x35 }, frame);

            // Parse succeeds with a null error, and the fields come back as built.
            var packet = TekmarPacket.Parse(body, out var error);
            Assert.Null(error);
            Assert.Equal(TekmarService.Update, packet.Service);
            Assert.Equal(TekmarMethod.ModeSetting, packet.Method);
            Assert.Equal(0x35, packet.Address);
            Assert.Equal(0x2f, packet.U8(2));
            // A 16-bit read where only one value byte is present gives NA16 rather than failing.
            Assert.Equal(TekmarPacket.NA16, packet.U16(2));
        }

        [Theory]
        [InlineData(7, 0, 0x08, "too short")]
        [InlineData(11, 1, 0x07, "not a tRPC")]
        [InlineData(11, 0, 0x09, "LEN=")]
        [InlineData(11, 10, 0x9b, "corrupted")]
        public void ParseRefusesABrokenBody(int length, int index, int value, string message)
        {
            // The range copies the array, so each case changes its own copy and the shared body
            // stays intact. For example, length 7 gives "too short", and changing the last byte of
            // the full body to 0x9b gives "corrupted".
            var broken = body[..length];
            broken[index] = (byte)value;

            Assert.Null(TekmarPacket.Parse(broken, out var error));
            Assert.Contains(message, error);
        }

        [Fact]
        public void ConvertsInBothUnits()
        {
            // 1550 reads as 70 in Fahrenheit and 21 in centigrade.
            Assert.Equal(70, TekmarPacket.fromDegH(1550, false));
            Assert.Equal(21, TekmarPacket.fromDegH(1550, true));
            // 70 °F and 21 °C both give 42, so a setpoint keeps the same stored value in either
            // unit.
            Assert.Equal(42, TekmarPacket.toDegE(70, false));
            Assert.Equal(42, TekmarPacket.toDegE(21, true));
        }
    }
}
