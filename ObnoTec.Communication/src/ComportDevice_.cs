/*
 * Describes a serial port for the Device base, shown as "[Port]: " plus the port name. It opens
 * the port synchronously with a 9600-baud default, a 2 s read timeout and a 1 s write timeout, and
 * returns a ComportReader.
 */
using System;
using System.IO.Ports;

namespace ObnoTec.Communication
{
    public class ComportDevice_ : Device
    {
        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1);

        public static int BaudRate = 9600;

        public string Comport { get; private set; }

        public override string Description
        {
            get { return "[Port]: " + Comport; }
        }

        public ComportDevice_(string comport)
        {
            IsConnectable = false;

            Comport = comport;

            IsPinRequired = false;

            Icon = "usbIcon";
        }

        /// <summary>
        /// Open throws if the port cannot be opened; nothing here catches it, so Connect fails and
        /// no reader is created.
        /// </summary>
        public override IConnection Connect()
        {
            SerialPort sp = new SerialPort(Comport, BaudRate);
            sp.ReadTimeout = (int)ReadTimeout.TotalMilliseconds;
            sp.WriteTimeout = (int)WriteTimeout.TotalMilliseconds;
            sp.Open();

            return new ComportReader(sp);
        }
    }
}
