/*
 * Stores templates and adds exact name lookups, plus a listing that fills each template's Author
 * from a user map loaded once.
 */
using ObnoTec.Models;
using System.Linq;

namespace ObnoTec.Repositories
{
    public class TemplateRepository : Repository<Template>, ITemplateRepository
    {
        UserRepository repo = new UserRepository();

        public System.Collections.Generic.IEnumerable<Template> GetAllWithAuthors()
        {
            var all = GetAll();
            // Includes users whose password hashes were cleared, so authors deactivated through
            // UserRepository.Remove still resolve.
            var users = repo.GetAllWithDeleted().ToDictionary(u => u.Id);

            foreach (var template in all)
            {
                template.Author = users.GetOrDefault(template.AuthorId);
            }
            return all;
        }
        public bool NameExists(string name) =>
            db.QueryValue<int>($"SELECT COUNT(*) FROM {table} WHERE name=?", name) != 0;
        public Template GetByName(string name) => 
            db.QueryRow<Template>($"SELECT * FROM {table} WHERE Name=?", name);
    }
}
