/*
 * Wraps one native VISA session for the public NIBluetoothDtm class. The constructor opens the
 * session and keeps the resulting SafeHandle in _bluetoothDtmHandle, and each later call passes
 * that handle as the first argument to the matching NIBluetoothDtmNativeMethods wrapper. Every
 * native return code goes through TestForError, which turns a negative code into a
 * BluetoothDtmException carrying the native error text and hands any other code back unchanged.
 * Dispose releases the handle, and the handle's ReleaseHandle then closes the session.
 */
using System;
using System.Security;

namespace NationalInstruments.BluetoothDtm.Internal
{
    /// <summary>
    /// This class implements the major functions of the instrument driver
    /// </summary>
    internal class NIBluetoothDtmImpl : IDisposable
    {
        /// <summary>
        /// Only Dispose(bool) reads this flag, so the handle is released at most once; calls after
        /// disposal are stopped earlier by NIBluetoothDtm.ThrowIfDisposed.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Constructor for NIBluetoothDtm 
        /// </summary>
        /// <param name="resourceName">NI-VISA Resource Name</param>
        internal NIBluetoothDtmImpl(string resourceName)
        {
            // A negative open status throws here through TestForError, so no instance is returned
            // to NIBluetoothDtm after a failed open.
            OpenVisaSession(resourceName);
        }

        internal int OpenVisaSession(string resourceName)
        {
            // The out argument assigns the field before TestForError runs, so on failure the
            // error-text lookup already receives whatever handle the open produced.
            return TestForError(NIBluetoothDtmNativeMethods.OpenVisaSession(resourceName, out _bluetoothDtmHandle));
        }

        internal int HciReadBluetoothDeviceAddress(out Int64 bluetoothDeviceAddress, out int status)
        {
            return TestForError(NIBluetoothDtmNativeMethods.HciReadBluetoothDeviceAddress(_bluetoothDtmHandle, out bluetoothDeviceAddress, out status));
        }

        internal int ConfigureVisaSerialSettings(ushort dataBits, uint baudRate,  ushort flowControl,  ushort stopBits,  ushort parity)
        {
            return TestForError(NIBluetoothDtmNativeMethods.ConfigureVisaSerialSettings(_bluetoothDtmHandle, dataBits, baudRate, flowControl, stopBits, parity));
        }

        internal int SetVisaTimeout(uint timeout)
        {
            return TestForError(NIBluetoothDtmNativeMethods.SetVisaTimeout(_bluetoothDtmHandle, timeout));
        }

        internal int HciLETransmitterTest(int channelNumber, int payloadLengthBytes, int lePatternType, out int status)
        {
            return TestForError(NIBluetoothDtmNativeMethods.HciLETransmitterTest(_bluetoothDtmHandle, channelNumber, payloadLengthBytes, lePatternType, out status));
        }

        internal int HciLEReceiverTest(int channelNumber, out int status)
        {
            return TestForError(NIBluetoothDtmNativeMethods.HciLEReceiverTest(_bluetoothDtmHandle, channelNumber, out status));
        }

        internal int HciLEEnhancedTransmitterTest(int channelNumber, int payloadLengthBytes, int lePatternType, int phy, out int status)
        {
            return TestForError(NIBluetoothDtmNativeMethods.HciLEEnhancedTransmitterTest(_bluetoothDtmHandle, channelNumber, payloadLengthBytes, lePatternType, phy, out status));
        }

        internal int HciLEEnhancedReceiverTest(int channelNumber, int modulationIndex, int phy, out int status)
        {
            return TestForError(NIBluetoothDtmNativeMethods.HciLEEnhancedReceiverTest(_bluetoothDtmHandle, channelNumber, modulationIndex, phy, out status));
        }

        internal int HciLEDirectionFindingTransmitterTest(int channelNumber, int payloadLength, int lePatternType, int phy, int directionFindingMode, int switchingPatternLength, double cteLength, double cteSlotDuration, int[] antennaID, out int status)
        {
            // The native side learns the antenna count only from antennaID.Length, so the array
            // itself sets the count; a null array throws NullReferenceException here before any
            // native call.
            return TestForError(NIBluetoothDtmNativeMethods.HciLEDirectionFindingTransmitterTest(_bluetoothDtmHandle, channelNumber, payloadLength, lePatternType, phy, directionFindingMode, switchingPatternLength, cteLength, cteSlotDuration, antennaID, antennaID.Length, out status));
        }

        internal int HciLEDirectionFindingReceiverTest(int channelNumber, int modulationIndex, int phy, int directionFindingMode, int switchingPatternLength, double cteLength, double cteSlotDuration, int[] antennaID, out int status)
        {
            return TestForError(NIBluetoothDtmNativeMethods.HciLEDirectionFindingReceiverTest(_bluetoothDtmHandle, channelNumber, modulationIndex, phy, directionFindingMode, switchingPatternLength, cteLength, cteSlotDuration, antennaID, antennaID.Length, out status));
        }

        internal int HciReset(out int status)
        {
            return TestForError(NIBluetoothDtmNativeMethods.HciReset(_bluetoothDtmHandle, out status));
        }

        internal int CreateCustomCommand(int[] opCode,int[] commandParameters, ref int[] returnParameters)
        {
            int actualArraySize;
            // In the first pass, a null buffer of size 0 asks the native side only for the number
            // of return values, which comes back in actualArraySize.
            int status = TestForError(NIBluetoothDtmNativeMethods.CreateCustomCommand(_bluetoothDtmHandle, opCode, opCode.Length, commandParameters, commandParameters.Length, null, 0, out actualArraySize));

            if (status >= 0)
            {
                // The caller's array is reused only when its length already matches. For example,
                // with actualArraySize 6, an int[6] is filled in place, while null or an int[4] is
                // replaced by a new int[6] that the ref parameter hands back.
                if (returnParameters == null || returnParameters.Length != actualArraySize)
                {
                    returnParameters = new int[actualArraySize];
                }

                // The second pass repeats the same native call with a buffer of exactly the
                // reported size, and its status replaces the first pass's as the result.
                status = TestForError(NIBluetoothDtmNativeMethods.CreateCustomCommand(_bluetoothDtmHandle, opCode, opCode.Length, commandParameters, commandParameters.Length, returnParameters, returnParameters.Length, out actualArraySize));
            }
            return status;
        }

        internal int HciLETestEnd(out int packetCount, out int status)
        {
            return TestForError(NIBluetoothDtmNativeMethods.HciLETestEnd(_bluetoothDtmHandle, out packetCount, out status));
        }

        private int TestForError(int status)
        {
            // Zero and positive codes are not errors here and become the return value of the
            // public method.
            if (status < 0)
            {
                string errorMessage;
                // The text is looked up through the same session handle. The lookup's own return
                // code is dropped, so the exception carries whatever text the buffer holds.
                NIBluetoothDtmNativeMethods.GetErrorString(_bluetoothDtmHandle, status, out errorMessage);
                throw new BluetoothDtmException(errorMessage);
            }

            return status;
        }

        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // Disposing the SafeHandle runs its ReleaseHandle, which calls CloseVisaSession.
                // The null check covers a field that was never assigned.
                if (disposing && _bluetoothDtmHandle != null)
                    _bluetoothDtmHandle.Dispose();
                _isDisposed = true;
            }
        }

        [SecuritySafeCritical]
        public void Dispose()
        {
            Dispose(true);
            // The SafeHandle has its own critical finalization, so releasing the session does not
            // depend on a finalizer in this class.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This instance owns the handle from OpenVisaSession until Dispose. Every method sends it
        /// as the first native argument, and TestForError uses it for the error-text lookup.
        /// </summary>
        private NIBluetoothDtmHandle _bluetoothDtmHandle;
    }
}
