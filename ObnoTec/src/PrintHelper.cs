/*
 * Builds printable reports and opens them in the print preview screen. Each report becomes a
 * PrintDocument paginator. Pages are added either from a FlowDocument split into pages or from a
 * single control, each with a page size, margin, header and footer types and a data object for
 * them. List-style reports share one portrait path with list header and footer and a translated
 * title. The progress report is assembled and returned instead of shown.
 */
using ObnoTec.Models;
using ObnoTec.Views.Documents;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System;
using System.Linq;
using System.Collections.Generic;
using ObnoTec.Models.Sessions;
using ObnoTec.Controls;
using ObnoTec.Helpers;
using ObnoTec.Localization;
using ObnoTec.Framework;
using ObnoTec.ViewModels;

namespace ObnoTec
{
    public static class PrintHelper
    {
		/// <summary>
		/// Width 650 and height 650 × √2 ≈ 919.24 keep the 1:√2 proportion of A4; the horizontal
		/// size swaps the two.
		/// </summary>
		public static readonly Size A4Size = new Size(650, 919.2388157850236);
        public static readonly Size A4HorizontalSize = new Size(919.2388157850236, 650);
        /// <summary>
        /// Left, top, right, bottom: the bottom edge is kept narrower than the others.
        /// </summary>
        public static readonly Thickness StandardMargin = new Thickness(30, 30, 30, 10);
       

        public static void PrintPatientDetails(Patient patient)
        {
		    PrintDocument paginator = new PrintDocument();
            // The anonymous object is the data for the header and footer; its Title is translated
            // here.
            paginator.AddControlPage(new PatientDetailsDocumentControl(patient), A4Size, StandardMargin, typeof(ListPageHeader), typeof(ListPageFooter), new { Title = Translate.String("PatientPersonalDetails") });
            Print(paginator);
        }

        public static void PrintPatients(IEnumerable<Patient> patients)
        {
            Print(new PatientListDocument(patients), new { Title = Translate.String("PatientList") });
        }
        
        public static void PrintSessions(Patient patient, IEnumerable<Session> sessions)
        {
            Print(new SessionListDocument(patient, sessions), new { Title = Translate.String("PatientSessions") });
        }

        /// <summary>
        /// The document class is found by name: a session of class S prints with
        /// ObnoTec.Views.Documents.SDocument, built with the patient and the session; if no such
        /// type exists, Type.GetType returns null and Activator.CreateInstance throws.
        /// </summary>
        public static void PrintSession(Session session)
        {
			var type = session.GetType();
            Print((FlowDocument)Activator.CreateInstance(Type.GetType("ObnoTec.Views.Documents." + type.Name + "Document"), session.Patient, session), new { Title = Translate.String("PatientSessionStatistics") });
        }

        /// <summary>
        /// Uses its own 30/50 margins and no footer; Title is the raw key, not passed through
        /// Translate.String.
        /// </summary>
        public static void PrintHomeReport(HomeReportDocument report, Patient patient, User therapist, ViewModels.ConditionViewModel condition, string timePeriod, DateTime date, bool isDeviceReport)
        {
            PrintDocument paginator = new PrintDocument();
            paginator.AddControlPage(report, A4Size, new Thickness(30, 50, 30, 50), typeof(HomeReportHeader), null, new
            {
                Patient = patient,
                Therapist = therapist,
                Condition = condition,
                TimePeriod = timePeriod,
                Date = date.ToShortDateString(),
                Title = isDeviceReport ? "PatientsDeviceReport" : "PatientsHomeCompliance"
            });
            Print(paginator);
        }

        /// <summary>
        /// Adds pages in this order: the portrait report body, the landscape graph pages, the
        /// quality-of-life graph, the comparison graph, the data table and the bar sheet. All
        /// landscape pages share one header data object holding the session date range.
        /// </summary>
        public static PrintDocument CreateProgressReport(ProgressReport report, EntrySet stats, GraphsScales[] scales = null)
        {
            var sessions = report.Sessions;
            // True if any session has two channels; this switches the comparison graph, table and
            // bar sheet to their two-channel layouts.
            var hasTwoChannels = sessions.Any(s => s.HasTwoChannels);
            PrintDocument paginator = new PrintDocument();
            ProgressReportDocument report2 = new ProgressReportDocument(report);
            var extendedHeaderData = new
            {
                From = sessions.Min(s => s.Date),
                To = sessions.Max(s => s.Date),
                Patient = report.Patient,
                Therapist = report.Therapist,
                Date = report.Date
            };
            paginator.AddDocumentPages(report2, A4Size, StandardMargin, typeof(ReportPageHeader), typeof(ReportPageFooter), new { Therapist = report.Therapist, Date = report.Date });
            var pages = GraphsPage.CreatePages(sessions, report.ViewMode, scales);
            foreach (var page in pages)
            {
                page.Margin = new Thickness(0, 20, 0, 20);
                paginator.AddControlPage(page, A4HorizontalSize, StandardMargin, typeof(ReportExtendedHeader), typeof(ReportPageFooter), 
                    extendedHeaderData);
            }
            paginator.AddControlPage(new QualityOfLifeGraph(sessions) { Margin = new Thickness(0, 0, 0, 20), FontSize = 10 }, A4HorizontalSize, StandardMargin, typeof(ReportExtendedHeader), typeof(ReportPageFooter),
                extendedHeaderData);
            paginator.AddControlPage(new ComparisonGraph(sessions, hasTwoChannels) { Margin = new Thickness(0, 0, 0, 20), FontSize = 10 }, A4HorizontalSize, StandardMargin, typeof(ReportExtendedHeader), typeof(ReportPageFooter),
                extendedHeaderData);
            // Zero padding leaves spacing to the paginator margins, and a maximal column width
            // keeps the table in a single column across the page.
            FlowDocument table = new FlowDocument(ProgressReportDataTable.CreateDocumentTable(sessions, hasTwoChannels))
            {
                PagePadding = new Thickness(0),
                ColumnWidth = double.MaxValue
            };
            paginator.AddDocumentPages(table, A4HorizontalSize, StandardMargin, typeof(ReportExtendedHeader), typeof(ReportPageFooter),
                extendedHeaderData);
            // One detail column for each entry in stats.Channel1.WorkAverage; the grid binds to
            // stats through the anonymous data context set below.
            var barSheet = new BarSheet(hasTwoChannels ? BarSheetCategories.Emg1Emg2Extended : BarSheetCategories.Emg1OnlyExtended)
            {
                AreValuesVisible = false,
                AreNumbersVisible = false,
                SmallFonts = true,
                NoGrayBackgrounds = true,
                DetailsCount = stats.Channel1.WorkAverage.Count,
                DetailsCaption = "Session",
                MakeSureColumnsAreThin = true
            }.CreateGrid();
            barSheet.DataContext = new { stats = stats };
            barSheet.Margin = new Thickness(0, 20, 0, 20);
            paginator.AddControlPage(barSheet, A4HorizontalSize, StandardMargin, typeof(ReportExtendedHeader), typeof(ReportPageFooter),
                extendedHeaderData);
            return paginator;
        }

        public static void PrintGraph(GraphDocument graph, string title)
        {
            PrintDocument paginator = new PrintDocument();
            paginator.AddControlPage(graph, A4HorizontalSize, StandardMargin, typeof(ListPageHeader), typeof(GraphFooter), new { Title = Translate.String(title) });
            Print(paginator);
        }

        /// <summary>
        /// Wraps a FlowDocument in portrait pages with the list header and footer.
        /// </summary>
        private static void Print(FlowDocument document, object dataContext = null)
        {
            PrintDocument paginator = new PrintDocument();
            paginator.AddDocumentPages(document, A4Size, StandardMargin, typeof(ListPageHeader), typeof(ListPageFooter), dataContext);
            Print(paginator);
        }

        /// <summary>
        /// Every print path ends here, opening the preview screen instead of printing straight
        /// away.
        /// </summary>
        private static void Print(PrintDocument paginator)
        {
            Show.Screen(new PrintViewModel(paginator));
        }
    }
}
