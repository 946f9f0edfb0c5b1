/*
 * One patient in the patient lists. Its session, game-session and progress-report view models are
 * made on demand from the patient's loaded lists and dropped by the Clear methods, so the next
 * read loads them afresh. The confidential and default-patient flags are saved as soon as they
 * are set.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObnoTec.ViewModels
{
    public class PatientViewModel : ViewModel
    {
        private ObservableCollection<ProgressReport> _progressReports;

        public Patient Patient { get; private set; }
        public string PatientId => Patient.PatientId;
        public string FirstName => Patient.FirstName;
        public string Surname => Patient.Surname;
        public string FullName => Patient.FullName;

        public ObservableCollection<SessionViewModel> Sessions { get; private set; }
        public ObservableCollection<GameSessionViewModel> GameSessions { get; private set; }

        public ObservableCollection<ProgressReport> ProgressReports
        {
            get => _progressReports;
            set { _progressReports = value; NotifyChange(() => ProgressReports); }
        }

        public bool IsConfidential
        {
            get => App.Options.IsConfidential;
            set
            {
                if (App.Options.IsConfidential != value)
                {
                    App.Options.IsConfidential = value;
                    App.Options.SaveIsConfidential();
                    NotifyChange(() => IsConfidential);
                }
            }
        }

        public bool IsDefaultPatient
        {
            get => Patient.IsDefault;
            set
            {
                if (Patient.IsDefault != value)
                {
                    Repository.Get<IPatientRepository>().SetDefaultPatient(value ? Patient : null);
                    Patient.IsDefault = value;
                    NotifyChange(() => IsDefaultPatient);
                }
            }
        }

        public PatientViewModel(Patient patient)
        {
            Patient = patient;
        }

        public void CreateSessionViewModels()
        {
            Sessions = new ObservableCollection<SessionViewModel>(Patient.Sessions.Select(s => new SessionViewModel(s, this)));
        }

        public void CreateGameSessionViewModels()
        {
            GameSessions = new ObservableCollection<GameSessionViewModel>(Patient.GameSessions.Select(s => new GameSessionViewModel(s)));
        }

        public void ClearSessions()
        {
            Sessions = null;
            Patient.Sessions = null;
        }

        public void ClearGameSessions()
        {
            GameSessions = null;
            Patient.GameSessions = null;
        }

        /// <summary>
        /// search is lowercase; it matches the patient number or the full name.
        /// </summary>
        public bool Matches(string search)
        {
            return (PatientId ?? "").ToLower().Contains(search) || (FullName ?? "").ToLower().Contains(search);
        }
    }
}
