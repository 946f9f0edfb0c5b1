/*
 * Loads periods and fills each one's Author from a lookup of every user, deleted ones included, so
 * periods written by removed users still get an author.
 */
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class PeriodRepository : Repository<Period>, IPeriodRepository
    {
        UserRepository repo = new UserRepository();

        public IEnumerable<Period> GetAllWithAuthors()
        {
            var all = GetAll();
            // ToDictionary throws if two users share an Id. Building it once makes each period's
            // lookup a dictionary hit instead of a query.
            var users = repo.GetAllWithDeleted().ToDictionary(u => u.Id);

            foreach (var period in all)
            {
                period.Author = users.GetOrDefault(period.AuthorId);
            }
            return all;
        }
        /// <summary>
        /// Counts the rows whose name equals the argument; any count other than zero means the name
        /// is taken.
        /// </summary>
        public bool NameExists(string name) =>
            db.QueryValue<int>($"SELECT COUNT(*) FROM {table} WHERE name=?", name) != 0;
    }
}
