using System;

using NationalInstruments.BluetoothDtm.Internal;

namespace NationalInstruments.BluetoothDtm
{
    /// <summary>
    /// Represents an instrument handle for Bluetooth DTM (Direct Test Mode).
    /// </summary>
    public sealed class NIBluetoothDtm : IDisposable
    {
        /// <summary>
        /// Set only by Dispose(bool) and never cleared. Every public method checks it through
        /// ThrowIfDisposed before touching _impl.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Owns the native session. It becomes null after disposal, which is why each call checks
        /// _disposed first instead of relying on this field.
        /// </summary>
        private NIBluetoothDtmImpl _impl;

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="NIBluetoothDtm"/> class to the specified resource name.
        /// </summary>
        /// <param name="resourceName">Specifies the VISA resource name of the instrument.</param>
        public NIBluetoothDtm(string resourceName)
        {
            // Null is rejected before any native session is opened. If opening fails, the
            // BluetoothDtmException propagates out of the constructor and the caller gets no
            // instance to dispose.
            ThrowIfNull(resourceName);
            _impl = new NIBluetoothDtmImpl(resourceName);
        }

        /// <summary>
        /// Reads the Bluetooth device address (BD_ADDR) of the device.
        /// </summary>
        /// <param name="bluetoothDeviceAddress">Address(BD_ADDR) of paired Bluetooth device.</param>
        /// <param name="status">Status of HCI event</param>
        public int HciReadBluetoothDeviceAddress(out long bluetoothDeviceAddress, out int status)
        {
            ThrowIfDisposed();
            // The return value is the driver's non-negative status code. Negative codes never
            // reach here because the implementation turns them into BluetoothDtmException. The HCI
            // status in the out parameter is separate and is not checked on this side.
            return _impl.HciReadBluetoothDeviceAddress(out bluetoothDeviceAddress, out status);
        }

        /// <summary>
        /// This function configures the serial settings of a VISA session.
        /// </summary>
        /// <param name="dataBits">Specifies the serial data frame width used on the serial port. Valid values are 5 through 8.</param>
        /// <param name="baudRate">Specifies the serial baud rate used on the serial port in bits per second (bps). Valid values are in the range from 0 to 4294967295 inclusive.</param>
        /// <param name="flowControl">Controls the serial communication flow control.</param>
        /// <param name="stopBits">Specifies the serial stop bit width used on the serial port. 10 corresponds to 1.0 bits, 15 corresponds to 1.5 bits, and 20 corresponds to 2.0 bits. Valid values are 10, 15 and 20.</param>
        /// <param name="parity">Controls serial data parity checking and error detection. Parity is an increasingly uncommon scheme for detecting errors in serial communication, and is rarely used in modern hardware.</param>
        public int ConfigureVisaSerialSettings(ushort dataBits, uint baudRate, BluetoothDtmFlowControl flowControl, BluetoothDtmStopBits stopBits, BluetoothDtmParity parity)
        {
            ThrowIfDisposed();
            // The enums are narrowed to ushort and passed by numeric value. Flow control values
            // are single bits (1, 2, 4), so XOnXOff | RtsCts arrives as 3. Stop bits arrive as 10,
            // 15 or 20, not as a bit count.
            return _impl.ConfigureVisaSerialSettings(dataBits, baudRate, (ushort)flowControl, (ushort)stopBits, (ushort)parity);
        }

        /// <summary>
        /// This test is used to start the transmitter test. In the transmitter test, continuous sequence of packets transmitted on the RF channel with the payload defined by the payload parameter.
        /// </summary>
        /// <param name="channelNumber">This parameter is used to calculate the physical channel used for transmission or reception with the formula: F = 2402 + 2 * (channel number) MHz.</param>
        /// <param name="payloadLengthBytes">This parameter controls the length of the payload data packet. For the v4.0 version of this test, the valid payload length range is 0 to 37 octets.</param>
        /// <param name="lePatternType">This parameter specifies the patterns carried in the payload.</param>
        /// <param name="status">This parameter contains the standard HCI status value.</param>
        public int HciLETransmitterTest(int channelNumber, int payloadLengthBytes, BluetoothDtmLEPatternType lePatternType, out int status)
        {
            ThrowIfDisposed();
            // channelNumber is passed through without a range check. By the formula above, channel
            // 19 maps to 2402 + 2 * 19 = 2440 MHz.
            return _impl.HciLETransmitterTest(channelNumber, payloadLengthBytes, (int)lePatternType, out status);
        }

        /// <summary>
        /// This test is used to start the receiver test. In the receiver test, the test control device tunes to a specified RF channel and waits for incoming packets.
        /// </summary>
        /// <param name="channelNumber">This parameter is used to calculate the physical channel used for transmission or reception with the formula: F = 2402 + 2 * (channel number) MHz.</param>
        /// <param name="status">This parameter contains the standard HCI status value.</param>
        public int HciLEReceiverTest(int channelNumber, out int status)
        {
            ThrowIfDisposed();
            return _impl.HciLEReceiverTest(channelNumber, out status);
        }

        /// <summary>
        /// This test is used to start the enhanced transmitter test. In the enchanced transmitter test, continuous sequence of packets is transmitted on the specified RF channel using the specified PHY with the payload defined by the payload parameter.
        /// </summary>
        /// <param name="channelNumber">This parameter is used to calculate the physical channel used for transmission or reception with the formula: F = 2402 + 2 * (channel number) MHz.</param>
        /// <param name="payloadLengthBytes">This parameter controls the length of the payload data packet. For the v4.0 version of this test, the valid payload length range is 0 to 37 octets.</param>
        /// <param name="lePatternType">This parameter specifies the packet payload data pattern to transmit.</param>
        /// <param name="phy">This parameter specifies the transmitter PHY to use.</param>
        /// <param name="status">This parameter contains the standard HCI status value.</param>
        public int HciLEEnhancedTransmitterTest(int channelNumber, int payloadLengthBytes, BluetoothDtmLEPatternType lePatternType, BluetoothDtmTransmitterPhy phy, out int status)
        {
            ThrowIfDisposed();
            return _impl.HciLEEnhancedTransmitterTest(channelNumber, payloadLengthBytes, (int)lePatternType, (int)phy, out status);
        }

        /// <summary>
        /// This test is used to start the enchanced receiver test. In the enchanced receiver test, the test control device tunes to a specified RF channel using the specified PHY and waits for incoming packets.
        /// </summary>
        /// <param name="channelNumber">This parameter is used to calculate the physical channel used for transmission or reception with the formula: F = 2402 + 2 * (channel number) MHz.</param>
        /// <param name="modulationIndex">This parameter specifies which mode the test should use when receiving packets.</param>
        /// <param name="phy">This parameter specifies the receiver PHY to use.</param>
        /// <param name="status">This parameter contains the standard HCI status value.</param>
        public int HciLEEnhancedReceiverTest(int channelNumber, BluetoothDtmModulationIndex modulationIndex, BluetoothDtmReceiverPhy phy, out int status)
        {
            ThrowIfDisposed();
            return _impl.HciLEEnhancedReceiverTest(channelNumber, (int)modulationIndex, (int)phy, out status);
        }

        /// <summary>
        /// This test is used to start the transmitter test in Direction finding applications. In the direction finding transmitter test, continuous sequence of packets transmitted on the RF channel with the payload defined by the payload parameter.
        /// </summary>
        /// <param name="channelNumber">This parameter is used to calculate the physical channel used for transmission or reception with the formula: F = 2402 + 2 * (channel number) MHz.</param>
        /// <param name="payloadLength">This parameter controls the length of the payload data packet. For the v4.0 version of this test, the valid payload length range is 0 to 37 octets.</param>
        /// <param name="lePatternType">This parameter specifies the patterns carried in the payload.</param>
        /// <param name="phy">This parameter only occurs in version 5.0 and later of this test. This parameter is used to specify the PHY type the test uses to receive packets.</param>
        /// <param name="directionFindingMode">This parameter specifies the mode that the test should use.</param>
        /// <param name="switchingPatternLength">This parameter only occurs in version 5.0 and later of this test. This parameter is used to specify the length of the sequence defined by the Switching_Pattern value during which the Antenna_IDs are output on the IO pin. The switching sequence can be between 2 and 75.</param>
        /// <param name="cteLength">This parameter specifies the Constant Tone Extension length, given in a multiple of 8 microseconds. Range is 16 μs to 160 μs.</param>
        /// <param name="cteSlotDuration">This parameter is used to specify the Switch and Sample times within the array. Range is 1 μs to 2 μs.</param>
        /// <param name="antennaID">This parameter specifies the Antenna IDs that are output on the IO pin. The maximum permitted length is 75. For example, set antennaID to {0, 1, 0, 1} to specify two antennas, each with one CTE transmission slot.</param>
        /// <param name="status">This parameter contains the standard HCI status value.</param>
        public int HciLEDirectionFindingTransmitterTest(int channelNumber, int payloadLength, BluetoothDtmLEPatternType lePatternType, BluetoothDtmTransmitterPhy phy, BluetoothDtmDirectionFindingMode directionFindingMode, int switchingPatternLength, double cteLength, double cteSlotDuration, int[] antennaID, out int status)
        {
            ThrowIfDisposed();
            // antennaID must not be null. The implementation reads its Length and passes that
            // count alongside the array.
            return _impl.HciLEDirectionFindingTransmitterTest(channelNumber, payloadLength, (int)lePatternType, (int)phy, (int)directionFindingMode, switchingPatternLength, cteLength, cteSlotDuration, antennaID, out status);
        }

        /// <summary>
        /// This test is used to start a receiver test in Direction finding applications. In the direction finding receiver test, the test control device tunes to a specified RF channel using the specified PHY and waits for incoming packets.
        /// </summary>
        /// <param name="channelNumber">This parameter is used to calculate the physical channel used for transmission or reception with the formula: F = 2402 + 2 * (channel number) MHz.</param>
        /// <param name="modulationIndex">This parameter specifies which mode to receive packets.</param>
        /// <param name="phy">This parameter only occurs in version 5.0 and later of this test. This parameter is used to specify the PHY type the test uses to receive packets.</param>
        /// <param name="directionFindingMode">This parameter specifies the mode to receive packets</param>
        /// <param name="switchingPatternLength">This parameter only occurs in version 5.0 and later of this test. This parameter is used to specify the length of the sequence defined by the Switching_Pattern value during which the Antenna_IDs are output on the IO pin. The switching sequence can be between 2 and 75.</param>
        /// <param name="cteLength">This parameter specifies the Constant Tone Extension length, given in a multiple of 8 microseconds. Range is 16 μs to 160 μs.</param>
        /// <param name="cteSlotDuration">This parameter specifies the Switch and Sample times within the array. Range is 1 μs to 2 μs.</param>
        /// <param name="antennaID">This parameter specifies the Antenna IDs that are output on the IO pin. The maximum permitted length is 75. For example, set antennaID to {0, 1, 0, 1} to specify two antennas, each with one CTE transmission slot.</param>
        /// <param name="status">This parameter contains the standard HCI status value.</param>
        public int HciLEDirectionFindingReceiverTest(int channelNumber, BluetoothDtmModulationIndex modulationIndex, BluetoothDtmReceiverPhy phy, BluetoothDtmDirectionFindingMode directionFindingMode, int switchingPatternLength, double cteLength, double cteSlotDuration, int[] antennaID, out int status)
        {
            ThrowIfDisposed();
            // antennaID must not be null for the same reason: its Length is sent as the element
            // count.
            return _impl.HciLEDirectionFindingReceiverTest(channelNumber, (int)modulationIndex, (int)phy, (int)directionFindingMode, switchingPatternLength, cteLength, cteSlotDuration, antennaID, out status);
        }

        /// <summary>
        /// This function creates custom command.
        /// </summary>
        /// <param name="opCode">Operation Code of HCI Command.</param>
        /// <param name="commandParameters">Command parameters.</param>
        /// <param name="returnParameters">Return parameters.</param>
        public int CreateCustomCommand(int[] opCode, int[] commandParameters, ref int[] returnParameters)
        {
            ThrowIfDisposed();
            // opCode and commandParameters must not be null. returnParameters may be null or any
            // size on entry. It is replaced by a new array whenever its length differs from the
            // returned count, so callers must read it back after the call.
            return _impl.CreateCustomCommand(opCode, commandParameters, ref returnParameters);
        }

        /// <summary>
        /// This function configures an NI-VISA timeout.
        /// </summary>
        /// <param name="timeout">Sets the minimum timeout value in milliseconds.</param>
        public int SetVisaTimeout(uint timeout)
        {
            ThrowIfDisposed();
            // The value is in milliseconds and is passed through unchanged.
            return _impl.SetVisaTimeout(timeout);
        }

        /// <summary>
        /// This test is used to reset the Controller’s internal state and is useful after DUT state changes using proprietary transitions.
        /// </summary>
        /// <param name="status">This parameter contains the standard HCI status value.</param>
        public int HciReset(out int status)
        {
            ThrowIfDisposed();
            return _impl.HciReset(out status);
        }

        /// <summary>
        /// This test is used to stop any test that is currently running. If a transmitter test is running, this HCI command also return the number of packets sent for transmission.
        /// </summary>
        /// <param name="packetCount">This parameter contains the number of packets transmitted.</param>
        /// <param name="status">This parameter contains the standard HCI status value.</param>
        public int HciLETestEnd(out int packetCount, out int status)
        {
            ThrowIfDisposed();
            return _impl.HciLETestEnd(out packetCount, out status);
        }

        /// <summary>
        /// Closes the BluetoothDtm instrument driver session.
        /// </summary>
        public void Close()
        {
            // Close and Dispose are interchangeable. Calling either more than once has no further
            // effect.
            Dispose();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Called first in every public method so that use after Close or Dispose fails with
        /// ObjectDisposedException instead of a NullReferenceException on the cleared _impl.
        /// </summary>
        private void ThrowIfDisposed()
        {
            // Explicitly check to see if the component has been disposed
            // If it has, throw an ObjectDisposedException exception
            if (_disposed)
                throw new ObjectDisposedException("Cannot access a disposed object.");
        }

        private void ThrowIfNull(string argument)
        {
            if (argument == null)
                throw new ArgumentNullException("The argument cannot be null.");
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases all the resource used by the BluetoothDtm instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This class declares no finalizer. On an abandoned instance, the native session is
            // released by the SafeHandle inside the implementation, which has its own finalizer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The first call does the work and later calls return immediately. With disposing false,
        /// nothing is released here, because _impl is a managed object that may already have been
        /// finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Dispose managed resources...
                if (disposing && _impl != null)
                {
                    _impl.Dispose();
                    // Cleared so a second Dispose cannot reach the implementation again.
                    _impl = null;
                }

                // Mark the object as already disposed...
                _disposed = true;
            }
        }

        #endregion
    }
}
