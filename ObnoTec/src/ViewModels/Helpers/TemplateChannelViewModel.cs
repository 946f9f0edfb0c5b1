/*
 * Holds one channel of a stimulation waveform template as an observable, time-ordered list of
 * samples, and supports extending it by repeating its leading segment. AddSample keeps times
 * strictly increasing and moves the repeat mark to the end. Repeat appends a shifted copy of the
 * samples up to that mark. SetUndoMark and Undo record and restore sample counts on a stack, so
 * undoing works by truncating the list.
 */
using ObnoTec.Framework;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObnoTec.ViewModels.Helpers
{
    public class TemplateChannelViewModel : ViewModel
    {
        /// <summary>
        /// Count of leading samples that Repeat copies; only AddSample advances it, so repeated
        /// calls to Repeat keep copying the same original segment.
        /// </summary>
        private int repeatMark;

        public ObservableCollection<Models.Sample> Samples { get; private set; }

        private Stack<int> undos = new Stack<int>();

        public TemplateChannelViewModel()
        {
            Samples = new ObservableCollection<Models.Sample>();
        }

        public void Clear()
        {
            undos.Clear();
            Samples.Clear();
            repeatMark = 0;
        }

        public void AddSample(Models.Sample sample)
        {
            // A sample at or before the last time is dropped without notice, which keeps times
            // strictly increasing.
            if (Samples.Count == 0 || sample.Time > Samples.Last().Time)
            {
                Samples.Add(sample);
                repeatMark = Samples.Count;
            }
        }

        public Models.Sample[] GetData()
        {
            if (Samples == null || Samples.Count <= 1)
                return null;

            return Samples.ToArray();
        }

        public void SetData(Models.Sample[] samples, int repeats = 1, double offset = 0)
        {
            Clear();

            if (samples != null)
            {
                for (int i = 0; i < repeats; i++)
                {
                    foreach (Models.Sample sample in samples)
                    {
                        AddSample(new Models.Sample(
                            sample.Time + offset, sample.Value, sample.Type));
                    }
                    // Each pass starts 0.010 after the previous pass's last time: times 0, 0.5 and
                    // 1.0 with two repeats give 0, 0.5, 1.0, 1.01, 1.51 and 2.01.
                    offset += samples.Last().Time + 0.010;
                }
            }
        }

        public void SetUndoMark()
        {
            undos.Push(Samples.Count);
        }

        public void Repeat()
        {
            if (repeatMark > 1)
            {
                SetUndoMark();

                double duration = Samples.GetMaxTime() + 0.010;
                for (int i = 0; i < repeatMark && i < Samples.Count; i++)
                {
                    Models.Sample sample = Samples[i];
                    Samples.Add(new Models.Sample(
                        sample.Time + duration, sample.Value, sample.Type));
                }
            }
        }

        public void Undo()
        {
            // With no mark recorded, the mark is 0 and every sample is removed.
            int mark = undos.Count > 0 ? undos.Pop() : 0;
            while (Samples.Count > mark)
                Samples.RemoveAt(Samples.Count - 1);

            repeatMark = System.Math.Min(repeatMark, Samples.Count);
        }

        public void CopyFrom(TemplateChannelViewModel template)
        {
            Clear();
            foreach (Models.Sample sample in template.Samples)
                AddSample(sample);
        }
    }
}
