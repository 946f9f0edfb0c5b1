/*
 * Tests TranslationManager with two providers. With a dictionary provider it checks key lookup,
 * bracketed keys inside text, tag replacement and the fallbacks for unknown or blank input. With a
 * provider reading the test assembly's resx resources it checks language switching, the change
 * event and the list of available languages.
 */
using System.Globalization;
using System.Reflection;
using ObnoTec.Localization;
using Xunit;

namespace ObnoTec.Framework.Tests;

public class LocalizationTests
{
    [Fact]
    public void TranslatesKeysBracketedKeysAndTagsThroughItsProvider()
    {
        var provider = new DictionaryTranslationProvider();
        provider.AddTranslation("Save", "Store {product}");
        provider.AddTranslation("File", "document");
        var manager = new TranslationManager { TranslationProvider = provider };
        // Tags are replaced after lookup: "Save" gives "Store {product}", which becomes "Store
        // ObnoTec".
        manager.AddTag("{product}", "ObnoTec");

        Assert.Equal("Store ObnoTec", manager.Translate("Save"));
        // Each bracketed key is translated in place, and the text around it is kept.
        Assert.Equal("Store ObnoTec to document", manager.Translate("[Save] to [File]"));
        Assert.Equal("Unknown", manager.Translate("Unknown"));
        // Whitespace-only input gives null rather than an echo.
        Assert.Null(manager.Translate(" "));
    }

    [Fact]
    public void ResxProviderFollowsTheLanguageAndListsItsLanguages()
    {
        // The UI culture is saved and restored in finally, so the test leaves it as it found it.
        var original = CultureInfo.CurrentUICulture;
        try
        {
            var manager = new TranslationManager
            {
                TranslationProvider = new ResxTranslationProvider("ObnoTec.Framework.Tests.Strings", Assembly.GetExecutingAssembly()),
                CurrentLanguage = new CultureInfo("en"),
            };
            int changes = 0;
            manager.LanguageChanged += (s, e) => changes++;

            Assert.Equal("Close", manager.Translate("Close"));
            manager.CurrentLanguage = new CultureInfo("de");
            Assert.Equal("Schließen", manager.Translate("Close"));
            Assert.Equal("NoSuchKey", manager.Translate("NoSuchKey"));
            Assert.Equal("fallback", manager.TryTranslate("NoSuchKey", "fallback"));
            // Only the switch to "de" counts; the initializer set "en" before the handler was
            // attached.
            Assert.Equal(1, changes);

            var languages = manager.Languages.Select(c => c.TwoLetterISOLanguageName).ToList();
            // The test resources provide 15 languages.
            Assert.Equal(15, languages.Count);
            Assert.Contains("de", languages);
            Assert.Contains("zh", languages);
        }
        finally
        {
            CultureInfo.CurrentUICulture = original;
        }
    }
}
