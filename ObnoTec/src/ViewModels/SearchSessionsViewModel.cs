/*
 * Loads every recorded session with its patient and wraps each one in a SessionViewModel for the
 * sessions table. From there the user can open a session's attachments or open the selected
 * session for review.
 */
using System.Collections.Generic;
using ObnoTec.Framework;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
	public class SearchSessionsViewModel : StackableScreenViewModel
	{
		private ISessionRepository repo = Repository.Get<ISessionRepository>();

		public IEnumerable<SessionViewModel> Sessions { get; private set; }
		public SessionViewModel SelectedSession { get; set; }

		public override void Activate()
		{
			base.Activate();

			IEnumerable<Session> results = repo.GetAllWithPatients();
			// Keyed by PatientId so all sessions of one patient share a single PatientViewModel,
			// which is built from the first session seen for that patient.
			Dictionary<long, PatientViewModel> patientLookup = new Dictionary<long, PatientViewModel>();
			List<SessionViewModel> sessionsVMList = new List<SessionViewModel>();

			foreach(Session session in results)
			{
				if(!patientLookup.ContainsKey(session.PatientId))
					patientLookup.Add(session.PatientId, new PatientViewModel(session.Patient));

				sessionsVMList.Add(new SessionViewModel(session, patientLookup[session.PatientId]));
			}

			this.Sessions = sessionsVMList;
		}

		public void ViewAttachments(SessionViewModel session)
		{
			Show.Window(new AttachmentsViewModel(session.Session));
			// Refreshes the attachment count binding once the attachments window call returns.
			session.NofityAttachmentCountChange();
		}

		public void ChooseSession()
		{
			Show.Screen(new ReviewSessionViewModel(SelectedSession.Session));
		}
	}
}
