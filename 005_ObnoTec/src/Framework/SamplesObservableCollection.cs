/*
 * A sample list for a zoomed-out graph: it keeps one sample for every four it is given, the one
 * with the highest value, so peaks stay visible. Chained (4x, 16x, 64x, 256x), each level passes
 * the sample it kept on to the next.
 */
using System.Collections.ObjectModel;
using ObnoTec.Models;

namespace ObnoTec.Framework {
    public class SamplesObservableCollection : ObservableCollection<Sample> {
        public const int Factor = 4;

        private int pending;
        private Sample peak;

        /// <summary>
        /// Takes one sample; on every fourth it adds the peak of the four, puts it in sample and
        /// returns true.
        /// </summary>
        public bool AddSample( ref Sample sample ) {
            if( pending == 0 || sample.Value > peak.Value ) {
                peak = sample;
            }
            if( ++pending < Factor ) {
                return false;
            }
            pending = 0;
            Add( peak );
            sample = peak;
            return true;
        }

        protected override void ClearItems() {
            pending = 0;
            base.ClearItems();
        }
    }
}
