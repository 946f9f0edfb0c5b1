/*
 * Game session repository with per-patient listing, removal and an int next session number, all
 * keyed by patient id.
 */
using System.Collections.Generic;
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
    public interface IGameSessionRepository : IRepository<GameSession>, IRepository
    {
        IEnumerable<GameSession> GetAllForPatient(long patientId);
        void RemoveAllForPatient(long patientId);
        int GetNextSessionNumber(long patientId);
    }
}
