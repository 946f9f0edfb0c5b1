/*
 * Enumerates RalveTro modes; values are implicit, so reordering members renumbers them.
 */
namespace ObnoTec.Models.Sessions;

public enum RalveTroMode
{
   None,
   Any,
   Emg,
   Ets,
   Stim,
   Vms1,
   Vms2,
   Vms3,
   Vms4,
   Vms5,
   Vms6,
   EmgSwallows,
   EtsSwallows
}
