using System.Threading.Tasks;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>Takes the samples of a <see cref="MouseDevice"/> instead of decoding a byte stream.</summary>
    public class SimulatorProtocol : Protocol
    {
        private readonly MouseDevice mouse;

        public SimulatorProtocol(MouseDevice mouse)
        {
            this.mouse = mouse;
        }

        public override void Initialize(Device device, IConnection reader)
        {
            mouse.Connected(device);
        }

        public override Task ReadPacketAsync(Device device, IConnection reader)
        {
            return mouse.ReadPacketAsync(device);
        }
    }
}
