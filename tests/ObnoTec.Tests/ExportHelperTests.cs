using ObnoTec.Models;
using Xunit;

namespace ObnoTec.Tests;

public class ExportHelperTests
{
    [Fact]
    public void ExportedPatientsImportBack()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        var patients = new[]
        {
            new Patient { PatientId = "P1", FirstName = "Ann", Surname = "Lee", Sex = Sex.Female, DateOfBirth = "1970-01-02", Notes = "a, \"b\"" },
            new Patient { PatientId = "P2", FirstName = "Bob", Surname = "Ray", Sex = Sex.Male, Address = "1 Road" },
        };
        try
        {
            ExportHelper.ExportAllPatients(patients, path);
            var result = ExportHelper.ImportAllPatientsDetailed(path);

            Assert.Equal(0, result.InvalidRows);
            var back = result.Patients.ToList();
            Assert.Equal(new[] { "P1", "P2" }, back.Select(p => p.PatientId));
            Assert.Equal(Sex.Female, back[0].Sex);
            Assert.Equal("a, \"b\"", back[0].Notes);
            Assert.Equal("1 Road", back[1].Address);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ImportRefusesOtherFilesAndRowsWithoutNames()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            Assert.Throws<ArgumentException>(() => ExportHelper.ImportAllPatientsDetailed(Path.ChangeExtension(path, ".txt")));

            File.WriteAllText(path, "PatientId,FirstName,Surname\nP1,,Lee\n");
            Assert.Throws<ArgumentException>(() => ExportHelper.ImportAllPatientsDetailed(path));

            File.WriteAllText(path, "PatientId,FirstName,Surname,Sex\nP1,Ann,Lee,X\nP2,Bob,Ray,m\n");
            var result = ExportHelper.ImportAllPatientsDetailed(path);
            Assert.Equal(1, result.InvalidRows);
            Assert.Equal(Sex.Male, Assert.Single(result.Patients).Sex);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ExportsSessionsOneRowEach()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        var patient = new Patient { PatientId = "P1", FirstName = "Ann", Surname = "Lee" };
        var sessions = new Session[]
        {
            new ObnoTec.Models.Sessions.WorkRestSession { Patient = patient, Number = 1, Date = new DateTime(2024, 3, 5, 10, 0, 0) },
            new ObnoTec.Models.Sessions.WorkRestSession { Patient = patient, Number = 2, Date = new DateTime(2024, 3, 6, 10, 0, 0) },
        };
        try
        {
            ExportHelper.ExportAllSessions(sessions, path);
            var lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.Contains("P1", lines[1]);
            Assert.Contains("Lee", lines[2]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
