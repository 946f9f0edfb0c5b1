/*
 * Wraps one recorded session for a table row. It exposes display strings for number, condition,
 * protocol, FOIS, weight, date and time, and saves note edits back to the store. It also keeps a
 * lower-case search string of patient, notes and session fields, which Matches tests against. That
 * string is built in the constructor and rebuilt only when Notes changes, so edits to Number do
 * not refresh it.
 */
using System;
using System.Linq;
using ObnoTec.Framework;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
	public class SessionViewModel : ViewModel
	{
		private ISessionRepository repo = Repository.Get<ISessionRepository>();
		private string searchString;

		public Session Session { get; private set; }
		public PatientViewModel Patient { get; private set; }

		public int Number
		{
			get { return Session.Number; }
			set { if(Session.Number != value) { Session.Number = value; NotifyChange(() => Number); } }
		}

		/// <summary>
		/// SingleOrDefault gives null when no condition has this id and throws if more than one
		/// does.
		/// </summary>
		public ConditionViewModel Condition { get { return App.Conditions.SingleOrDefault(c => c.Id == Session.ConditionId); } }
		public string Protocol { get { return Session.Protocol.ToString(); } }

		public string Notes
		{
			get { return Session.Notes; }
			set
			{
				if(Session.Notes != value)
				{
					Session.Notes = value; 
					NotifyChange(() => Notes);
					// Only sessions already stored, with a non-zero Id, are written back; the
					// search string is then rebuilt so that Matches sees the new notes.
					if(Session.Id != 0)
						repo.Update(Session);

					searchString = GetSearchString();
				}
			}
		}

		/// <summary>
		/// The stored FOIS value is shown one higher, so a stored 0 displays as "1".
		/// </summary>
		public int FOISNumber { get { return Session.FOIS + 1; } }
		public string FOIS { get { return FOISNumber.ToString(); } }

		public int WeightNumber
		{
			get
			{
				// Weight is stored in pounds and converted with LbsToKg for any other unit
				// setting.
				if(App.Options.WeightUnits == WeightUnits.Lbs)
					return Session.PatientWeight;
				else
					return MathHelper.LbsToKg(Session.PatientWeight);
			}
		}

		public string Weight
		{
			get
			{
				// A zero weight is treated as not recorded and shows as an empty string.
				if(Session.PatientWeight != 0)
					return string.Format("{0} {1}", this.WeightNumber, Localization.Translate.String(App.Options.WeightUnits));
				return "";
			}
		}

		public string Date { get { return Session.Date.ToShortDateString(); } }
		public string Time { get { return Session.Date.ToShortTimeString(); } }

		bool _isSelected;
		public bool IsSelected
		{
			get { return _isSelected; }
			set { if(_isSelected != value) { _isSelected = value; NotifyChange(() => IsSelected); } }
		}

		public bool IsSelectable
		{
			get { return (Session.Protocol == ProtocolType.WorkRestTraining && Session.GraphId != 0); }
		}

		public int AttachmentCount
		{
			get
			{
				return this.Session.Attachments == null ? 0 : this.Session.Attachments.Length;
			}
		}

		public SessionViewModel(Session session, PatientViewModel patient)
		{
			this.Session = session;
			this.Patient = patient;
			this.searchString = GetSearchString();
		}

		public void NofityAttachmentCountChange()
		{
			NotifyChange(() => this.AttachmentCount);
		}

		public bool Matches(string search)
		{
			// searchString is lower-case, so the search must be lower-case to match; an empty
			// search matches every session, because IndexOf returns 0 for it.
			return !(searchString.IndexOf(search) == -1);
		}

		private string GetSearchString()
		{
			System.Text.StringBuilder searchBuilder = new System.Text.StringBuilder();

			if(this.Patient != null)
			{
				if(!string.IsNullOrWhiteSpace(this.Patient.PatientId))
					searchBuilder.Append(this.Patient.PatientId.ToLower() + " ");

				if(!string.IsNullOrWhiteSpace(this.Patient.FullName))
					searchBuilder.Append(this.Patient.FullName.ToLower() + " ");
			}

			if(!string.IsNullOrWhiteSpace(this.Notes))
				searchBuilder.Append(this.Notes.ToLower() + " ");

			searchBuilder.Append(this.Number.ToString() + " ");
			searchBuilder.Append(this.Date.ToLower() + " ");
			searchBuilder.Append(this.Time.ToLower() + " ");

			string protocolName = Localization.Translate.String(this.Protocol);
			if(!string.IsNullOrWhiteSpace(protocolName))
				searchBuilder.Append(protocolName.ToLower() + " ");

			if(this.Condition != null && !string.IsNullOrWhiteSpace(this.Condition.Description))
				searchBuilder.Append(this.Condition.Description.ToLower());

			return searchBuilder.ToString().Trim();
		}
	}
}
