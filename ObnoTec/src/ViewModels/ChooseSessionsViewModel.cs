/*
 * Lets the user tick which device sessions go into a DeviceReport, starting with the sessions the
 * report already holds. OK writes the ticked sessions and their sorted numbers back into the
 * report and returns true. Cancel and Review return false and leave the report untouched, and
 * Review also opens the highlighted session on its own screen. SelectedSessionsChanged refreshes
 * the select-all box.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.ViewModels
{
    public class ChooseSessionsViewModel : WindowViewModel<bool>
    {
        private DeviceReport report;
        private SessionViewModel _selectedSession;

        public IEnumerable<SessionViewModel> Sessions { get; private set; }

        public SessionViewModel SelectedSession
        {
            get
            {
                return _selectedSession;
            }
            set
            {
                if (_selectedSession != value)
                {
                    _selectedSession = value;
                    NotifyChange(() => SelectedSession);
                    // CanReview depends on the selection, so it is notified together with it.
                    NotifyChange(() => CanReview);
                }
            }
        }

        public bool IsAllSelected
        {
            get
            {
                // Returns true for an empty list, because All over no items is true.
                return Sessions.All(s => s.IsSelected);
            }
            set
            {
                foreach (var s in Sessions)
                {
                    s.IsSelected = value;
                }

                NotifyChange(() => IsAllSelected);
            }
        }

        public bool CanReview
        {
            get
            {
                return SelectedSession != null;
            }
        }

        public ChooseSessionsViewModel(IEnumerable<DeviceSession> sessions, DeviceReport report)
        {
            this.report = report;
            // ToList creates the wrappers once, so tick state persists between reads. Initial
            // ticks follow report.Sessions.Contains.
            this.Sessions = sessions.Select(s => new SessionViewModel(s, null) { IsSelected = report.Sessions.Contains(s) }).ToList();
        }

        public void OK()
        {
            report.Sessions = Sessions.Where(s => s.IsSelected).Select(s => (DeviceSession)s.Session).ToArray();
            // Numbers are sorted separately from the session order: sessions numbered 7, 2 and 5
            // give 2, 5, 7.
            report.SessionNumbers = report.Sessions.Select(s => s.Number).OrderBy(x => x).ToArray();

            Close(true);
        }

        public override void Cancel()
        {
            Close(false);
        }

        public void Review()
        {
            Close(false);
            Show.Screen(new ReviewSessionViewModel(SelectedSession.Session, false));
        }

        internal void SelectedSessionsChanged()
        {
            NotifyChange(() => IsAllSelected);
        }
    }
}
