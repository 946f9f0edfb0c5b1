/*
 * Server packet kinds, ping, success or exception, implicitly numbered 0 to 2.
 */
namespace ObnoTec;

public enum ServerPacketType
{
   Ping,
   Success,
   Exception,
}
