/*
 * Keeps the list of referring clinicians editable in one dialog. Activate loads every referrer
 * from the repository into Referrers, and selecting one copies its values into the Name, Phone and
 * Address edit fields. Add, Update and Delete write to the repository first and then change the
 * in-memory list to match. CanAdd, CanUpdate and CanDelete are computed on each read, so every
 * setter that feeds them raises their change notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ObnoTec.Framework;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
	public class ReferrersViewModel : WindowViewModel
	{
		private IReferrerRepository repo = Repository.Get<IReferrerRepository>();


		private ObservableCollection<Referrer> _referrers;
		public ObservableCollection<Referrer> Referrers
		{
			get => _referrers;
			set
			{
				if (_referrers != value)
				{
					_referrers = value;
					NotifyChange(() => Referrers);
				}
			}
		}

		private Referrer _selectedReferrer;
		public Referrer SelectedReferrer
		{
			get => _selectedReferrer;
			set
			{
				if (_selectedReferrer != value)
				{
					_selectedReferrer = value;
					NotifyChange(() => SelectedReferrer);
					NotifyChange(() => CanDelete);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
					if (SelectedReferrer != null)
					{
						this.SetPropertiesFrom(SelectedReferrer);
					}
					else
					{
						Name = Phone = Address = "";
					}
				}
			}
		}

		private string _name;
		public string Name
		{
			get => _name;
			set
			{
				if (_name != value)
				{
					_name = value;
					NotifyChange(() => Name);
					NotifyChange(() => CanUpdate);
					NotifyChange(() => CanAdd);
				}
			}
		}

		private string _phone;
		public string Phone
		{
			get => _phone;
			set
			{
				if (_phone != value)
				{
					_phone = value;
					NotifyChange(() => Phone);
					NotifyChange(() => CanUpdate);
				}
			}
		}

		private string _address;
		public string Address
		{
			get => _address;
			set
			{
				if (_address != value)
				{
					_address = value;
					NotifyChange(() => Address);
					NotifyChange(() => CanUpdate);
				}
			}
		}

		public bool CanDelete => SelectedReferrer != null;

		/// <summary>
		/// True only for a real change that keeps names unique, with names compared exactly and
		/// case-sensitively. Example: with Smith and Jones listed and Smith selected, typing Jones
		/// fails the uniqueness test. Keeping Smith with the same phone and address fails the
		/// change test.
		/// </summary>
		public bool CanUpdate =>
			SelectedReferrer != null &&
			!String.IsNullOrEmpty(Name) && Referrers.Where(p => p.Name == Name && p != SelectedReferrer).Count() == 0 &&
			(SelectedReferrer.Name != Name || SelectedReferrer.Phone != Phone || SelectedReferrer.Address != Address);

		public bool CanAdd =>
			!String.IsNullOrEmpty(Name) && Referrers.Where(p => p.Name == Name).Count() == 0;

		public override void Activate()
		{
			Referrers = new ObservableCollection<Referrer>(repo.GetAll());
		}

		public void Delete()
		{
			// A referrer still used by a progress report is never removed; the user only gets a
			// warning.
			if (repo.HasProgressReport(SelectedReferrer))
			{
				Show.Warning("ReferrerIsUsedInProgressReport");
			}
			else
			{
				repo.Remove(SelectedReferrer.Id);
				Referrers.Remove(SelectedReferrer);
			}
		}

		public void Update()
		{
			var r = SelectedReferrer;
			var i = Referrers.IndexOf(r);

			r.Name = Name;
			r.Phone = Phone;
			r.Address = Address;

			repo.Update(r);
			// Removing and reinserting at the same index makes the collection raise change events,
			// so bound list rows show the edited values while the order stays the same.
			Referrers.RemoveAt(i);
			Referrers.Insert(i, r);
			SelectedReferrer = r;
		}

		public void Add()
		{
			var r = new Referrer();
			r.SetPropertiesFrom(this);
			repo.Add(r);
			Referrers.Add(r);
			SelectedReferrer = r;
		}
	}
}
