/*
 * Gathers DailyEntry records keyed by date for either a single session or a report. Its callbacks
 * run on the UI thread when the collection is completed. The factory methods create an active
 * collector, and the shared Inactive instance stands in when none is wanted. The caller uses
 * GetOrAdd to select or create the current day, IsCurrent to check the entry's starting packet and
 * channel, and Progress to report counts. Complete hands the results over and deactivates the
 * collector, after which IsValid returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Communication
{
    public static class StatisticsCollectorExtension
    {
        /// <summary>
        /// Returns false for null, for Inactive, for a collector already completed, and for one in
        /// the other mode.
        /// </summary>
        public static bool IsValid(this StatisticsCollector collector, bool isreport)
        {
            return collector != null && collector.IsActive && collector.IsReport == isreport;
        }
    }

    public class StatisticsCollector
    {
        public static readonly StatisticsCollector Inactive = new StatisticsCollector();

        public DailyEntry CurrentEntry { get; private set; }
        public bool IsReport { get; private set; }
        public bool IsActive { get; private set; }

        /// <summary>
        /// Keyed by the exact DateTime, so two values on the same day with different times become
        /// separate entries.
        /// </summary>
        private Dictionary<DateTime, DailyEntry> entries = new Dictionary<DateTime, DailyEntry>();
        private Action<int> progressCallback;
        private Action<DailyEntry> sessionCallback;
        private Action<Dictionary<DateTime, DailyEntry>> reportCallback;

        public static StatisticsCollector ForSession(Action<DailyEntry> callback)
        {
            var collector = new StatisticsCollector();
            collector.IsActive = true;
            collector.IsReport = false;
            collector.sessionCallback = callback;
            return collector;
        }

        public static StatisticsCollector ForReport(Action<Dictionary<DateTime, DailyEntry>> callback, Action<int> progressCallback)
        {
            var collector = new StatisticsCollector();
            collector.IsActive = true;

            // Reports are no more packet based
            collector.IsReport = true;
            collector.reportCallback = callback;
            collector.progressCallback = progressCallback;
            return collector;
        }

        private StatisticsCollector() { }

        public void Progress()
        {
            // this one does not require dispatch
            progressCallback?.Invoke(entries.Count);
        }

        public void Complete()
        {
            // The callbacks and entries are copied into locals before Deactivate clears the
            // fields, because the UI-thread actions run later.
            var rcb = reportCallback;
            var scb = sessionCallback;
            var ent = entries;
            Deactivate();
            if (IsReport)
                Execute.OnUIThread(() => rcb(ent));
            else
                Execute.OnUIThread(() => scb(ent.Single().Value));
        }

        /// <summary>
        /// This method returns false when a new session was added.
        /// </summary>
        /// <param name="date"></param>
        /// <param name="packet"></param>
        /// <param name="channel"></param>
        /// <param name="channel1InPressureMode"></param>
        /// <returns></returns>
        public bool GetOrAdd(DateTime date, int packet = 0, int channel = 0, bool channel1InPressureMode = false)
        {
            // An existing date becomes current and returns true. A new date stores its starting
            // packet and channel for IsCurrent and returns false.
            if (entries.TryGetValue(date, out DailyEntry entry))
            {
                CurrentEntry = entry;
                return true;
            }
            var daily = new DailyEntry
            {
                Date = date,
                InitialPacket = packet,
                InitialChannel = channel,
            };
            daily.Channel1.InPressureMode = channel1InPressureMode;
            entries.Add(date, CurrentEntry = daily);
            return false;
        }

        public bool IsCurrent(int packet = 0, int channel = 0)
        {
            return CurrentEntry != null
                && CurrentEntry.InitialPacket == packet
                && CurrentEntry.InitialChannel == channel;
        }

        public void Clear()
        {
            // After Complete, entries is null, so the check keeps Clear from throwing.
            if (entries != null)
                entries.Clear();
            CurrentEntry = null;
        }

        private void Deactivate()
        {
            IsActive = false;
            entries = null;
            CurrentEntry = null;
            progressCallback = null;
            reportCallback = null;
            sessionCallback = null;
        }
    }
}
