/*
 * Downloads a patient's home-use report from the device while showing progress. Activate starts
 * the download and keeps its handle, which Deactivate disposes. Progress callbacks update
 * Progress, and the completion callback stores the entries and moves on to the home report screen.
 */
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.ViewModels
{
    public class DownloadHomeReportViewModel : WindowViewModel
    {
        private IHomeReportEntryRepository repo = Repository.Get<IHomeReportEntryRepository>();
        private Patient patient;
        private IDisposable handle;

        private Int32 _progress;

        public Int32 Progress
        {
            get { return _progress; }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    NotifyChange(() => Progress);
                }
            }
        }

        public DownloadHomeReportViewModel(Patient patient)
        {
            this.patient = patient;
        }

        public override void Activate()
        {
            handle = App.Device.DownloadReport(CompleteCallback, ProgressCallback);
        }

        public override void Deactivate()
        {
            // Requires Activate to have run, since handle is only set there.
            handle.Dispose();
        }

        private void ProgressCallback(Int32 progress)
        {
            Progress = progress;
        }

        private void CompleteCallback(Dictionary<DateTime, DailyEntry> entries)
        {
            // Each entry is keyed by its date; the key and the patient's Id are passed into
            // ToHomeReportEntry.
            var entities = entries.Select(kv => kv.Value.ToHomeReportEntry(patient.Id, kv.Key)).ToList();
            // An empty download inserts nothing but still shows the notice, closes the window and
            // switches screens.
            if (entities.Count > 0)
            {
                repo.InsertAll(entities);
            }
            Show.Notice("Downloaded");
            Close();
            Show.Screen(new HomeReportViewModel(App.Patient), false);
        }

    }
}
