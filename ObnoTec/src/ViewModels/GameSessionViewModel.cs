/*
 * Wraps a game session for display, formatting its date and time in short form and writing note
 * edits straight through to the session.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec.ViewModels
{
    public class GameSessionViewModel : ViewModel
    {
        private IGameSessionRepository repo = Repository.Get<IGameSessionRepository>();
        public GameSession Session { get; private set; }
        public string Date { get { return Session.Date.ToShortDateString(); } }
        public string Time { get { return Session.Date.ToShortTimeString(); } }

        public string Notes
        {
            get { return Session.Notes; }
            set
            {
                if (Session.Notes != value)
                {
                    Session.Notes = value;
                    NotifyChange(() => Notes);
                    // Only sessions with a nonzero Id are written to the repository; for others
                    // the edit stays on the in-memory object.
                    if (Session.Id != 0) { repo.Update(Session); }
                }
            }
        }

        public GameSessionViewModel(GameSession session)
        {
            Session = session;
        }
    }

    public class GameResult
    {
        public GameSession Session { get; set; }
        public string Storage { get; set; }
    }
}
