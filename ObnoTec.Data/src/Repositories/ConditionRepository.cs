/*
 * Checks whether a condition is still referenced and moves its references onto another condition.
 * It covers every session table plus the progress report table.
 */
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class ConditionRepository : Repository<Condition>, IConditionRepository
    {
        /// <summary>
        /// The list is rebuilt on each access. Every table in it must have a conditionid column.
        /// </summary>
        private static string[] ConditionTables =>
            Database.GetSessionTables().Concat(new[] { TypeDescriptionTable<ProgressReport>() }).ToArray();

        private static string TypeDescriptionTable<T>() => ObnoTec.Data.TypeDescription.Get(typeof(T)).TableName;

        public bool HasSessions(Condition condition) =>
            ConditionTables.Any(t => db.QueryValue<int>($"SELECT COUNT(*) FROM {t} WHERE conditionid=?", condition.Id) > 0);
        public void RemoveWithReplace(Condition delete, Condition replacement)
        {
            using (var tx = db.BeginTransaction())
            {
                foreach (var t in ConditionTables)
                {
                    // All references are moved before the condition row is deleted, and Commit
                    // runs only after every update and the delete have succeeded.
                    db.Execute($"UPDATE {t} SET conditionid=? WHERE conditionid=?", replacement.Id, delete.Id);
                }
                db.DeleteById<Condition>(delete.Id);
                tx.Commit();
            }
        }
    }
}
