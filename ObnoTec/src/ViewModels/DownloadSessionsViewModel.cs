/*
 * Collects session records that the device reports one at a time, shows progress as a percentage,
 * and saves them into patient files once every slot is filled. Activate subscribes the handler to
 * App.Device.OnRalveTroSession and Deactivate removes it. The handler fills an array by session
 * index. The done flag makes it ignore callbacks after Complete has run. Complete looks up or
 * creates each patient, skips records that equal stored ones, numbers new sessions and stores
 * their electrode placement.
 */
using ObnoTec.Communication;
using ObnoTec.Communication.Protocols.Packet190v1;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using System;
using System.Linq;

namespace ObnoTec.ViewModels
{
    // DownloadSessionsViewModel keeps track of how many sessions have been
    // downloaded from the device.  Downloaded sessions are assigned to
    // patients matched by name.

    public class DownloadSessionsViewModel : WindowViewModel
    {
        private int _progress;
        /// <summary>
        /// One slot per device index holds the patient name, the converted session and the
        /// electrode placement. A null slot means that index has not arrived yet.
        /// </summary>
        private Tuple<string, RalveTroSession, ElectrodePlacement>[] sessions;
        private bool done;
        private ISessionRepository repo = Repository.Get<ISessionRepository>();
        private IPatientRepository patientRepo = Repository.Get<IPatientRepository>();
        private IElectrodePlacementRepository elecRepo = Repository.Get<IElectrodePlacementRepository>();

        public int Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    NotifyChange(() => Progress);
                }
            }
        }

        // Activate wires up to the device callback.
        public override void Activate()
        {
            App.Device.OnRalveTroSession += Device_OnRalveTroSession;
        }

        // Deactivate removes event handlers that were registered at activation.
        public override void Deactivate()
        {
            App.Device.OnRalveTroSession -= Device_OnRalveTroSession;
        }

        // Device_OnRalveTroSession is the device callback for each downloaded
        // session.  Once all sessions have been downloaded, this method calls
        // Complete to save the downloaded sessions and display a feedback message.
        private void Device_OnRalveTroSession(int index, int total, string clinicName, PatientData patient, SessionStatistics stats)
        {
            if (done)
            {
                return;
            }

            // The array is reallocated when the reported total changes, which discards any slots
            // already filled.
            if (sessions == null || sessions.Length != total)
            {
                sessions = new Tuple<string, RalveTroSession, ElectrodePlacement>[total];
            }

            RalveTroSession data = stats.ToSession();
            data.Device = App.Device.Name;

            // Electrode1 to Electrode4 map to minus and plus of channel 1, then minus and plus of
            // channel 2.
            ElectrodePlacement elec = new ElectrodePlacement
            {
                Image = (int)stats.ElectrodesPic,
                Minus1X = (int)stats.Electrode1.x,
                Minus1Y = (int)stats.Electrode1.y,
                Plus1X = (int)stats.Electrode2.x,
                Plus1Y = (int)stats.Electrode2.y,
                Minus2X = (int)stats.Electrode3.x,
                Minus2Y = (int)stats.Electrode3.y,
                Plus2X = (int)stats.Electrode4.x,
                Plus2Y = (int)stats.Electrode4.y
            };

            // A repeated index overwrites its own slot, so duplicates do not inflate progress.
            sessions[index] = Tuple.Create(patient.Name, data, elec);

            // This is integer percent: for example, 3 of 8 slots filled gives 300 / 8 = 37.
            Progress = sessions.Where(x => x != null).Count() * 100 / total;

            // Complete runs once, on the callback that fills the last empty slot. done is set
            // first so that later callbacks return early.
            if (sessions.All(x => x != null))
            {
                done = true;
                Complete();
            }
        }

        private void ProgressCallback(int progress)
        {
            Progress = progress;
        }

        private void Complete()
        {
            // Patients are kept in an in-memory list so that a patient created
            // for one session is reused by later sessions with the same name.
            // Each session is then saved under its matching patient.

            var patients = patientRepo.GetAll().ToList();

            // Processing in date order means newly created sessions get numbers that rise with
            // their dates.
            foreach (var item in sessions.OrderBy(x => x.Item2.Date))
            {
                string name = item.Item1;
                RalveTroSession session = item.Item2;
                ElectrodePlacement elec = item.Item3;

                Patient patient = patients.FirstOrDefault(p => NameMatches(p, name));

                if (patient == null)
                {
                    // The name is split at the first space only: "X Y Z" gives first name "X" and
                    // surname "Y Z". A single word leaves the surname null.
                    string[] parts = name.Trim().Split(new char[] { ' ' }, 2);
                    patient = new Patient
                    {
                        FirstName = parts[0],
                        Surname = parts.Length > 1 ? parts[1] : null,
                        PatientId = patientRepo.GetNextPatientId().ToString()
                    };

                    // The patient is also kept in the local list so that a later record with the
                    // same name finds it instead of creating a duplicate.
                    patients.Add(patient);
                    patientRepo.Add(patient);
                }

                // Sessions are loaded from the repository once per patient and then grown in
                // memory. This lets the duplicate check also catch repeats within this download.
                if (patient.Sessions == null)
                {
                    patient.Sessions = repo.GetAllForPatient(patient.Id).ToList();
                }

                // Stored sessions that are not RalveTroSession never count as equal, because
                // SessionsEqual rejects null.
                if (!(patient.Sessions.Any(x => SessionsEqual(x as RalveTroSession, session))))
                {
                    // The next number is one past the highest existing one: 1, 2 and 5 give 6. An
                    // empty list starts at 1.
                    session.Number = (patient.Sessions.Count > 0) ? patient.Sessions.Max(x => x.Number) + 1 : 1;
                    session.PatientId = patient.Id;
                    session.TherapistId = App.User.Id;

                    patient.Sessions.Add(session);
                    repo.Add(session);

                    // session.Id is read after repo.Add, so the placement is linked to the id the
                    // session holds once added.
                    elec.SessionId = session.Id;
                    elec.SessionType = Database.GetSessionType(session);
                    elecRepo.Add(elec);
                }
            }

            Show.Notice("DownloadedTreatmentSummary");
            Close();
            Show.Screen(new PatientsViewModel());
        }

        private static bool SessionsEqual(RalveTroSession a, RalveTroSession b)
        {
            // Either argument being null makes the pair unequal. All other fields are ignored.
            return a != null && b != null &&
                a.Date == b.Date &&
                a.TotalTime == b.TotalTime &&
                a.Protocol == b.Protocol &&
                a.Type == b.Type &&
                a.Channel1.AvgWork == b.Channel1.AvgWork &&
                a.AvgStim1 == b.AvgStim1 &&
                a.Flags == b.Flags;
        }

        private static bool NameMatches(Patient patient, string name)
        {
            // The match ignores case and checks "first surname" and "surname first". A null
            // surname reduces both forms to the first name after trimming. Inner spaces are not
            // collapsed, so a double space fails to match.
            name = name.Trim();

            string a = (patient.FirstName + " " + patient.Surname).Trim();
            string b = (patient.Surname + " " + patient.FirstName).Trim();
            StringComparison c = StringComparison.InvariantCultureIgnoreCase;
            return string.Compare(name, a, c) == 0 || string.Compare(name, b, c) == 0;
        }
    }
}
