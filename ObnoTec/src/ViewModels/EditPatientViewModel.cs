/*
 * Backs a screen that either adds a new patient (constructed with null) or edits the given one.
 * Its fields are copied in from the patient by `SetPropertiesFrom` and copied back out in `Add` or
 * `Update`. Most text setters trim their input and re-raise `CanAdd` and `CanUpdate`, so the save
 * buttons track every edit. Saving first rejects a `PatientId` that already exists in the
 * repository, then stores the patient and returns to a new `PatientsViewModel`.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ObnoTec.Models;
using ObnoTec.Localization;
using System.Windows.Controls;
using System.Printing;
using System.Windows.Xps;
using ObnoTec.Framework;
using System.Windows;
namespace ObnoTec.ViewModels
{
    public class EditPatientViewModel : ScreenViewModel
    {
        /// <summary>
        /// Null while adding; it is the patient being edited otherwise, and `IsEditing` and
        /// `IsAdding` are derived from it.
        /// </summary>
        Patient patient;
        string _patientId;
        string _firstName;
        string _surname;
        Sex _sex;
        string _dateOfBirth;
        string _hospitalNumber;
        string _nhsNumber;
        string _address;
        string _postCode;
        string _country;
        string _homePhone;
        string _workPhone;
        string _notes;

        [Required]
        public string PatientId
        {
            get { return _patientId; }
            set
            {
                // Trimming before the comparison means " 12 " and "12" count as the same value and
                // raise no change.
                string val = value == null ? null : value.Trim();
                if (_patientId != val)
                {
                    _patientId = val;
                    NotifyChange(() => PatientId);
                    NotifyChange(() => CanAdd);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        public string FirstName
        {
            get { return _firstName; }
            set
            {
                string val = value == null ? null : value.Trim();
                if (_firstName != val)
                {
                    _firstName = val;
                    NotifyChange(() => FirstName);
                    NotifyChange(() => CanAdd);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        [Required]
        public string Surname
        {
            get { return _surname; }
            set
            {
                string val = value == null ? null : value.Trim();
                if (_surname != val)
                {
                    _surname = val;
                    NotifyChange(() => Surname);
                    NotifyChange(() => CanAdd);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        public Sex Sex
        {
            get { return _sex; }
            set
            {
                if (_sex != value)
                {
                    _sex = value;
                    NotifyChange(() => Sex);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        /// <summary>
        /// Not trimmed, unlike the name fields, and stored exactly as given.
        /// </summary>
        public string DateOfBirth
        {
            get { return _dateOfBirth; }
            set
            {
                if (_dateOfBirth != value)
                {
                    _dateOfBirth = value;
                    NotifyChange(() => DateOfBirth);
                    NotifyChange(() => CanAdd);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        public string HospitalNumber
        {
            get { return _hospitalNumber; }
            set
            {
                string val = value == null ? null : value.Trim();
                if (_hospitalNumber != val)
                {
                    _hospitalNumber = val;
                    NotifyChange(() => HospitalNumber);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        public string NhsNumber
        {
            get { return _nhsNumber; }
            set
            {
                string val = value == null ? null : value.Trim();
                if (_nhsNumber != val)
                {
                    _nhsNumber = val;
                    NotifyChange(() => NhsNumber);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        public string Address
        {
            get { return _address; }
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

        public string PostCode
        {
            get { return _postCode; }
            set
            {
                string val = value == null ? null : value.Trim();
                if (_postCode != val)
                {
                    _postCode = val;
                    NotifyChange(() => PostCode);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        

        public string Country
        {
            get { return _country; }
            set
            {
                if (_country != value)
                {
                    _country = value;
                    NotifyChange(() => Country);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        public string HomePhone
        {
            get { return _homePhone; }
            set
            {
                string val = value == null ? null : value.Trim();
                if (_homePhone != val)
                {
                    _homePhone = val;
                    NotifyChange(() => HomePhone);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        public string WorkPhone
        {
            get { return _workPhone; }
            set
            {
                string val = value == null ? null : value.Trim();
                if (_workPhone != val)
                {
                    _workPhone = val;
                    NotifyChange(() => WorkPhone);
                    NotifyChange(() => CanUpdate);
                }
            }
        }

        public string Notes
        {
            get { return _notes; }
            set
            {
                if (_notes != value)
                {
                    _notes = value;
                    NotifyChange(() => Notes);
                    NotifyChange(() => CanUpdate);
                }
            }
        }       

        public bool IsEditing { get { return patient != null; } }
        public bool IsAdding { get { return !IsEditing; } }

        public bool CanAdd { get { return IsAdding && IsValid; } }
        /// <summary>
        /// Requires more than validity: `patient.CanSetPropertiesFrom(this)` must also return true
        /// before `Update` is offered.
        /// </summary>
        public bool CanUpdate
        {
            get
            {
                return IsEditing && IsValid && patient.CanSetPropertiesFrom(this);
            }
        }

        IPatientRepository repo = Repository.Get<IPatientRepository>();

        public EditPatientViewModel(Patient patient)
        {
            // `Sex` defaults to `Male` before the patient's values are copied in, so a new patient
            // starts as `Male`.
            Sex = Sex.Male;
            this.patient = patient;
            this.SetPropertiesFrom(patient);
        }

        public override void Activate()
        {
            // A new patient receives the repository's next id on every activation, replacing any
            // id already typed into the field.
            if (IsAdding)
                PatientId = repo.GetNextPatientId().ToString();
        }

        public override bool CanClose()
        {
            // Asks before leaving only when there is something that could be saved; otherwise
            // closing needs no confirmation.
            if (CanAdd || CanUpdate)
                return Show.Confirmation("ConfirmAbortChanges");
            return true;
        }

        public void Add()
        {
            // The second argument is 0 here, where no stored patient exists yet, while `Update`
            // passes the edited patient's `Id`.
            if (repo.PatientIdExists(PatientId, 0))
            {
                Show.Warning("PatientIdAlreadyExists");
                return;
            }

            var newPatient = new Patient();
            newPatient.SetPropertiesFrom(this);
            repo.Add(newPatient);
            // Passes `true` after a successful save, whereas the plain `Close` passes `false`.
            Close(true);
        }

        public void Update()
        {
            if (repo.PatientIdExists(PatientId, patient.Id))
            {
                Show.Warning("PatientIdAlreadyExists");
                return;
            }

            // `SetPropertiesFrom` writes the edited values onto the same `Patient` instance that
            // was passed in, and that instance is then stored.
            patient.SetPropertiesFrom(this);
            repo.Update(patient);
            Close(true);
            // Called after navigating back, so the title is refreshed with the updated patient
            // details.
            App.RefreshTitle();
        }

        

        public override void Close()
        {
            Close(false);
        }

        protected override string GetScreenName()
        {
            // String concatenation treats null as empty, so with both names null the screen name
            // is a single space.
            return FirstName + " " + Surname;
        }

        void Close(bool force)
        {
            // Each close builds a fresh `PatientsViewModel`, so the patient list screen is
            // recreated instead of reusing an existing one.
            Show.Screen(new PatientsViewModel(), force);
        }
    }
}
