/*
 * Repository of saved devices that adds lookup by a 64-bit address.
 */
using ObnoTec.Models;

namespace ObnoTec;

public interface ISavedDeviceRepository : IRepository<SavedDevice>
{
   SavedDevice GetByAddress(ulong address);
}
