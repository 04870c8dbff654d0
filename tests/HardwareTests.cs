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

            Assert.False(trainerInterface.FindTrainerDevice(2, 0));
            Assert.StartsWith("Didn't find device 2", trainerInterface.ErrorText);
        }

        // MainWindow.apiCheckPort(n) on a COM port that is not there.
        [Fact]
        public void StartCaiFailsOnMissingComPort()
        {
            Assert.False(new TrainerInterface(97).StartCai());
        }
    }
}
