/*
 * Tests translation lookup: the same key yields Czech text for "cs" and the English text for "fr".
 */
using Xunit;

namespace Zennorio.Updater2.Tests
{
    public class TranslationsTests
    {
        [Fact]
        public void TextInTheCallersLanguageElseTheFirstLanguage()
        {
            var app = new TestIntegration { CurrentLanguage = "cs" };
            Assert.Equal("Hledání aktualizací...", app.GetTranslation("Updater", "CheckingForUpdates"));

            // The same instance is reused, so the lookup must follow the changed language.
            app.CurrentLanguage = "fr";
            Assert.Equal("Checking for updates...", app.GetTranslation("Updater", "CheckingForUpdates"));
        }
    }
}
