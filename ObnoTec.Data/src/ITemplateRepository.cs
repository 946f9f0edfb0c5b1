using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec;

public interface ITemplateRepository : IRepository<Template>
{
   /// <summary>
   /// Get all templates with the name and surname of the author of each of them.
   /// </summary>
   /// <returns>Templates.</returns>
   IEnumerable<Template> GetAllWithAuthors();

   /// <summary>
   /// Test if template with the specified name exists already.
   /// </summary>
   /// <param name="name">Template's name.</param>
   /// <returns><c>true</c> if template with the specified name already exists; otherwise <c>false</c>.</returns>
   bool NameExists(string name);

   /// <summary>
   /// Get template by the specified name.
   /// </summary>
   /// <param name="name">Template's name.</param>
   /// <returns>Template.</returns>
   Template GetByName(string name);
}
