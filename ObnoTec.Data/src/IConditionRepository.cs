/*
 * Condition repository with a linked-session check and a removal that names a replacement
 * condition.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IConditionRepository : IRepository<Condition>, IRepository
    {
        bool HasSessions(Condition condition);
        void RemoveWithReplace(Condition delete, Condition replacement);
    }
}
