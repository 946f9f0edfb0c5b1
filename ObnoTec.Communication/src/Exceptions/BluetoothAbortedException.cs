using System;

namespace ObnoTec.Communication.Exceptions
{
    /// <summary>A Bluetooth connection attempt was given up (for example, the PIN was not accepted).</summary>
    public class BluetoothAbortedException : Exception
    {
        public BluetoothAbortedException(string message)
            : base(message)
        {
        }
    }
}
