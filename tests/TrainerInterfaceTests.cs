/*
 * Checks how TrainerInterface packs and decodes board data: rail and switch bytes read by GetInfo,
 * switch bits written by SetSwitches, fault codes sent by SendFaults, and the two logs that
 * AddData fills. Each board test uses its own port number, so no two boards share a COM link.
 */
using System;
using InterfaceTest;
using Xunit;

namespace InterfaceTest.Tests
{
    // The rules the board commands rest on, through TrainerInterface as a caller uses it.
    public class TrainerInterfaceTests
    {
        [Fact]
        public void GetInfoDecodesRailsByNibbleAndSwitchBits()
        {
            using (new TrainerBoard(72) { Rails = 0x25, Switches = 0x02 | 0x10 | 0x40 })
            {
                var trainerInterface = new TrainerInterface(72);

                Assert.True(trainerInterface.GetInfo());
                // Rails 0x25 holds the nibbles 2 and 5, which must read as Neg 12 and Pos 0.
                Assert.Equal(12, trainerInterface.Neg);
                Assert.Equal(0, trainerInterface.Pos);
                // Switches 0x52 has three bits set, and exactly three of the six flags read as 1.
                Assert.Equal(new[] { 1, 0, 0, 1, 0, 1 }, new[] { trainerInterface.AC1, trainerInterface.DC1,
                    trainerInterface.AC2, trainerInterface.DC2, trainerInterface.SP3, trainerInterface.DC3 });
            }
        }

        [Fact]
        public void SetSwitchesKeepsBoardBits()
        {
            using (var board = new TrainerBoard(73) { Switches = 0x80 | 0x01 | 0x02 })
            {
                Assert.True(new TrainerInterface(73).SetSwitches(false, true, false, false, false, true));
                // Starting from 0x83, bit 0x02 is cleared and 0x04 and 0x40 come from the two true
                // arguments. Bits 0x80 and 0x01 stay as the board had them, which gives 0xC5.
                Assert.Equal(0x80 | 0x01 | 0x04 | 0x40, board.Switches);
            }
        }

        [Fact]
        public void SendFaultsSendsIconAndRange()
        {
            using (var board = new TrainerBoard(74))
            {
                var trainerInterface = new TrainerInterface(74);

                Assert.True(trainerInterface.SendFaults("F312"));
                // "F3" goes out as the icon byte 0xF3, and "12" goes out as the range 0x0C.
                Assert.Equal("FE-FF-00-02-F3-0C", BitConverter.ToString(board.Received));
                Assert.ThrowsAny<Exception>(() => trainerInterface.SendFaults(""));
            }
        }

        [Fact]
        public void AddDataLogsHexAndQuotedBytes()
        {
            var trainerInterface = new TrainerInterface(0);

            trainerInterface.AddData((byte)'A', (byte)'z', (byte)'5', (byte)' ', (byte)'#', (byte)'-', (byte)'.', 0x01, 0xfe);

            Assert.Equal("41 7A 35 20 23 2D 2E 01     FE \r\n", trainerInterface.Data1);
            // Printable bytes are quoted, a space shows as two spaces, and 0x01 and 0xFE stay in
            // hex.
            Assert.Equal("'A' 'z' '5' '  ' '#' '-' '.' 01     FE \r\n", trainerInterface.Data2);
        }
    }
}
