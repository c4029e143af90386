using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NationalInstruments.BluetoothDtm.Tests
{
    public class NIBluetoothDtmTests
    {
        [Fact]
        public void OpensAndClosesSessions()
        {
            using var controller = new ControllerStandIn();
            int OpenSessions() => Directory.GetFiles("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget == controller.DevicePath);

            var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(1, OpenSessions());
            dtm.Close();
            Assert.Equal(0, OpenSessions());
            using (new NIBluetoothDtm(controller.ResourceName))
                Assert.Equal(1, OpenSessions());
            Assert.Equal(0, OpenSessions());
            Assert.Null(controller.NextLine());
        }

        [Fact]
        public void ConfiguresSerialSettings()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.ConfigureVisaSerialSettings(8, 115200, BluetoothDtmFlowControl.RtsCts, BluetoothDtmStopBits.StopBits2_0, BluetoothDtmParity.None));

            var stty = Process.Start(new ProcessStartInfo("stty", "-a -F " + controller.DevicePath) { RedirectStandardOutput = true });
            // The leading space and the newlines turned into spaces let each flag be matched as a
            // whole word, so " cs8 " cannot match inside a longer token.
            string settings = " " + stty.StandardOutput.ReadToEnd().Replace('\n', ' ');
            stty.WaitForExit();
            // In stty output, cs8 is eight data bits, cstopb is two stop bits, crtscts is RTS/CTS
            // flow control and -parenb is no parity.
            foreach (string setting in new[] { "speed 115200 baud", " cs8 ", " cstopb ", " crtscts ", " -parenb " })
                Assert.Contains(setting, settings);
            Assert.Null(controller.NextLine());
        }

        [Fact]
        public void SetVisaTimeoutBoundsTheWaitForAnAnswer()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.SetVisaTimeout(300));
            controller.Pause();

            var watch = Stopwatch.StartNew();
            var error = Assert.Throws<BluetoothDtmException>(() => dtm.HciReset(out int status));
            Assert.Contains("Timeout", error.Message);
            Assert.InRange(watch.ElapsedMilliseconds, 250, 1500);
        }

        [Fact]
        public void HciReset()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.HciReset(out int status));
            Assert.Equal(0, status);
            // Opcode 0x0C03 goes out low byte first, followed by a zero parameter length.
            Assert.Equal("01 03 0C 00", controller.NextLine());
        }

        [Fact]
        public void HciReadBluetoothDeviceAddress()
        {
            using var controller = new ControllerStandIn("0A1B2C3D4E5F");
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.HciReadBluetoothDeviceAddress(out long address, out int status));
            Assert.Equal(0x0A1B2C3D4E5FL, address);
            Assert.Equal(0, status);
            Assert.Equal("01 09 10 00", controller.NextLine());
        }

        [Fact]
        public void HciLETransmitterTest()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.HciLETransmitterTest(19, 37, BluetoothDtmLEPatternType.Type_10101010, out int status));
            Assert.Equal(0, status);
            // Channel 19 goes out as 0x13, 37 as 0x25 and the 10101010 pattern as 02.
            Assert.Equal("01 1E 20 03 13 25 02", controller.NextLine());
        }

        [Fact]
        public void HciLEReceiverTest()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.HciLEReceiverTest(5, out int status));
            Assert.Equal(0, status);
            Assert.Equal("01 1D 20 01 05", controller.NextLine());
        }

        [Fact]
        public void HciLEEnhancedTransmitterTest()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.HciLEEnhancedTransmitterTest(10, 255, BluetoothDtmLEPatternType.Type_11110000, BluetoothDtmTransmitterPhy.Phy_Coded_500Kbps, out int status));
            Assert.Equal(0, status);
            // 255 goes out as 0xFF, the 11110000 pattern as 01 and the coded 500 kb/s PHY as 04.
            Assert.Equal("01 34 20 04 0A FF 01 04", controller.NextLine());
        }

        [Fact]
        public void HciLEEnhancedReceiverTest()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.HciLEEnhancedReceiverTest(39, BluetoothDtmModulationIndex.Stable, BluetoothDtmReceiverPhy.Phy_2Mbps, out int status));
            Assert.Equal(0, status);
            // Channel 39 is 0x27, and the PHY byte 02 precedes the modulation index byte 01,
            // although the method takes the index first.
            Assert.Equal("01 33 20 03 27 02 01", controller.NextLine());
        }

        [Fact]
        public void HciLEDirectionFindingTransmitterTest()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.HciLEDirectionFindingTransmitterTest(3, 20, BluetoothDtmLEPatternType.Type_Prbs9, BluetoothDtmTransmitterPhy.Phy_1Mbps,
                BluetoothDtmDirectionFindingMode.AngleOfDeparture, 4, 160, 2, new[] { 0, 1, 2, 3 }, out int status));
            Assert.Equal(0, status);
            // 160 goes out as 0x14, and the four antenna IDs 00 to 03 end the packet after the
            // count 04, making 0x0B (11) parameter bytes.
            Assert.Equal("01 50 20 0B 03 14 00 01 14 02 04 00 01 02 03", controller.NextLine());
        }

        [Fact]
        public void HciLEDirectionFindingReceiverTest()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            Assert.Equal(0, dtm.HciLEDirectionFindingReceiverTest(7, BluetoothDtmModulationIndex.Standard, BluetoothDtmReceiverPhy.Phy_1Mbps,
                BluetoothDtmDirectionFindingMode.AngleOfArrival, 2, 80, 1, new[] { 0, 1 }, out int status));
            Assert.Equal(0, status);
            // 80 goes out as 0x0A, an eighth as with 160 above, and two antenna IDs bring the
            // parameter length to 0x09.
            Assert.Equal("01 4F 20 09 07 01 00 0A 00 01 02 00 01", controller.NextLine());
        }

        [Fact]
        public void HciLETestEndCountsThePacketsOfTheTest()
        {
            using var controller = new ControllerStandIn();
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            dtm.HciLETransmitterTest(0, 37, BluetoothDtmLEPatternType.Type_Prbs9, out int status);
            // The pause lets the test run, so the count read back must be at least 1 and no more
            // than 0xFFFF.
            Thread.Sleep(100);
            Assert.Equal(0, dtm.HciLETestEnd(out int packetCount, out status));
            Assert.Equal(0, status);
            Assert.InRange(packetCount, 1, 0xFFFF);
            // Both commands come out in call order, with the test end carrying no parameters.
            Assert.Equal("01 1E 20 03 00 25 00", controller.NextLine());
            Assert.Equal("01 1F 20 00", controller.NextLine());
        }

        [Fact]
        public void CreateCustomCommandReturnsTheReturnParameters()
        {
            using var controller = new ControllerStandIn("0A1B2C3D4E5F");
            using var dtm = new NIBluetoothDtm(controller.ResourceName);
            int[] returnParameters = null;
            Assert.Equal(0, dtm.CreateCustomCommand(new[] { 0x09, 0x10 }, new int[0], ref returnParameters));
            // The array holds the status byte followed by the address low byte first, the reverse
            // of the long from HciReadBluetoothDeviceAddress.
            Assert.Equal(new[] { 0x00, 0x5F, 0x4E, 0x3D, 0x2C, 0x1B, 0x0A }, returnParameters);
            Assert.Equal("01 09 10 00", controller.NextLine());

            // The same variable is replaced by the new answer, here the single byte 0x01, while
            // the method still returns 0.
            Assert.Equal(0, dtm.CreateCustomCommand(new[] { 0x01, 0xFC }, new[] { 0x42 }, ref returnParameters));
            Assert.Equal(new[] { 0x01 }, returnParameters);
        }

        [Fact]
        public void ErrorPaths()
        {
            // A null resource name fails as an argument error, while a device that does not exist
            // fails as a driver error.
            Assert.Throws<ArgumentNullException>(() => new NIBluetoothDtm(null));

            var error = Assert.Throws<BluetoothDtmException>(() => new NIBluetoothDtm("ASRL/dev/no-such-device::INSTR"));
            Assert.Contains("could not be opened", error.Message);

            using var controller = new ControllerStandIn();
            var dtm = new NIBluetoothDtm(controller.ResourceName);
            dtm.Close();
            // After Close, a command fails as disposed rather than reaching the device.
            Assert.Throws<ObjectDisposedException>(() => dtm.HciReset(out int status));
        }
    }
}
