using System;
using System.Threading.Tasks;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>Decodes a device's byte stream into the state of a <see cref="Device"/>.</summary>
    public abstract class Protocol
    {
        protected static object dailyLocker = new object();

        public abstract void Initialize(Device device, IConnection reader);

        /// <summary>Reads what the connection has and applies the complete packets to the device.</summary>
        public abstract Task ReadPacketAsync(Device device, IConnection reader);

        /// <summary>The protocol class that decodes the given device type.</summary>
        public static Type GetProtocolByDeviceType(DeviceType deviceType)
        {
            return typeof(ProtocolV4);
        }
    }
}
