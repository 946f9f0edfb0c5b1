/*
 * Lists, deletes and numbers the game sessions of one patient.
 */
using System.Collections.Generic;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Repositories
{
    public class GameSessionRepository : Repository<GameSession>, IGameSessionRepository
    {
        public IEnumerable<GameSession> GetAllForPatient(long patientId) =>
            db.Query<GameSession>($"SELECT * FROM {table} WHERE patientid=?", patientId);
        public void RemoveAllForPatient(long patientId) =>
            db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
        /// <summary>
        /// Returns one more than the patient's highest session number: if the highest is 5, the
        /// next is 6.
        /// </summary>
        public int GetNextSessionNumber(long patientId) =>
            db.QueryValue<int>($"SELECT MAX(number) FROM {table} WHERE patientid=?", patientId) + 1;
    }
}
