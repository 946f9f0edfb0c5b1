namespace ObnoTec
{
    public enum ClientPacketType
    {
        Ping,
        Authorize,
        Action
    }
}
