/*
 * Adds a Stim figure: after the base EMG statistics, Stim is set from GetMaxValue over the stim
 * samples.
 */
namespace ObnoTec.Models.Channels
{
    public class EtsChannel : OpenDisplayChannel
    {
        public EtsChannel()
        {
            Unit = "µV";
        }

        public double Stim { get; set; }

        public void CalculateStatistics(Sample[] emg, Sample[] stim)
        {
            CalculateStatistics(emg);

            Stim = stim.GetMaxValue();
        }
    }
}
