/*
 * Lists every saved device report with its patient, lets the user delete the selected report after
 * a confirmation, or opens it as a home report screen. The current selection drives CanDisplay and
 * CanDelete. Display loads the report's device sessions onto it before passing it to the next
 * screen.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObnoTec;
using ObnoTec.Framework;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
	public class SavedDeviceReportsViewModel : WindowViewModel
	{
		private IDeviceReportRepository repo = Repository.Get<IDeviceReportRepository>();
		private ISessionRepository sessionRepo = Repository.Get<ISessionRepository>();

		public ObservableCollection<DeviceReport> Reports { get; private set; }
		private DeviceReport _selectedReport;
		public DeviceReport SelectedReport
		{
			get { return _selectedReport; }
			set
			{
				// Raising CanDisplay and CanDelete here keeps the controls bound to them in step
				// with the selection.
				if(_selectedReport != value)
				{
					_selectedReport = value;
					NotifyChange(() => SelectedReport);
					NotifyChange(() => CanDisplay);
					NotifyChange(() => CanDelete);
				}
			}
		}

		public bool CanDisplay { get { return SelectedReport != null; } }
		public bool CanDelete { get { return SelectedReport != null; } }

		public override void Activate()
		{
			IEnumerable<DeviceReport> reports = repo.GetAllWithPatients();
			Reports = new ObservableCollection<DeviceReport>(reports);
		}

		public void Delete()
		{
			if(Show.Confirmation("ConfirmDeleteDeviceReport"))
			{
				// The report is removed from the store first and then from the bound list, so the
				// row stays in place if the store call throws.
				repo.Remove(SelectedReport.Id);
				Reports.Remove(SelectedReport);
			}
		}

		public void Display()
		{
			Close();
			SelectedReport.Sessions = sessionRepo.GetAllDeviceSessionsForReport(SelectedReport.Id).ToArray();
			Show.Screen(new HomeReportViewModel(SelectedReport, false));
		}
		public void ChooseReport() { Display(); }
	}
}
