/*
 * Reads every .template and .period file in a folder and writes TemplateDefaults.cs. That C#
 * source file has two static methods that return those models as object literals, each with a
 * fresh Id, AuthorId and Date. EncodeSamples turns each sample array into inline Sample.Create
 * calls.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using ObnoTec.Models;

namespace ObnoTec
{
	internal static class TemplateHelper
	{
		public static void GenerateTemplates(string path)
		{
			// Both queries are lazy, so the files are loaded only while string.Join builds the
			// code below.
			var directories = Directory.EnumerateFiles(path);
			IEnumerable<Template> templates = directories.Where(f => f.EndsWith(".template")).Select(Template.Load);
			IEnumerable<Period> periods = directories.Where(f => f.EndsWith(".period")).Select(Period.Load);

			// Numeric properties are formatted with the invariant culture, so any decimal
			// separator in the generated literals is '.' whatever the machine's locale.
			var code = @"using System;
using ObnoTec.Models;

namespace ObnoTec
{
    static class TemplateDefaults
    {
        public static Template[] GetDefaultTemplates()
        {
            return new[] {" +
				string.Join(",", templates.Select(t => $@"
                new Template {{
                    Id = 0,
                    AuthorId = 0,
                    Name = ""{t.Name}"",
                    Date = DateTime.Now,
                    LineWidth = {t.LineWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                    Trials = {t.Trials.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                    ScaleX = {t.ScaleX.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                    ScaleY = {t.ScaleY.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                    ScaleY2 = {t.ScaleY2.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                    Channel1Name = ""{t.Channel1Name}"",
                    Channel2Name = ""{t.Channel2Name}"",
                    Channel1 = {EncodeSamples(t.Channel1)},
                    Channel2 = {EncodeSamples(t.Channel2)},
                }}")) +
				@"
            };
        }

        public static Period[] GetDefaultPeriods()
        {
            return new[] {" +
				string.Join(",", periods.Select(p => $@"
                new Period {{
                    Id = 0,
                    AuthorId = 0,
                    Name = ""{p.Name}"",
                    Date = DateTime.Now,
                    Samples = {EncodeSamples(p.Samples)},
                }}")) +
					@"
            };
        }
    }
}
";
			File.WriteAllText(Path.Combine(path, "TemplateDefaults.cs"), code);
		}

		/// <summary>
		/// A null array becomes the literal null. Otherwise each sample becomes one
		/// Sample.Create(time, value, type) line, with the type written as its int value, indented
		/// with tabs and ended with CRLF.
		/// </summary>
		static string EncodeSamples(Sample[] samples)
		{
			if (samples == null)
				return "null";

			return  @"new[] {
" + string.Join("", samples.Select(s => $"\t\t\t\t\t\tSample.Create({s.time}, {s.value}, {(int)s.Type}),\r\n")) +
					"\t\t\t\t\t}";
		}
	}
}
