/*
 * Represents a serial port by name and opens it on demand, returning a ComportReader over the open
 * port.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    public class ComportDevice : BaseDevice
    {
        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Read each time a connection is made, so changing it affects only later connections.
        /// </summary>
        public static int BaudRate = 9600;

        private bool _isInUse;
        public bool IsInUse
        {
            get { return _isInUse; }
            set
            {
                // A change notification is raised only when the value actually changes.
                if (_isInUse != value)
                {
                    _isInUse = value;
                    NotifyChange(() => IsInUse);
                }
            }
        }

        public bool IsBluetooth { get; private set; }

        public ComportDevice(string name, bool isBluetooth)
            : base(DeviceKind.Comport)
        {
            this.Name = name;

            this.IsBluetooth = isBluetooth;
        }

        /// <summary>
        /// Not truly asynchronous: Open runs on the calling thread, and if it throws, the exception
        /// escapes directly instead of through the returned task.
        /// </summary>
        public override Task<IConnection> ConnectAsync()
        {
            SerialPort port = new SerialPort(Name, BaudRate);
            port.ReadTimeout = (int)ReadTimeout.TotalMilliseconds;
            port.WriteTimeout = (int)WriteTimeout.TotalMilliseconds;
            port.Open();

            return Task.FromResult<IConnection>(new ComportReader(port));
        }
    }
}
