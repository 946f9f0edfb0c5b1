/*
 * Round-trips patients through the CSV export and import, checks which files and rows the import
 * refuses, and checks the layout of a live EMG export. Each test writes to a uniquely named file
 * in the temporary folder and deletes it in finally, so a failed assertion leaves no file behind.
 */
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
            // A path not ending in .csv is refused with ArgumentException; no file with that name
            // was ever written.
            Assert.Throws<ArgumentException>(() => ExportHelper.ImportAllPatientsDetailed(Path.ChangeExtension(path, ".txt")));

            File.WriteAllText(path, "PatientId,FirstName,Surname\nP1,,Lee\n");
            // An empty FirstName makes the whole import throw, rather than being counted as an
            // invalid row.
            Assert.Throws<ArgumentException>(() => ExportHelper.ImportAllPatientsDetailed(path));

            // Sex X is not recognised, so row P1 is counted in InvalidRows and dropped, while
            // lower-case m still parses as Male.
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
    public void LiveEmgExportsLabelledSecondsAndBothChannels()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        var session = new ObnoTec.Models.Sessions.OpenDisplaySession { Device = "MyoPlus2", Date = new DateTime(2024, 3, 5, 10, 0, 0), Patient = new Patient { FirstName = "Ann", Surname = "Lee" } };
        // Four channel-1 samples at 0, 0.5, 1.0 and 1.5 seconds, with values 10 to 13; channel 2
        // has a single sample at 0.
        var ch1 = Enumerable.Range(0, 4).Select(i => new Sample(i * 0.5, 10 + i)).ToArray();
        var ch2 = new[] { new Sample(0, 1.5) };
        try
        {
            ExportHelper.ExportEmg(session, path, ch1, ch2);
            var rows = File.ReadAllLines(path).Select(l => l.Split(',')).ToArray();
            // Row 1, column 1 holds the patient's first name and surname joined by a space.
            Assert.Equal("Ann Lee", rows[1][1]);
            // Header rows are skipped up to the first data row, which is labelled with its time in
            // hours, minutes and seconds.
            var data = rows.SkipWhile(r => r[0] != "0h: 0m: 0sec").ToArray();
            Assert.Equal(new[] { "0h: 0m: 0sec", "10", "1.5" }, data[0].Take(3));
            // At 0.5 s the time label is empty; the label appears again at 1.0 s. Channel 2 has no
            // value in this row.
            Assert.Equal(new[] { "", "11" }, data[1].Take(2));
            Assert.Equal(new[] { "0h: 0m: 1sec", "12" }, data[2].Take(2));
            // There is one data row per channel-1 sample; the shorter channel 2 adds no rows.
            Assert.Equal(4, data.Length);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
