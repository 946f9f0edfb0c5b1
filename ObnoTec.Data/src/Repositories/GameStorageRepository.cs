/*
 * Looks up one patient's stored data for a named game, and deletes all of a patient's game data.
 */
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class GameStorageRepository : Repository<GameStorage>, IGameStorageRepository
    {
        /// <summary>
        /// Returns a single row for the pair of game name and patient id.
        /// </summary>
        public GameStorage GetByGameAndPatient(string game, long patientId) =>
            db.QueryRow<GameStorage>($"SELECT * FROM {table} WHERE game=? AND patientid=?", game, patientId);
        public void ClearAll(long patientId) =>
            db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
    }
}
