/*
 * Reads and deletes a session's electrode placement by session id together with session type.
 */
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class ElectrodePlacementRepository : Repository<ElectrodePlacement>, IElectrodePlacementRepository
    {
        /// <summary>
        /// The session type is matched as well as the id, so only the placement of this kind of
        /// session is returned.
        /// </summary>
        public ElectrodePlacement GetForSession(Session session) =>
            db.QueryRow<ElectrodePlacement>($"SELECT * FROM {table} WHERE sessionid=? AND sessiontype=?", session.Id, Database.GetSessionType(session));
        public void RemoveAllForSession(Session session) =>
            db.Execute($"DELETE FROM {table} WHERE sessionid=? AND sessiontype=?", session.Id, Database.GetSessionType(session));
    }
}
