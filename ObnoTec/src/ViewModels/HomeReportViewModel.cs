/*
 * Turns a patient's treatment entries into a tree of years, months and days, and exposes it as
 * bar-chart data. The entries are either stored home-report entries or ones built from a device
 * report. Values holds the twelve monthly averages of the selected year, and Details holds a
 * window of days from the selected month. The selected year, month and day are indices into Years,
 * Months and Days, and their setters cascade: a new year picks a month with data, and a new month
 * picks a day with data. Activate must run before those indices are used, because it builds
 * yearEntries. The same state drives printing, clearing entries, saving or commenting a device
 * report, and copying entries to another patient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Controls;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Framework;
using ObnoTec.Views.Documents;
using System.Windows.Data;

namespace ObnoTec.ViewModels
{
    public class HomeReportViewModel : StackableScreenViewModel
    {
        /// <summary>
        /// Source entries for the charts; only the constructors and ChooseSessions assign them.
        /// </summary>
        private IEnumerable<HomeReportEntry> entries;
        /// <summary>
        /// Array copy of the device report's sessions taken at construction, handed to
        /// ChooseSessionsViewModel as the full list to choose from.
        /// </summary>
        private IEnumerable<DeviceSession> allSessions;
        /// <summary>
        /// Built by RecalculateEntries: maps a year number to twelve month slots, each holding 31
        /// day slots, where null means no entry.
        /// </summary>
        private Dictionary<int, YearEntry> yearEntries;
        private Patient patient;
        private DeviceReport report;
        private HomeReportEntry[] _sessionsEntries;

        /// <summary>
        /// Index into Years, not the year itself; -1 means there is no year to show, which disables
        /// printing and clearing.
        /// </summary>
        private int _selectedYear;
        /// <summary>
        /// Zero-based indices into Months and Days, so month index 0 is month 1 and day index 0 is
        /// day 1.
        /// </summary>
        private int _selectedMonth;
        private int _selectedDay;
        /// <summary>
        /// First day index included in Details when the day window is narrower than a month.
        /// </summary>
        private int _daysStart;
        private bool _isNew;
        /// <summary>
        /// Set at the end of the first Activate, so the latest-year choice and the
        /// first-day-with-data choice happen only once.
        /// </summary>
        private bool done;

        public bool IsNew
        {
            get { return _isNew; }
            set
            {
                if (_isNew != value)
                {
                    _isNew = value;

                    NotifyChange(() => IsNew);
                    // CanSave and CanChooseSessions are derived from IsNew, so the buttons bound
                    // to them must be told to re-read.
                    NotifyChange(() => CanSave);
                    NotifyChange(() => CanChooseSessions);
                }
            }
        }

        public int SelectedYear
        {
            get { return _selectedYear; }
            set
            {
                if (_selectedYear != value)
                {
                    _selectedYear = value;

                    NotifyChange(() => SelectedYear);
                    NotifyChange(() => CanPrintAll);
                    NotifyChange(() => CanPrintSelectedMonth);
                    NotifyChange(() => CanPrintSelectedYear);
                    NotifyChange(() => CanChooseSessions);
                    NotifyChange(() => CanClearSelectedDay);

                    // Order matters: Values comes first, then TryChangeMonth, whose SelectedMonth
                    // setter refreshes Details and Selected. The explicit calls after it cover the
                    // case where the month index did not change and that setter did nothing.
                    UpdateValues();
                    TryChangeMonth();
                    UpdateDetails();
                    UpdateSelected();
                }
            }
        }

        public int SelectedMonth
        {
            get { return _selectedMonth; }
            set
            {
                if (_selectedMonth != value)
                {
                    _selectedMonth = value;
                    NotifyChange(() => SelectedMonth);

                    UpdateDetails();
                    // TryChangeDay keeps the current day if it has data in the new month,
                    // otherwise it moves to the first day that does.
                    TryChangeDay();
                    UpdateSelected();
                }
            }
        }

        public int SelectedDay
        {
            get { return _selectedDay; }
            set
            {
                if (_selectedDay != value)
                {
                    _selectedDay = value;
                    // Pages the day window so the selected day stays visible. With 16 days shown
                    // and DaysStart 0, selecting index 20 gives Min(15, 16) = 15, showing indices
                    // 15 to 30; selecting index 3 afterwards gives Max(0, -1) = 0.
                    if (SelectedDay < DaysStart)
                    {
                        DaysStart = Math.Max(0, DaysStart - DaysCount);
                    }
                    else if (SelectedDay >= DaysStart + DaysCount)
                    {
                        DaysStart = Math.Min(31 - DaysCount, DaysStart + DaysCount);
                    }

                    NotifyChange(() => SelectedDay);
                    UpdateSelected();
                }
            }
        }

        public int SelectedTab { get; set; }
        public int[] Years { get; private set; }
        public int[] Months { get; private set; }
        public int[] Days { get; private set; }
        /// <summary>
        /// Device reports page through a month 16 days at a time. Home reports show all 31, so the
        /// paging in SelectedDay never moves DaysStart off 0 for them.
        /// </summary>
        public int DaysCount => IsDeviceReport ? 16 : 31;

        public int DaysStart
        {
            get { return _daysStart; }
            set
            {
                if (_daysStart != value)
                {
                    _daysStart = value;
                    // Details is rebuilt here because the window it takes from the month depends
                    // on DaysStart.
                    UpdateDetails();

                    NotifyChange(() => DaysStart);
                }
            }
        }

        public EntrySet Values { get; private set; }
        public EntrySet Details { get; private set; }
        public HomeReportEntry Selected { get; private set; }

        public HomeReportEntry[] SessionsEntries
        {
            get { return _sessionsEntries; }
            set
            {
                if (_sessionsEntries != value)
                {
                    _sessionsEntries = value;

                    NotifyChange(() => SessionsEntries);
                    NotifyChange(() => SessionsEntriesVisible);
                }
            }
        }

        public bool SessionsEntriesVisible => SessionsEntries != null;
        public bool IsDeviceReport => report != null;
        public bool IsHomeReport => report == null;
        public bool CanSave => IsNew;
        /// <summary>
        /// All four print and clear flags require only that some year exists.
        /// </summary>
        public bool CanPrintAll => SelectedYear != -1;
        public bool CanPrintSelectedYear => SelectedYear != -1;
        public bool CanPrintSelectedMonth => SelectedYear != -1;
        public bool CanClearSelectedDay => SelectedYear != -1;
        public bool CanChooseSessions => IsDeviceReport && IsNew;
        public bool HasTwoChannels => entries.Any(e => e.Channel2.Peak > 0);
        /// <summary>
        /// True when channel 2 has a peak but channels 3 and 4 carry nothing.
        /// </summary>
        public bool HasOnlyTwoChannels => HasTwoChannels && !HasFourChannels;
        /// <summary>
        /// Any stimulation or average current on channel 3 or 4 marks the data as four-channel.
        /// </summary>
        public bool HasFourChannels => entries.Any(e => e.Stim3 > 0 || e.Stim4 > 0 || e.AveragemA3 > 0 || e.AveragemA4 > 0);
        public string ReportType => IsDeviceReport ? "DeviceReport" : "HomeReport";

        private IHomeReportEntryRepository repo = Repository.Get<IHomeReportEntryRepository>();
        private IDeviceReportRepository deviceRepo = Repository.Get<IDeviceReportRepository>();

        public HomeReportViewModel(Patient patient)
        {
            this.patient = patient;
            // Home-report mode: entries come from the stored entries for this patient, and report
            // stays null, so IsHomeReport is true.
            this.entries = repo.GetAllForPatient(patient.Id);

            Days = Enumerable.Range(1, 31).ToArray();
            Months = Enumerable.Range(1, 12).ToArray();
        }

        public HomeReportViewModel(DeviceReport report, bool isNew)
        {
            this.report = report;
            this.patient = report.Patient;
            this.allSessions = report.Sessions.ToArray();

            // Set before entries exist; the IsNew setter only raises notifications, which do not
            // read entries.
            IsNew = isNew;

            // Device-report mode: entries are built from the report itself rather than read from
            // stored entries.
            this.entries = ReportHelper.CreateReportEntries(report);
            Days = Enumerable.Range(1, 31).ToArray();
            Months = Enumerable.Range(1, 12).ToArray();
        }

        public override void Activate()
        {
            // RecalculateEntries leaves SelectedYear at the first year, or at -1 when there are no
            // entries.
            RecalculateEntries();

            if (!done)
            {
                // On the first activation the latest year is chosen instead; with Years empty this
                // stays -1.
                SelectedYear = Years.Length - 1;
            }

            // These refreshes run unconditionally, because the year index may be unchanged after
            // recalculation, which leaves its setter silent.
            UpdateValues();
            UpdateDetails();
            UpdateSelected();

            if (!done)
            {
                TryChangeMonth();
                TryChangeDay();
                done = true;
            }
        }

        public void PrintAll()
        {
            var sheet = CreateBarSheet();
            // Prints both charts; the period reads as a two-digit month, a slash and the year, so
            // month 3 prints as 03 followed by the year.
            PrintReport(sheet, new { Values, Details }, "{0:00}/{1}");
        }

        public void PrintSelectedYear()
        {
            var sheet = CreateBarSheet();
            // Year print: only the monthly bars, laid out as 12 detail columns captioned Month,
            // with the year alone as the period.
            sheet.AreValuesVisible = false;
            sheet.DetailsCount = 12;
            sheet.DetailsCaption = "Month";

            PrintReport(sheet, new { Values }, "{1}", true);
        }

        public void PrintSelectedMonth()
        {
            var sheet = CreateBarSheet();
            // Month print: only the day bars of the selected month.
            sheet.AreValuesVisible = false;

            PrintReport(sheet, new { Details }, "{0:00}/{1}");
        }

        public void ClearAll()
        {
            if (Show.Confirmation("ConfirmClearAll"))
            {
                // Clears this patient's stored entries, then empties the in-memory tree to match.
                this.repo.ClearAll(this.patient.Id);

                this.yearEntries = new Dictionary<int, YearEntry>();
                this.Years = new int[0];
                // -1 makes GetYearEntry return null, so the refreshes below empty the charts and
                // the print and clear flags turn false.
                this.SelectedYear = -1;

                UpdateSelected();
                UpdateValues();
                UpdateDetails();

                NotifyChange(() => Years);
            }
        }

        public void ClearSelectedDay()
        {
            if (Selected != null && Selected != HomeReportEntry.Empty && SelectedYear != -1)
            {
                // The indices are turned into real year, month and day numbers for the date and
                // for the lookups.
                var year = Years[SelectedYear];
                var month = Months[SelectedMonth];
                var day = Days[SelectedDay];

                try
                {
                    // An impossible date, such as day 31 of a 30-day month, makes the DateTime
                    // constructor throw ArgumentOutOfRangeException. The catch below then ends the
                    // method before anything is removed.
                    var date = new DateTime(year, month, day);

                    if (Show.Confirmation("ConfirmClearSelectedDay", date.ToShortDateString()))
                    {
                        // The stored entry is removed first; the checks that follow guard only the
                        // update of the in-memory tree.
                        this.repo.Remove(Selected.Id);

                        if (!this.yearEntries.ContainsKey(year))
                        {
                            return;
                        }

                        var yearEntry = this.yearEntries[year];
                        if (yearEntry == null || yearEntry.Entries == null || month < 1 || month > yearEntry.Entries.Length)
                        {
                            return;
                        }
                        var monthEntry = yearEntry.Entries[month - 1];
                        if (monthEntry == null || monthEntry.Entries == null || day < 1 || day > monthEntry.Entries.Length)
                        {
                            return;
                        }

                        monthEntry.Entries[day - 1] = null;

                        // The month average is recomputed from the remaining days. An emptied
                        // month is dropped, and a year left with no months is removed from the
                        // tree.
                        if (monthEntry.Entries.Any(x => x != null))
                        {
                            monthEntry.Averages = monthEntry.Entries.Where(x => x != null).Average();
                        }
                        else
                        {
                            yearEntry.Entries[month - 1] = null;
                            if (yearEntry.Entries.All(e => e == null))
                            {
                                yearEntries.Remove(year);
                            }
                        }

                        // Years is rebuilt because a year may have vanished, and SelectedYear is
                        // pulled back into range; with no years left it becomes -1.
                        this.Years = yearEntries.Keys.OrderBy(x => x).ToArray();

                        NotifyChange(() => Years);

                        if (SelectedYear >= Years.Length)
                        {
                            SelectedYear = Years.Length - 1;
                        }

                        UpdateSelected();
                        UpdateValues();
                        UpdateDetails();
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
        }

        public void SaveAsDifferentPatient()
        {
            var patient = Show.Window(new SelectPatientViewModel());
            // Choosing the same patient or cancelling does nothing. The target's existing entries
            // are cleared before this patient's are copied to it.
            if (patient != null && patient.Id != this.patient.Id)
            {
                if (Show.Confirmation("ConfirmSaveAsDifferentPatient"))
                {
                    this.repo.ClearAll(patient.Id);
                    this.repo.CopyToOtherPatient(this.patient, patient);

                    Show.Notice("Success");
                }
            }
        }

        public void Save()
        {
            // Dropping IsNew afterwards disables Save and ChooseSessions, so the session set is
            // fixed once the report is saved.
            this.deviceRepo.Add(this.report);
            IsNew = false;
        }

        public void Comments()
        {
            var screen = new CommentsViewModel(this.report.Comments);
            if (Show.Window(screen))
            {
                this.report.Comments = screen.Comments;
                // A new report is changed only in memory here; its comments are written when Save
                // adds the report.
                if (!IsNew)
                {
                    this.deviceRepo.Update(this.report);
                }
            }
        }

        public void ChooseSessions()
        {
            var screen = new ChooseSessionsViewModel(this.allSessions, this.report);
            if (Show.Window(screen))
            {
                // Entries are rebuilt from the report after the dialog, and RecalculateEntries
                // resets the year index before the charts refresh.
                this.entries = ReportHelper.CreateReportEntries(this.report);

                RecalculateEntries();
                UpdateValues();
                UpdateDetails();
                UpdateSelected();
            }
        }

        public void ChooseDay()
        {
            // A single session opens directly, several ask which one to review, and a cancelled
            // pick opens nothing.
            var sessions = Selected.Sessions;
            if (sessions != null && sessions.Length > 0)
            {
                var session = sessions.Length == 1 ? sessions[0] : Show.Window(new SelectReportSessionViewModel(sessions));
                if (session != null)
                {
                    Show.Screen(new ReviewSessionViewModel(session, false));
                }
            }
        }

        public override void Close()
        {
            Show.Screen(new PatientsViewModel());
        }

        protected override string GetScreenName()
        {
            // The caption is the patient's full name followed by DeviceReport or HomeReport.
            return string.Format("{0} {1}", this.patient.FullName, ReportType.ToString());
        }

        /// <summary>
        /// Selects the first month with data in the current year, or month index 0 when there is
        /// none; it always returns true.
        /// </summary>
        private bool TryChangeMonth()
        {
            var yearEntry = GetYearEntry();
            if (yearEntry != null && yearEntry.Entries.Length > 0)
            {
                for (int i = 0; i < yearEntry.Entries.Length; i++)
                {
                    if (yearEntry.Entries[i] != null)
                    {
                        SelectedMonth = i;
                        return true;
                    }
                }
            }

            SelectedMonth = 0;
            return true;
        }

        /// <summary>
        /// Returns false only when the current day already has data in the selected month and is
        /// kept. Otherwise it selects the first day with data, or day index 0.
        /// </summary>
        private bool TryChangeDay()
        {
            var yearEntry = GetYearEntry();
            if (yearEntry != null && yearEntry.Entries.Length > SelectedMonth)
            {
                var monthEntry = yearEntry.Entries[SelectedMonth];
                if (monthEntry != null && monthEntry.Entries.Length > SelectedDay)
                {
                    if (monthEntry.Entries[SelectedDay] != null)
                    {
                        return false;
                    }

                    for (int i = 0; i < monthEntry.Entries.Length; i++)
                    {
                        if (monthEntry.Entries[i] != null)
                        {
                            SelectedDay = i;
                            return true;
                        }
                    }
                }
            }

            SelectedDay = 0;
            return true;
        }

        private void RecalculateEntries()
        {
            // Groups entries by year and then by month, and puts each entry in slot Day - 1, so an
            // entry on the 5th lands in slot 4. Two entries on the same date leave only the later
            // one in the slot.
            yearEntries = new Dictionary<int, YearEntry>();

            foreach (var yearGroup in entries.GroupBy(e => e.Date.Year))
            {
                var yearEntry = new YearEntry { Entries = new MonthEntry[12] };
                foreach (var monthGroup in yearGroup.GroupBy(e => e.Date.Month))
                {
                    var monthEntry = new MonthEntry { Entries = new HomeReportEntry[31] };
                    foreach (var entry in monthGroup)
                    {
                        monthEntry.Entries[entry.Date.Day - 1] = entry;
                    }
                    // The month average covers only the filled days.
                    monthEntry.Averages = monthEntry.Entries.Where(x => x != null).Average();

                    yearEntry.Entries[monthGroup.Key - 1] = monthEntry;
                }

                yearEntries.Add(yearGroup.Key, yearEntry);
            }

            Years = yearEntries.Keys.OrderBy(x => x).ToArray();

            NotifyChange(() => Years);

            // Resets the year index to the first year, or to -1 when there are no entries.
            SelectedYear = (Years.Length > 0) ? 0 : -1;
        }

        private void UpdateValues()
        {
            var yearEntry = GetYearEntry();

            Values = null;
            if (yearEntry != null)
            {
                // Always twelve values; months without entries are charted as
                // HomeReportEntry.Empty.
                Values = new EntrySet(yearEntry.Entries.Select(x => x == null ? HomeReportEntry.Empty : x.Averages));
            }

            NotifyChange(() => Values);
        }

        private void UpdateDetails()
        {
            var yearEntry = GetYearEntry();

            Details = null;
            if (yearEntry != null && yearEntry.Entries.Length > SelectedMonth)
            {
                var monthEntry = yearEntry.Entries[SelectedMonth];
                if (monthEntry != null)
                {
                    var entries = monthEntry.Entries.Select(x => x ?? HomeReportEntry.Empty);
                    // Empty days are padded so positions hold. With DaysStart 15 and DaysCount 16
                    // the window holds slots 15 to 30, which are days 16 to 31.
                    Details = new EntrySet(entries.Skip(DaysStart).Take(DaysCount));
                }
            }

            NotifyChange(() => Details);
        }

        private void UpdateSelected()
        {
            var yearEntry = GetYearEntry();

            // After a refresh, Selected is Empty rather than null when the chosen day has no
            // entry.
            Selected = HomeReportEntry.Empty;
            if (yearEntry != null && SelectedMonth < yearEntry.Entries.Length)
            {
                var monthEntry = yearEntry.Entries[SelectedMonth];
                if (monthEntry != null)
                {
                    if (SelectedDay >= 0 && SelectedDay < monthEntry.Entries.Length)
                    {
                        var entry = monthEntry.Entries[SelectedDay];
                        if (entry != null) Selected = entry;
                    }
                }
            }

            NotifyChange(() => Selected);
        }

        private YearEntry GetYearEntry()
        {
            // Relies on SelectedYear being below Years.Length; the year setter callers and
            // ClearSelectedDay keep it in range.
            if (SelectedYear >= 0 && yearEntries.TryGetValue(Years[SelectedYear], out YearEntry entry))
            {
                return entry;
            }

            return null;
        }

        private Category[] GetSelectedCategories()
        {
            // Tabs 0 to 3 map to category sets; any other tab throws, so printing needs one of
            // those four tabs selected.
            if (SelectedTab == 0) return BarSheetCategories.Emg1EtsComplianceStim;
            if (SelectedTab == 1) return BarSheetCategories.Emg1Emg2Compliance;
            if (SelectedTab == 2) return BarSheetCategories.EtsStimCompliance2;
            if (SelectedTab == 3) return BarSheetCategories.EtsStimCompliance4;
            throw new InvalidOperationException();
        }

        private BarSheet CreateBarSheet()
        {
            // Sheet settings shared by every print; DetailsCount follows the day window, 16 or 31.
            return new BarSheet(GetSelectedCategories())
            {
                AreNumbersVisible = false,
                SmallFonts = true,
                NoGrayBackgrounds = true,
                DetailsCount = DaysCount
            };
        }

        private void PrintReport(BarSheet sheet, object context, string periodFormat, bool year = false)
        {
            // Only month-level prints of a device report get a binding, and it holds the DaysStart
            // value at print time. The anonymous source cannot change afterwards, so later
            // scrolling does not affect the printout. Year prints and home reports pass null.
            var binding = (year || !IsDeviceReport) ? null : new Binding("Value")
            {
                Source = new { Value = DaysStart }
            };

            var grid = sheet.CreateGrid(binding);
            var doc = new HomeReportDocument
            {
                Diagram = { Content = grid },
                DataContext = context
            };

            // The period reads Years[SelectedYear], so a print needs SelectedYear other than -1,
            // which the CanPrint flags require. The report date is used for device reports and the
            // current time for home reports.
            PrintHelper.PrintHomeReport(
                doc,
                patient,
                App.User,
                condition: null,
                timePeriod: string.Format(periodFormat, Months[SelectedMonth], Years[SelectedYear]),
                date: IsDeviceReport ? this.report.Date : DateTime.Now,
                isDeviceReport: IsDeviceReport
            );
        }

        private class YearEntry
        {
            /// <summary>
            /// Twelve month slots, where index 0 is month 1 and null means the month has no data.
            /// </summary>
            public MonthEntry[] Entries { get; set; }
        }

        private class MonthEntry
        {
            /// <summary>
            /// The average of the filled day slots, recomputed whenever a slot is cleared.
            /// </summary>
            public HomeReportEntry Averages { get; set; }
            public HomeReportEntry[] Entries { get; set; }
        }
    }
}
