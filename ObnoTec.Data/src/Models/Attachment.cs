/*
 * A named byte blob tied to one session by both its session id and session type number.
 */
namespace ObnoTec.Models
{
    public class Attachment : IPacketable
    {
        public long Id { get; set; }
        public long SessionId { get; set; }
        public int SessionType { get; set; }
        public string Name { get; set; }
        public byte[] Contents { get; set; }
    }
}
