/*
 * Enumerates three RalveTro channel modes with explicit values zero through two.
 */
namespace ObnoTec.Models.Sessions;

public enum RalveTroChannelMode
{
   CoContract = 0x00,
   Reciprocal = 0x01,
   Continuous = 0x02
}
