/*
 * Device report repository over DeviceReport and DeviceSession, adding one extra query that
 * returns DeviceReport items.
 */
using System.Collections.Generic;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
    public interface IDeviceReportRepository : IReportRepository<DeviceReport, DeviceSession>, IRepository
    {
        IEnumerable<DeviceReport> GetAllWithPatients();
    }
}
