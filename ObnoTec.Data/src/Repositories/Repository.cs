/*
 * Generic base for single-table repositories. Each operation goes straight to the shared Database
 * instance, the table name is resolved from T on every access, and all operations are virtual so a
 * subclass can replace any one of them.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public abstract class Repository<T> : IRepository<T> where T : new()
    {
        protected Database db { get => Database.Instance; }
        protected string table { get => db.TableName<T>(); }

        public virtual System.Collections.Generic.IEnumerable<T> GetAll() => db.QueryAll<T>();
        public virtual T GetById(long id) => db.QueryById<T>(id);
        public virtual void Add(T item) => db.Insert(item);
        public virtual void Update(T item) => db.Update(item);
        public virtual void Remove(long id) => db.DeleteById<T>(id);
    }
}
