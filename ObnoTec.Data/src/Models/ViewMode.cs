/*
 * Ways to view channel data: merged, dual, or one channel alone.
 */
namespace ObnoTec.Models;

public enum ViewMode
{
   ViewMerged,
   ViewDual,
   ViewChannel1,
   ViewChannel2
}
