/*
 * Checks that a device report made for a patient from the encrypted database lists only that
 * patient's device sessions, and that the home report screen charts them by day and by month.
 * xUnit builds a new instance for each test, so the constructor and Dispose run around every test.
 * The constructor sets up shared static state: the key store path, a random master key in the
 * environment, a new database opened through the fallback helper, and the default repository
 * factory. Dispose undoes this, then deletes the temporary folder.
 */
using System.Security.Cryptography;
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.ViewModels;
using Xunit;

namespace ObnoTec.Tests;

public class DeviceReportTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("obnotec").FullName;

    public DeviceReportTests()
    {
        // An encrypted database opened as the program opens it, with the local repositories.
        SecureConfigurationManager.MachineKeyStorePath = Path.Combine(folder, "MasterKey.dat");
        Environment.SetEnvironmentVariable(SecureConfigurationManager.MasterKeyEnvironmentVariableName, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        // Reset runs after the key path and the key are set, so the DatabasePassword read below
        // belongs to this test's key.
        SecureConfigurationManager.Reset();
        var file = Path.Combine(folder, DatabaseHelper.DatabaseFileName);
        Database.CreateNewDatabase(file, SecureConfigurationManager.DatabasePassword, false);
        Database.Instance = DatabaseHelper.TryOpenDatabaseWithFallback(file);
        Repository.RepositoryCreationHandler = Repository.CreateDefaultRepository;
    }

    public void Dispose()
    {
        Database.Instance.Dispose();
        Database.Instance = null;
        // Pooled SQLite connections can keep the file open, so the pools are cleared before
        // Directory.Delete removes the folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(SecureConfigurationManager.MasterKeyEnvironmentVariableName, null);
        SecureConfigurationManager.Reset();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void NewDeviceReportChartsThePatientsDeviceSessionsByDay()
    {
        var patient = new Patient { PatientId = "7", FirstName = "Ann", Surname = "Lee" };
        Repository.Get<IPatientRepository>().Add(patient);
        var sessions = Repository.Get<ISessionRepository>();
        foreach (var (number, date, work) in new[] { (1, new DateTime(2024, 5, 3, 9, 0, 0), 10.0), (2, new DateTime(2024, 5, 3, 18, 0, 0), 30.0), (3, new DateTime(2024, 5, 20, 9, 0, 0), 5.0) })
            sessions.Add(new DeviceSession { PatientId = patient.Id, Number = number, Date = date, EmgTime = TimeSpan.FromMinutes(10), Channel1 = { WorkAverage = work } });
        // A work-rest session on the same day; the session numbers 1, 2, 3 asserted below show it
        // is left out of the device report.
        sessions.Add(new WorkRestSession { PatientId = patient.Id, Number = 4, Date = new DateTime(2024, 5, 3) });

        var report = ReportHelper.CreateDeviceReport(patient);
        Assert.Equal(1, report.Number);
        Assert.Equal(new[] { 1, 2, 3 }, report.SessionNumbers);

        var screen = new HomeReportViewModel(report, true);
        screen.Activate();
        Assert.Equal(new[] { 2024 }, screen.Years);
        // The selections are zero-based: month 4 is May and day 2 is the 3rd.
        Assert.Equal(4, screen.SelectedMonth);
        Assert.Equal(2, screen.SelectedDay);
        Assert.Equal(new[] { 1, 2 }, screen.Selected.Sessions.Select(s => s.Number));
        // The day's EMG time is the sum of its two sessions, 10 + 10 minutes.
        Assert.Equal(TimeSpan.FromMinutes(20), screen.Selected.EmgTime);
        Assert.Equal(16, screen.Details.Channel1.WorkAverage.Count);
        // Index 2 is 3 May, whose value 20 is the mean of the work averages 10 and 30.
        Assert.Equal(20, screen.Details.Channel1.WorkAverage[2]);
        // Index 4 is May. The value is the mean of the day entries, (20 + 5) / 2 = 12.5, not of
        // the three sessions, which would give 15.
        Assert.Equal(12.5, screen.Values.Channel1.WorkAverage[4]);
    }
}
