/*
 * Pain type repository that adds a check for whether a pain type has sessions.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IPainTypeRepository : IRepository<PainType>, IRepository
    {
        bool HasSessions(PainType painType);
    }
}
