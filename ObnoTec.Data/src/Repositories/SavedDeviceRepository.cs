/*
 * Saved device storage with a lookup of a single row by its numeric device address.
 */
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class SavedDeviceRepository : Repository<SavedDevice>, ISavedDeviceRepository
    {
        public SavedDevice GetByAddress(ulong address) => db.QueryRow<SavedDevice>($"SELECT * FROM {table} WHERE address=?", address);
    }
}
