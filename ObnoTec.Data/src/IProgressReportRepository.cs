/*
 * Report repository for progress reports over work/rest sessions, adding no members of its own.
 */
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec;

public interface IProgressReportRepository : IReportRepository<ProgressReport, WorkRestSession>
{
}
