/*
 * Declares the P/Invoke entry points of the native Bluetooth DTM library. Most of them sit behind
 * an internal static wrapper that forwards the arguments unchanged and returns the raw status
 * code. Session handles cross the boundary as NIBluetoothDtmHandle, so the marshaller creates the
 * SafeHandle on open and holds a reference to it during each call. Only close takes a raw IntPtr,
 * because the handle's own ReleaseHandle calls it. Arrays travel with an explicit element count,
 * and GetErrorString reads error text into a fixed-capacity buffer. None of these wrappers checks
 * status; NIBluetoothDtmImpl does that.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.BluetoothDtm.Internal
{
    internal static class NIBluetoothDtmNativeMethods
    {
        /// <summary>
        /// All declarations name this one library. It is loaded through the normal DLL search the
        /// first time any entry point is called, so a missing DLL surfaces then as
        /// DllNotFoundException rather than at startup.
        /// </summary>
        private const string NativeDllName = "niBluetoothDTM_net.dll";
        /// <summary>
        /// This value serves both as the StringBuilder capacity and as the length sent to the
        /// native side, which keeps the two equal so the native writer is held to the buffer
        /// actually allocated.
        /// </summary>
        public const int ErrorMessageLength = 1024;
        /// <summary>
        /// The marshaller builds a new NIBluetoothDtmHandle through its parameterless constructor
        /// and stores the returned pointer in it, so the handle owns the session as soon as the
        /// call returns. Because no CharSet is given, resourceName is passed as an ANSI string.
        /// </summary>
        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_OpenVISASession", CallingConvention = CallingConvention.StdCall)]
        private static extern int OpenVisaSessionNative(string resourceName, out NIBluetoothDtmHandle bluetoothDtmHandle);

        /// <summary>
        /// This takes IntPtr rather than the SafeHandle because ReleaseHandle calls it with the raw
        /// handle value while the SafeHandle itself is being released.
        /// </summary>
        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_CloseVISASession", CallingConvention = CallingConvention.StdCall)]
        private static extern int CloseVisaSessionNative(IntPtr bluetoothDtmHandle);

        /// <summary>
        /// Passing the SafeHandle makes the marshaller add a reference for the length of the call,
        /// so a concurrent Dispose cannot close the session in the middle of it, and an already
        /// closed handle throws ObjectDisposedException instead of reaching native code.
        /// </summary>
        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCILETransmitterTest", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciLETransmitterTestNative(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int payloadLengthBytes, int lePatternType, out int status);

        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCILEReceiverTest", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciLEReceiverTestNative(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, out int status);

        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCILEEnhancedTransmitterTest", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciLEEnhancedTransmitterTestNative(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int payloadLengthBytes, int lePatternType, int phy, out int status);

        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCILEEnhancedReceiverTest", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciLEEnhancedReceiverTestNative(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int modulationIndex, int phy, out int status);

        /// <summary>
        /// antennaID is a blittable int array, so it is pinned and passed as a pointer to its first
        /// element. antennaIDArraySize is the only length the native side receives, so it has to
        /// match the array; NIBluetoothDtmImpl supplies antennaID.Length.
        /// </summary>
        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCILEDirectionFindingTransmitterTest", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciLEDirectionFindingTransmitterTestNative(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int payloadLength, int lePatternType, int phy, int directionFindingMode, int switchingPatternLength, double cteLength, double cteSlotDuration, int[] antennaID, int antennaIDArraySize, out int status);

        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCILEDirectionFindingReceiverTest", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciLEDirectionFindingReceiverTestNative(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int modulationIndex, int phy, int directionFindingMode, int switchingPatternLength, double cteLength, double cteSlotDuration, int[] antennaID, int antennaIDArraySize, out int status);

        /// <summary>
        /// The device address comes back as a single 64-bit integer rather than a byte array.
        /// </summary>
        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCIReadBD_ADDR", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciReadBluetoothDeviceAddressNative(NIBluetoothDtmHandle bluetoothDtmHandle, out Int64 bluetoothDeviceAddress, out int status);

        /// <summary>
        /// [Out] marks returnParameters as written by native code. A null array with arraySize 0
        /// marshals as a null pointer, which is what the sizing pass in NIBluetoothDtmImpl sends to
        /// learn actualArraySize before allocating.
        /// </summary>
        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_CreateCustomCommand", CallingConvention = CallingConvention.StdCall)]
        private static extern int CreateCustomCommandNative(NIBluetoothDtmHandle bluetoothDtmHandle, int[] opCode, int opCodeLength, int[] commandParameters, int commandParameterLength, [Out] int[] returnParameters, int arraySize, out int actualArraySize); 

        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCIReset", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciResetNative(NIBluetoothDtmHandle bluetoothDtmHandle, out int status);

        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_SetVISATimeout", CallingConvention = CallingConvention.StdCall)]
        private static extern int SetVisaTimeoutNative(NIBluetoothDtmHandle bluetoothDtmHandle, uint timeout);

        /// <summary>
        /// The enum values arrive already narrowed to ushort by NIBluetoothDtm; for example,
        /// StopBits1_5 arrives as 15 and RtsCts as 2.
        /// </summary>
        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_ConfigureVISASerialSettings", CallingConvention = CallingConvention.StdCall)]
        private static extern int ConfigureVisaSerialSettingsNative(NIBluetoothDtmHandle bluetoothDtmHandle,  ushort dataBits, uint baudRate,  ushort flowControl,  ushort stopBits,  ushort parity);

        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_HCILETestEnd", CallingConvention = CallingConvention.StdCall)]
        private static extern int HciLETestEndNative(NIBluetoothDtmHandle bluetoothDtmHandle, out int packetCount, out int status);

        /// <summary>
        /// errorMessageLength tells the native side the builder's capacity, and after the call the
        /// marshaller copies the written text back into the StringBuilder.
        /// </summary>
        [DllImport(NativeDllName, EntryPoint = "niBluetoothDTM_GetErrorString", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetErrorStringNative(NIBluetoothDtmHandle bluetoothDtmHandle, int errorCode, StringBuilder errorMessage, int errorMessageLength);

        internal static int OpenVisaSession(string resourceName, out NIBluetoothDtmHandle bluetoothDtmHandle)
        {
            return OpenVisaSessionNative(resourceName, out bluetoothDtmHandle);
        }

        /// <summary>
        /// NIBluetoothDtmHandle.ReleaseHandle calls this, and a negative result makes ReleaseHandle
        /// report a failed release.
        /// </summary>
        internal static int CloseVisaSession(IntPtr bluetoothDtmHandle)
        {
            return CloseVisaSessionNative(bluetoothDtmHandle);
        }

        internal static int HciLETransmitterTest(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int payloadLengthBytes, int lePatternType, out int status)
        {
            return HciLETransmitterTestNative(bluetoothDtmHandle, channelNumber, payloadLengthBytes, lePatternType, out status);
        }

        internal static int HciLEReceiverTest(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, out int status)
        {
            return HciLEReceiverTestNative(bluetoothDtmHandle, channelNumber, out status);
        }

        internal static int HciLEEnhancedTransmitterTest(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int payloadLengthBytes, int lePatternType, int phy, out int status)
        {
            return HciLEEnhancedTransmitterTestNative(bluetoothDtmHandle, channelNumber, payloadLengthBytes, lePatternType, phy, out status);
        }

        internal static int HciLEEnhancedReceiverTest(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int modulationIndex,  int phy, out int status)
        {
            return HciLEEnhancedReceiverTestNative(bluetoothDtmHandle, channelNumber, modulationIndex, phy, out status);
        }

        internal static int HciLEDirectionFindingTransmitterTest(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber, int payloadLength, int lePatternType, int phy, int directionFindingMode, int switchingPatternLength, double cteLength, double cteSlotDuration, int[] antennaID, int antennaIDArraySize, out int status)
        {
            return HciLEDirectionFindingTransmitterTestNative(bluetoothDtmHandle, channelNumber, payloadLength, lePatternType, phy, directionFindingMode, switchingPatternLength, cteLength, cteSlotDuration, antennaID, antennaIDArraySize, out status);
        }

        internal static int HciLEDirectionFindingReceiverTest(NIBluetoothDtmHandle bluetoothDtmHandle, int channelNumber,  int modulationIndex,  int phy,  int directionFindingMode, int switchingPatternLength,  double cteLength,  double cteSlotDuration, int[] antennaID, int antennaIDArraySize, out int status)
        {
            return HciLEDirectionFindingReceiverTestNative(bluetoothDtmHandle, channelNumber, modulationIndex, phy, directionFindingMode, switchingPatternLength, cteLength, cteSlotDuration, antennaID, antennaIDArraySize, out status);
        }

        internal static int HciReadBluetoothDeviceAddress(NIBluetoothDtmHandle bluetoothDtmHandle, out Int64 bluetoothDeviceAddress, out int status)
        {
            return HciReadBluetoothDeviceAddressNative(bluetoothDtmHandle, out bluetoothDeviceAddress, out status);
        }
        
        /// <summary>
        /// The counts are supplied separately from the arrays. NIBluetoothDtmImpl passes each
        /// array's Length, and on the sizing pass it passes null with 0.
        /// </summary>
        internal static int CreateCustomCommand(NIBluetoothDtmHandle bluetoothDtmHandle, int[] opCode, int opCodeLength, int[] commandParameters, int commandParameterLength, int[] returnParameters, int arraySize, out int actualArraySize)
        {
            return CreateCustomCommandNative(bluetoothDtmHandle, opCode, opCodeLength, commandParameters, commandParameterLength, returnParameters, arraySize, out actualArraySize);
        }

        internal static int HciReset(NIBluetoothDtmHandle bluetoothDtmHandle, out int status)
        {
            return HciResetNative(bluetoothDtmHandle, out status);
        }

        internal static int SetVisaTimeout(NIBluetoothDtmHandle bluetoothDtmHandle, uint timeout)
        {
            return SetVisaTimeoutNative(bluetoothDtmHandle, timeout);
        }

        internal static int ConfigureVisaSerialSettings(NIBluetoothDtmHandle bluetoothDtmHandle, ushort dataBits, uint baudRate, ushort flowControl, ushort stopBits, ushort parity)
        {
            return ConfigureVisaSerialSettingsNative(bluetoothDtmHandle, dataBits, baudRate, flowControl, stopBits, parity);
        }

        internal static int HciLETestEnd(NIBluetoothDtmHandle bluetoothDtmHandle, out int packetCount, out int status)
        {
            return HciLETestEndNative(bluetoothDtmHandle, out packetCount, out status);
        }
        
        internal static int GetErrorString(NIBluetoothDtmHandle bluetoothDtmHandle, int errorCode, out string errorMessage)
        {
            // A fresh buffer is allocated on each lookup, so concurrent error lookups never share
            // memory.
            StringBuilder builder = new StringBuilder(ErrorMessageLength);
            int returnValue = GetErrorStringNative(bluetoothDtmHandle, errorCode, builder, ErrorMessageLength);
            // ToString yields only the text the native call wrote up to its terminator, not the
            // full 1024-character capacity.
            errorMessage = builder.ToString();
            // This is the status of the lookup itself, not the error code being described;
            // NIBluetoothDtmImpl discards it.
            return returnValue;
        }
    }
}
