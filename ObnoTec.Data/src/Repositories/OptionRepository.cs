/*
 * Reads and stores Option rows through the shared Database instance. SaveAll runs one Save per
 * option inside a single transaction and commits only after the last one.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class OptionRepository : IOptionRepository
    {
        protected Database db { get => Database.Instance; }

        public IEnumerable<Option> GetAll() => db.QueryAll<Option>();
        public void Save(Option option)
        {
            // Update is tried first, and Insert runs only when Update returns false, so one call
            // serves both new and existing options.
            if (!db.Update(option))
            {
                db.Insert(option);
            }
        }
        public void SaveAll(IEnumerable<Option> options)
        {
            using (var tx = db.BeginTransaction())
            {
                foreach (var option in options)
                {
                    Save(option);
                }
                tx.Commit();
            }
        }
    }
}
