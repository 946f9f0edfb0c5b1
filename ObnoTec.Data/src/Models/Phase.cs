/*
 * Session phases stored as a byte, with fixed values 0 to 2.
 */
namespace ObnoTec.Models;

public enum Phase : byte
{
   Emg = 0,
   Ets = 1,
   Stim = 2
}
