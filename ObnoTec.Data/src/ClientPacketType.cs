/*
 * Names three client packet kinds, numbered 0, 1 and 2 by declaration order.
 */
namespace ObnoTec
{
    public enum ClientPacketType
    {
        ValidateProtocol,
        Login,
        UserPacket
    }
}
