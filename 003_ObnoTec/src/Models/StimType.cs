namespace ObnoTec.Models;

public enum StimType
{
   Emg,
   Ets,
   Con,
   Syn,
   Alt,
   Mod,
   Bst,
   Han
}
