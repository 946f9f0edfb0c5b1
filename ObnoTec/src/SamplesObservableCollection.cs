/*
 * A coarser copy of a sample stream for zoomed-out graphs: of every four samples offered it keeps
 * the one with the largest value, so peaks stay visible. Collections are chained (4x, 16x, 64x,
 * 256x): AddSample hands the kept sample on by ref and returns true only when it added one.
 */
using ObnoTec.Models;
using System.Collections.ObjectModel;

namespace ObnoTec
{
    public class SamplesObservableCollection : ObservableCollection<Sample>
    {
        private const int Factor = 4;
        private int count;
        private Sample max;

        public bool AddSample(ref Sample sample)
        {
            if (count == 0 || sample.Value > max.Value)
                max = sample;
            if (++count < Factor)
                return false;

            count = 0;
            Add(max);
            sample = max;
            return true;
        }

        protected override void ClearItems()
        {
            count = 0;
            base.ClearItems();
        }
    }
}
