/*
 * Tells whether any session table holds a row for the given pain type, stopping at the first table
 * that does.
 */
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class PainTypeRepository : Repository<PainType>, IPainTypeRepository
    {
        public bool HasSessions(PainType painType) =>
            Database.GetSessionTables().Any(t => db.QueryValue<int>($"SELECT COUNT(*) FROM {t} WHERE paintypeid=?", painType.Id) > 0);
    }
}
