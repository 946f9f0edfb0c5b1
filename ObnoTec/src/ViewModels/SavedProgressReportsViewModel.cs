/*
 * Lets the user pick a patient through an embedded patient list, see that patient's saved progress
 * reports, and delete one or open it in the report screen. Activate must run first, because it
 * creates PatientList. Its handler turns the list's selection changes into change notifications
 * for SelectedPatient and Reports.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
	public class SavedProgressReportsViewModel : WindowViewModel
	{
		private IProgressReportRepository repo = Repository.Get<IProgressReportRepository>();


		public PatientListViewModel PatientList { get; private set; }

		private ProgressReport _selectedReport;
		public ProgressReport SelectedReport
		{
			get => _selectedReport;
			set
			{
				if (_selectedReport != value)
				{
					_selectedReport = value;
					NotifyChange(() => SelectedReport);
					NotifyChange(() => CanDelete);
					NotifyChange(() => CanDisplay);
				}
			}
		}

		public ObservableCollection<ProgressReport> Reports
		{
			get
			{
				if (SelectedPatient == null)
					return null;

				//Uložit do paměti kvůli rychlosti, ale nemůže se totiž uložit jako vlastnost Patient, protože se pak vyhledávač nepovede nastavit
				if (SelectedPatient.ProgressReports == null)
				{
					// Loaded once per patient view model. Later reads reuse the stored collection,
					// including after switching back to the same patient, and Delete edits that
					// same collection.
					var reports = repo.GetAllForPatient(SelectedPatient.Patient);
					SelectedPatient.ProgressReports = new ObservableCollection<ProgressReport>(reports);
				}

				return SelectedPatient.ProgressReports;
			}
		}

		public PatientViewModel SelectedPatient => PatientList.SelectedPatient;

		public bool CanDelete => SelectedReport != null;

		public bool CanDisplay => SelectedReport != null;

		public override void Activate()
		{
			PatientList = new PatientListViewModel();
			PatientList.IsProgressReportsFilterVisible = true;

			PatientList.PropertyChanged += (s, e) =>
			{
				if (e.Is<PatientListViewModel>(x => x.SelectedPatient))
				{
					NotifyChange(() => SelectedPatient);
					NotifyChange(() => Reports);
				}
			};
		}

		public void Delete()
		{
			if (Show.Confirmation("ConfirmDeleteProgressReport"))
			{
				repo.Remove(SelectedReport.Id);
				Reports.Remove(SelectedReport);
			}
		}

		public void Display()
		{
			// Sessions are fetched only on first display and kept on the report; this window is
			// closed before the report screen is shown.
			if (SelectedReport.Sessions == null)
				SelectedReport.Sessions = repo.GetSessions(SelectedReport).ToArray();

			Close();
			Show.Screen(new ProgressReportViewModel(SelectedReport, false), false);
		}

		public void ChooseReport()
		{
			Display();
		}
	}
}
