/*
 * Option store built on the non-generic IRepository only, with listing, single save and bulk save.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IOptionRepository : IRepository
    {
        IEnumerable<Option> GetAll();
        void SaveAll(IEnumerable<Option> options);
        void Save(Option option);
    }
}
