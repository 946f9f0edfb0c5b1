/*
 * Builds device reports and the home-report entries that chart them. A new device report holds
 * all of the patient's device sessions and the next free report number. Each device session
 * becomes one entry; for a report the sessions of one day are merged into one entry (statistics
 * averaged, times added up) that keeps those sessions, so the day's bar opens them. Average gives
 * the field-wise mean of entries, as the month bars show it.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec
{
    public static class ReportHelper
    {
        public static DeviceReport CreateDeviceReport(Patient patient)
        {
            var sessions = Repository.Get<ISessionRepository>().GetAllDeviceSessionsForPatient(patient.Id).ToArray();
            return new DeviceReport
            {
                Number = Repository.Get<IDeviceReportRepository>().GetNextReportNumber(patient),
                Date = DateTime.Now,
                PatientId = patient.Id,
                Patient = patient,
                Sessions = sessions,
                SessionNumbers = sessions.Select(s => s.Number).OrderBy(x => x).ToArray()
            };
        }

        public static HomeReportEntry[] CreateReportEntries(DeviceReport report)
        {
            return report.Sessions
                .GroupBy(s => s.Date.Date)
                .OrderBy(g => g.Key)
                .Select(day =>
                {
                    var entries = CreateReportEntries(day);
                    var entry = entries.Average();
                    entry.Date = day.Key;
                    entry.EtsTime = Sum(entries, e => e.EtsTime);
                    entry.EmgTime = Sum(entries, e => e.EmgTime);
                    entry.StimTime = Sum(entries, e => e.StimTime);
                    entry.EtsStimTime = Sum(entries, e => e.EtsStimTime);
                    entry.Sessions = day.ToArray();
                    return entry;
                })
                .ToArray();
        }

        public static HomeReportEntry[] CreateReportEntries(IEnumerable<DeviceSession> sessions)
        {
            return sessions.Select(s =>
            {
                var entry = new HomeReportEntry();
                entry.SetPropertiesFrom(s);
                entry.Id = 0;
                entry.Channel1.SetPropertiesFrom(s.Channel1);
                entry.Channel2.SetPropertiesFrom(s.Channel2);
                entry.AverageThreshold = s.Channel1.AverageThreshold;
                entry.Sessions = new[] { s };
                return entry;
            }).ToArray();
        }

        /// <summary>
        /// The mean of every number and time of the entries, channels included; date, patient and
        /// units are the first entry's.
        /// </summary>
        public static HomeReportEntry Average(this IEnumerable<HomeReportEntry> entries)
        {
            var list = entries.ToList();
            var result = Mean(list);
            result.Date = list[0].Date;
            result.PatientId = list[0].PatientId;
            result.Channel1 = Mean(list.Select(e => e.Channel1).ToList());
            result.Channel2 = Mean(list.Select(e => e.Channel2).ToList());
            result.Channel1.Unit = list[0].Channel1.Unit;
            result.Channel2.Unit = list[0].Channel2.Unit;
            return result;
        }

        private static T Mean<T>(List<T> items) where T : new()
        {
            var result = new T();
            foreach (var p in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                if (p.PropertyType == typeof(double))
                    p.SetValue(result, items.Average(i => (double)p.GetValue(i)));
                else if (p.PropertyType == typeof(TimeSpan))
                    p.SetValue(result, TimeSpan.FromTicks((long)items.Average(i => ((TimeSpan)p.GetValue(i)).Ticks)));
            }
            return result;
        }

        private static TimeSpan Sum(IEnumerable<HomeReportEntry> entries, Func<HomeReportEntry, TimeSpan> time)
        {
            return TimeSpan.FromTicks(entries.Sum(e => time(e).Ticks));
        }
    }
}
