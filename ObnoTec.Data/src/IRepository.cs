using System.Collections.Generic;
using ObnoTec.Data;
using ObnoTec.Models;

namespace ObnoTec;

public interface IRepository<T> : IRepository where T : new()
{
   /// <summary>
   /// Get all objects of given type <typeparamref name="T"/>.
   /// </summary>
   /// <returns>Objects.</returns>
   IEnumerable<T> GetAll();

   /// <summary>
   /// Get object on the specified unique id.
   /// </summary>
   /// <param name="id">Item's unique id.</param>
   /// <returns>Object with the given unique id.</returns>
   T GetById(long id);

   /// <summary>
   /// Add item to repository.
   /// </summary>
   /// <param name="item">Item.</param>
   [SetsId("item")]
   void Add(T item);

   /// <summary>
   /// Update existing item.
   /// </summary>
   /// <param name="item">Item.</param>
   void Update(T item);

   /// <summary>
   /// Remove item with the specified unique id.
   /// </summary>
   /// <param name="id">Item's unique id.</param>
   void Remove(long id);
}
