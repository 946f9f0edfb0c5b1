/*
 * Electrode placement repository that adds fetching one placement per session and removing all of
 * a session's placements.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IElectrodePlacementRepository : IRepository<ElectrodePlacement>, IRepository
    {
        ElectrodePlacement GetForSession(Session session);
        void RemoveAllForSession(Session session);
    }
}
