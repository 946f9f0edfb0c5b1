/*
 * Stimulation type names; values are implicit, so member order sets their numbers.
 */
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
   Han,
   BME,
   Variable,
   Static,
   Burst,
   Waveform,
   WaveformBME,
   BIPHASIC,
   BIPHASIC_CC
}
