/*
 * Shows a report's device sessions as report entries and, on Review, closes with the session at
 * the chosen index.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec.ViewModels
{
	public class SelectReportSessionViewModel : WindowViewModel<DeviceSession>
	{
		DeviceSession[] sessions;
		HomeReportEntry[] entries;

		public EntrySet Details { get; private set; }
		public HomeReportEntry Selected { get { return entries[SelectedSession]; } }

		public int SessionCount { get { return sessions.Length; } }

		private int _selectedSession;
		/// <summary>
		/// A zero-based index used both into entries, for Selected, and into sessions, for the
		/// value Review returns; notifying Selected keeps the details display in step.
		/// </summary>
		public int SelectedSession
		{
			get { return _selectedSession; }
			set
			{
				if(_selectedSession != value)
				{
					_selectedSession = value;
					NotifyChange(() => SelectedSession);
					NotifyChange(() => Selected);
				}
			}
		}

		public SelectReportSessionViewModel(DeviceSession[] sessions)
		{
			this.sessions = sessions;
			this.entries = ReportHelper.CreateReportEntries(sessions);
			this.Details = new EntrySet(entries);
		}

		public void Review()
		{
			Close(sessions[SelectedSession]);
		}
	}
}
