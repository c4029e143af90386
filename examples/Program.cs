/*
 * Opens one DTM session on the serial resource named by the only argument, sets the line settings
 * and the reply timeout, then resets the controller, reads its device address and runs a
 * one-second LE transmitter test, printing each HCI status byte in hex.
 */
using System;
using System.Threading;
using NationalInstruments.BluetoothDtm;

// Runs an LE transmitter test on the controller at the VISA resource name given, e.g. ASRL/dev/pts/3::INSTR.
if (args.Length != 1)
{
    // Exit code 2 marks a usage error, 1 a driver failure and 0 success.
    Console.Error.WriteLine("usage: BluetoothDtmExample <VISA resource name>");
    return 2;
}

try
{
    using (var dtm = new NIBluetoothDtm(args[0]))
    {
        dtm.ConfigureVisaSerialSettings(8, 115200, BluetoothDtmFlowControl.None, BluetoothDtmStopBits.StopBits1_0, BluetoothDtmParity.None);
        dtm.SetVisaTimeout(5000);

        dtm.HciReset(out int status);
        Console.WriteLine($"HCI_Reset status: 0x{status:X2}");

        dtm.HciReadBluetoothDeviceAddress(out long address, out status);
        Console.WriteLine($"HCI_Read_BD_ADDR status: 0x{status:X2}, BD_ADDR: {address:X12}");

        dtm.HciLETransmitterTest(19, 37, BluetoothDtmLEPatternType.Type_Prbs9, out status);
        Console.WriteLine($"HCI_LE_Transmitter_Test status: 0x{status:X2}");

        // The transmitter keeps sending until HCI_LE_Test_End, so this pause bounds the reported
        // packet count.
        Thread.Sleep(1000);

        dtm.HciLETestEnd(out int packetCount, out status);
        Console.WriteLine($"HCI_LE_Test_End status: 0x{status:X2}, packets: {packetCount}");
    }
    return 0;
}
catch (BluetoothDtmException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
