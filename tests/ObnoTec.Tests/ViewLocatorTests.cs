using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using ObnoTec.Models;
using Xunit;

namespace ObnoTec.Tests;

public class ViewLocatorTests
{
    // Rows and parts that a grid, a list or a template of another view shows, and LightLogin,
    // which nothing opens.
    private static readonly string[] NotShown =
    {
        "SessionViewModel", "GameSessionViewModel", "PacketViewModel", "ConditionViewModel", "PainTypeViewModel",
        "PatientViewModel", "GraphIndicatorViewModel", "GraphMarkerChannelViewModel", "LightLoginViewModel",
    };

    [Fact]
    public void EveryShownViewModelAndSessionTypeHasItsViewOrPrintDocument()
    {
        // The views derive from WPF classes, which don't load here, so the assembly is read as
        // metadata only.
        using var pe = new PEReader(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "ObnoTec.exe")));
        var md = pe.GetMetadataReader();
        var types = md.TypeDefinitions.Select(md.GetTypeDefinition).Where(t => t.GetDeclaringType().IsNil)
            .Select(t => (Name: md.GetString(t.Namespace) + "." + md.GetString(t.Name), t.Attributes)).ToList();
        var names = types.Select(t => t.Name).ToHashSet();

        var missing = types
            .Where(t => t.Name.StartsWith("ObnoTec.ViewModels.") && !t.Name.StartsWith("ObnoTec.ViewModels.Helpers.")
                && t.Name.EndsWith("ViewModel") && (t.Attributes & TypeAttributes.Abstract) == 0
                && !NotShown.Contains(t.Name.Substring(t.Name.LastIndexOf('.') + 1)))
            // ViewLocator.Locate drops every "Model" from the name: ViewModels.XViewModel -> Views.XView.
            .Select(t => t.Name.Replace("Model", ""))
            // PrintHelper.PrintSession prints a session of type S with Views.Documents.SDocument.
            .Concat(typeof(Session).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Session)))
                .Select(t => "ObnoTec.Views.Documents." + t.Name + "Document"))
            .Where(name => !names.Contains(name));
        Assert.Empty(missing);
    }
}
