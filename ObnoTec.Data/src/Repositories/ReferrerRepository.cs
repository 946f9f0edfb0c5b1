/*
 * Referrer storage with the base operations, plus a count of progress reports whose referrerid
 * matches a given referrer.
 */
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class ReferrerRepository : Repository<Referrer>, IReferrerRepository
    {
        public bool HasProgressReport(Referrer referrer)
        {
            string reportTable = db.TableName<ProgressReport>();
            return db.QueryValue<int>($"SELECT COUNT(*) FROM {reportTable} WHERE referrerid=?", referrer.Id) > 0;
        }
    }
}
