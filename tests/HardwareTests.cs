/*
 * Drives TrainerInterface over USB and over COM ports. A missing device or a missing port must
 * fail. Against a TrainerBoard on COM71, the search, the session start and end, and the model
 * request must all succeed, and the bytes on the line are checked.
 */
using System;
using InterfaceTest;
using Xunit;

namespace InterfaceTest.Tests
{
    public class HardwareTests
    {
        // MainWindow.apiCheckPort(0): with no trainer on USB, the search fails and says why.
        [Fact]
        public void UsbSearchFailsWithoutTrainer()
        {
            var trainerInterface = new TrainerInterface(0);

            // Port 0 takes the USB search. With no device attached it fails, and the error names
            // the model it looked for.
            Assert.False(trainerInterface.FindTrainerDevice(2, 0));
            Assert.StartsWith("Didn't find device 2", trainerInterface.ErrorText);
        }

        // MainWindow.apiCheckPort(n) on a COM port that is not there.
        [Fact]
        public void StartCaiFailsOnMissingComPort()
        {
            Assert.False(new TrainerInterface(97).StartCai());
        }

        // MainWindow.apiCheckPort(n) against a board on the port.
        [Fact]
        public void ComPortTalksToBoard()
        {
            using (var board = new TrainerBoard(71) { Model = 1, SubModel = 5, Version = new byte[] { 1, 2, 0 } })
            {
                var trainerInterface = new TrainerInterface(71);

                Assert.True(trainerInterface.FindTrainerDevice(2, 0));
                Assert.True(trainerInterface.StartCai());
                Assert.True(trainerInterface.EndCai());
                Assert.True(trainerInterface.ReadModel());

                Assert.Equal(1, trainerInterface.Model);
                Assert.Equal(5, trainerInterface.SubModel);
                // The XM reply carries the version bytes 1, 2 and 0, which are joined with dots.
                Assert.Equal("1.2.0", trainerInterface.VersionEx);
                Assert.StartsWith("FE FF 00 02 49 53 \r\n", trainerInterface.Data1);
                // The board reads only the IS, IE and XM frames, so the search on a COM port puts
                // no bytes on the line.
                Assert.Equal("FE FF 00 02 49 53 FE FF 00 02 49 45 FE FF 00 02 58 4D",
                    BitConverter.ToString(board.Received).Replace("-", " "));
            }
        }
    }
}
