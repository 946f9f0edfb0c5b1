/*
 * Groups Bluetooth Low Energy errors under one abstract base, so callers can catch them together
 * or one kind at a time. Each type passes its message to the base, and only the notification
 * error also passes on and keeps an optional underlying exception.
 */
using System;

namespace ObnoTec.Communication.BluetoothLEExceptions
{
  public abstract class BluetoothLEException : Exception
  {
        public BluetoothLEException(string message) : base(message)
        {
        }

        protected BluetoothLEException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class BluetoothLENoService : BluetoothLEException
    {
        public BluetoothLENoService(string message) : base(message)
        { }
    }

    public class BluetoothLENoCharacteristic: BluetoothLEException
    {
        public BluetoothLENoCharacteristic(string message) : base(message)
        { }
    }


    public class BluetoothLEDeviceCreationException : BluetoothLEException
    {
        public BluetoothLEDeviceCreationException(string message) : base(message)
        { }
    }

    public class BluetoothLENotificationException : BluetoothLEException
    {
        public Exception InnerException { get; }

        /// <summary>
        /// The underlying error may be left out, and the property then stays null.
        /// </summary>
        public BluetoothLENotificationException(string message, Exception innerException = null) : base(message, innerException)
        {
            InnerException = innerException;
        }
    }
}
