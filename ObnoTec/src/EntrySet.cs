/*
 * The bar-chart data of a run of home-report entries (days, months or sessions): for every
 * statistic of HomeReportEntry one list holding its value per entry, under the same name, so the
 * bar sheet binds "Details.Channel1.WorkAverage" where a single entry has
 * "Selected.Channel1.WorkAverage". Times are given in minutes.
 */
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec
{
    public class EntrySet
    {
        /// <summary>
        /// Column counterpart of WorkRestChannel: each list holds one statistic across the channels
        /// passed in, index i belonging to the i-th channel.
        /// </summary>
        public class ChannelSet
        {
            public ChannelSet(IEnumerable<WorkRestChannel> channels)
            {
                // Materialised once, so the ten projections below read one fixed list and all get
                // the same count and order instead of enumerating a lazy source ten times.
                var c = channels.ToList();
                WorkAverage = c.Select(x => x.WorkAverage).ToList();
                RestAverage = c.Select(x => x.RestAverage).ToList();
                WorkAverageDeviation = c.Select(x => x.WorkAverageDeviation).ToList();
                RestAverageDeviation = c.Select(x => x.RestAverageDeviation).ToList();
                Peak = c.Select(x => x.Peak).ToList();
                Minimum = c.Select(x => x.Minimum).ToList();
                AverageOnset = c.Select(x => x.AverageOnset).ToList();
                AverageRelease = c.Select(x => x.AverageRelease).ToList();
                ValidOnsets = c.Select(x => x.ValidOnsets).ToList();
                ValidReleases = c.Select(x => x.ValidReleases).ToList();
            }

            public List<double> WorkAverage { get; }
            public List<double> RestAverage { get; }
            public List<double> WorkAverageDeviation { get; }
            public List<double> RestAverageDeviation { get; }
            public List<double> Peak { get; }
            public List<double> Minimum { get; }
            public List<double> AverageOnset { get; }
            public List<double> AverageRelease { get; }
            public List<double> ValidOnsets { get; }
            public List<double> ValidReleases { get; }
        }

        /// <summary>
        /// Each list built here has one element per entry in enumeration order, so index i in every
        /// list refers to the same entry; an empty input gives empty lists.
        /// </summary>
        public EntrySet(IEnumerable<HomeReportEntry> entries)
        {
            // Copied to a list because it is enumerated seventeen times below, twice through
            // ChannelSet and fifteen times directly.
            var e = entries.ToList();
            // Every entry must have non-null Channel1 and Channel2, since ChannelSet reads their
            // members.
            Channel1 = new ChannelSet(e.Select(x => x.Channel1));
            Channel2 = new ChannelSet(e.Select(x => x.Channel2));
            AverageThreshold = e.Select(x => x.AverageThreshold).ToList();
            AverageScore = e.Select(x => x.AverageScore).ToList();
            AveragemA1 = e.Select(x => x.AveragemA1).ToList();
            AveragemA2 = e.Select(x => x.AveragemA2).ToList();
            AveragemA3 = e.Select(x => x.AveragemA3).ToList();
            AveragemA4 = e.Select(x => x.AveragemA4).ToList();
            Stim1 = e.Select(x => x.Stim1).ToList();
            Stim2 = e.Select(x => x.Stim2).ToList();
            Stim3 = e.Select(x => x.Stim3).ToList();
            Stim4 = e.Select(x => x.Stim4).ToList();
            // TimeSpans become fractional minutes, e.g. 1 h 30 min 30 s gives 90.5, so all time
            // bars share a minute axis.
            EtsTime = e.Select(x => x.EtsTime.TotalMinutes).ToList();
            EmgTime = e.Select(x => x.EmgTime.TotalMinutes).ToList();
            StimTime = e.Select(x => x.StimTime.TotalMinutes).ToList();
            EtsStimTime = e.Select(x => x.EtsStimTime.TotalMinutes).ToList();
            SessionTime = e.Select(x => x.SessionTime.TotalMinutes).ToList();
        }

        /// <summary>
        /// One column per work/rest session, in the given order.
        /// </summary>
        public EntrySet(IEnumerable<WorkRestSession> sessions)
            : this(sessions.Select(s => new HomeReportEntry { Date = s.Date, Channel1 = s.Channel1, Channel2 = s.Channel2, EmgTime = s.TotalTime }))
        {
        }

        /// <summary>
        /// Statistics of each channel across the entries, indexed like the lists below.
        /// </summary>
        public ChannelSet Channel1 { get; }
        public ChannelSet Channel2 { get; }
        public List<double> AverageThreshold { get; }
        public List<double> AverageScore { get; }
        public List<double> AveragemA1 { get; }
        public List<double> AveragemA2 { get; }
        public List<double> AveragemA3 { get; }
        public List<double> AveragemA4 { get; }
        public List<double> Stim1 { get; }
        public List<double> Stim2 { get; }
        public List<double> Stim3 { get; }
        public List<double> Stim4 { get; }
        /// <summary>
        /// For a set built from sessions only EmgTime comes from the session's TotalTime; the other
        /// time lists and the averages hold whatever a new HomeReportEntry holds.
        /// </summary>
        public List<double> EtsTime { get; }
        public List<double> EmgTime { get; }
        public List<double> StimTime { get; }
        public List<double> EtsStimTime { get; }
        public List<double> SessionTime { get; }
    }
}
