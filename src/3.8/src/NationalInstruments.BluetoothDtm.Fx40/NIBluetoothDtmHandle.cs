using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

namespace NationalInstruments.BluetoothDtm.Internal
{
    /// <summary>
    /// Safe handle to a BluetoothDtm VISA session.
    /// </summary>
    internal class NIBluetoothDtmHandle : SafeHandle
    {
        /// <summary>
        /// The interop marshaler uses this parameterless constructor to create the handle filled by
        /// OpenVisaSession's out parameter.
        /// </summary>
        internal NIBluetoothDtmHandle()
            : base(IntPtr.Zero, true)
        {
        }

        /// <summary>
        /// With ownsHandle false, ReleaseHandle is not called, so the native session stays open
        /// when this wrapper is disposed.
        /// </summary>
        internal NIBluetoothDtmHandle(bool ownsHandle)
            : base(IntPtr.Zero, ownsHandle)
        {
        }

        /// <summary>
        /// Gets an indication of the validity of the handle.
        /// </summary>
        public override bool IsInvalid
        {
            [SecurityCritical]
            get { return handle == IntPtr.Zero; }
        }

        /// <summary>
        /// Executes code that guarantees the release of a close method call.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the resource is released correctly; otherwise, <see langword="false"/>.
        /// </returns>
        [SecurityCritical]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // SafeHandle runs this only for a non-zero handle. Any non-negative close status,
            // including warnings, counts as success.
            return NIBluetoothDtmNativeMethods.CloseVisaSession(handle) >= 0;
        }
    }
}
