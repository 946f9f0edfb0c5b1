/*
 * The patient list shared by the patient screens and pickers: all patients from the repository,
 * the selected one, and an optional filter to patients that have progress reports. Choosing a
 * patient (double-click) raises PatientChosen; a filter change raises FilterChanged for the view
 * to refresh.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObnoTec.ViewModels
{
    public class PatientListViewModel : ViewModel
    {
        private PatientViewModel _selectedPatient;
        private bool _isProgressReportsFilterVisible;
        private bool _showOnlyWithProgressReports;

        public event EventHandler PatientChosen;
        public event EventHandler FilterChanged;

        public ObservableCollection<PatientViewModel> Patients { get; private set; }

        public PatientViewModel SelectedPatient
        {
            get => _selectedPatient;
            set
            {
                if (_selectedPatient != value)
                {
                    _selectedPatient = value;
                    NotifyChange(() => SelectedPatient);
                }
            }
        }

        public bool IsProgressReportsFilterVisible
        {
            get => _isProgressReportsFilterVisible;
            set { _isProgressReportsFilterVisible = value; NotifyChange(() => IsProgressReportsFilterVisible); }
        }

        public bool ShowOnlyWithProgressReports
        {
            get => _showOnlyWithProgressReports;
            set
            {
                if (_showOnlyWithProgressReports != value)
                {
                    _showOnlyWithProgressReports = value;
                    NotifyChange(() => ShowOnlyWithProgressReports);
                    FilterChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public PatientListViewModel()
        {
            var patients = Repository.Get<IPatientRepository>().GetAll();
            Patients = new ObservableCollection<PatientViewModel>(patients.Select(p => new PatientViewModel(p)));
            var patient = App.Patient;
            SelectedPatient = patient == null ? null : Patients.FirstOrDefault(p => p.Patient.Id == patient.Id);
        }

        public void ChoosePatient()
        {
            if (SelectedPatient != null)
                PatientChosen?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Loads the patient's progress reports on first use and keeps them on the patient.
        /// </summary>
        public bool HasProgressReports(PatientViewModel patient)
        {
            if (patient == null)
                return false;
            if (patient.ProgressReports == null)
                patient.ProgressReports = new ObservableCollection<ProgressReport>(Repository.Get<IProgressReportRepository>().GetAllForPatient(patient.Patient));
            return patient.ProgressReports.Count > 0;
        }
    }
}
