/*
 * Reads the default templates and periods by reflection on ObnoTec.TemplateDefaults. It checks
 * that both lists have items, that template names are distinct, and that every curve has samples
 * in non-decreasing time. It also checks that each template's channel 1 ends no later than its
 * ScaleX plus one.
 */
using ObnoTec.Models;
using Xunit;

namespace ObnoTec.Tests;

public class TemplateDefaultsTests
{
    [Fact]
    public void DefaultTemplatesAndPeriodsAreOrderedCurves()
    {
        // The type is looked up by name; if it is missing, GetType returns null and the next line
        // throws.
        var type = typeof(ExportHelper).Assembly.GetType("ObnoTec.TemplateDefaults");
        var templates = (Template[])type.GetMethod("GetDefaultTemplates").Invoke(null, null);
        var periods = (Period[])type.GetMethod("GetDefaultPeriods").Invoke(null, null);

        Assert.NotEmpty(templates);
        Assert.NotEmpty(periods);
        Assert.Equal(templates.Length, templates.Select(t => t.Name).Distinct().Count());
        foreach (var samples in templates.Select(t => t.Channel1).Concat(periods.Select(p => p.Samples)))
        {
            Assert.NotEmpty(samples);
            Assert.True(samples.Zip(samples.Skip(1), (a, b) => a.Time <= b.Time).All(ok => ok));
        }
        Assert.All(templates, t => Assert.True(t.Channel1.Last().Time <= t.ScaleX + 1));
    }
}
