using System;

namespace NationalInstruments.BluetoothDtm
{
    /// <summary>
    /// The exception that is thrown when an error occurs in NIBluetoothDtm Driver.
    /// </summary>
    public class BluetoothDtmException : Exception
    {
        /// <summary>Initializes a new instance of the BluetoothDtmException class.</summary>
        public BluetoothDtmException()
        {
        }

        /// <summary>Initializes a new instance of the BluetoothDtmException class with a error message.</summary>
        /// <param name="message">The message that describes the error.</param>
        public BluetoothDtmException(string message) : base(message)
        {
        }
    }
}
