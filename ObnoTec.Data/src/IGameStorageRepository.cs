/*
 * Game storage repository with lookup by game string and patient id, and clearing per patient.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IGameStorageRepository : IRepository<GameStorage>, IRepository
    {
        GameStorage GetByGameAndPatient(string game, long patientId);
        void ClearAll(long patientId);
    }
}
