/*
 * Checks that Csv builds cells from objects through column definitions, that a saved file reads
 * back to the same cells, and that CsvReader finds the separator and handles quoted fields.
 */
using Xunit;

namespace ObnoTec.Framework.Tests;

public class CsvTests
{
    private class Person
    {
        public string Name { get; set; }
        public Person Partner { get; set; }
        public double Weight { get; set; }
        public string Note { get; set; }
    }

    [Fact]
    public void ExportsColumnsAndReadsTheFileBack()
    {
        var people = new[]
        {
            new Person { Name = "Ann, \"Annie\"", Weight = 61.25, Note = "", Partner = new Person { Name = "Bob" } },
            new Person { Name = "Cy", Weight = 80 },
        };
        // "Partner.Name" reads a nested property; Cy has no Partner, so that cell is empty. The
        // Weight format and units give 80 as "80.0 kg".
        var csv = new Csv(people,
            new CsvColumn("Name"),
            new CsvColumn("Partner.Name", "Partner.Name"),
            new CsvColumn("Weight", format: "0.0", units: "kg"),
            new CsvColumn("Note"));

        // Without a provider a column's dotted name translates part by part to itself; the empty
        // Note column is dropped.
        Assert.Equal(new[] { "Name", "Partner Name", "Weight" }, csv.Cells[0]);
        Assert.Equal(new[] { "Cy", "", "80.0 kg" }, csv.Cells[2]);

        var path = Path.GetTempFileName();
        try
        {
            csv.Save(path);
            var read = Csv.FromFile(path);
            Assert.Equal(csv.Cells, read.Cells);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ReaderDetectsTheSeparatorAndJoinsQuotedLineBreaks()
    {
        // The semicolons outside quotes make ";" the separator. Inside quotes, "" becomes one
        // quote character, and a line break stays part of the field instead of ending the row.
        var text = "a;\"b;1\";c\n\"multi\nline\";\"say \"\"hi\"\"\";3\n";
        using var reader = new CsvReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)));
        var rows = reader.RowEnumerator.ToList();

        Assert.Equal(new[] { "a", "b;1", "c" }, rows[0]);
        Assert.Equal(new[] { "multi\nline", "say \"hi\"", "3" }, rows[1]);
    }
}
