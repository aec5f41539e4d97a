/*
 * Checks that the language kept by SetLanguage comes back through LoadLanguage once the value in
 * memory is reset, and that French is chosen when no language is saved. Both tests write and
 * delete the same language.txt beside the binary.
 */
using System;
using System.IO;
using Patcher.Localization;
using Xunit;

namespace Tests
{
    public class TranslationsTests
    {
        [Fact]
        public void TheChosenLanguageIsRestoredAtTheNextStartAndAnswers()
        {
            Translations.SetLanguage(AppLanguage.IT);
            // A new start: the language in memory is gone.
            typeof(Translations).GetProperty("Current").SetValue(null, AppLanguage.FR);

            Translations.LoadLanguage();

            Assert.Equal(AppLanguage.IT, Translations.Current);
            // IT is column 5, so the format "{0} di {1} file" filled with 2 and 5 gives this text.
            Assert.Equal("2 di 5 file", Translations.Get("ProgressFiles", 2, 5));
        }

        [Fact]
        public void TheFirstStartIsInFrench()
        {
            Translations.SetLanguage(AppLanguage.TR);
            File.Delete(Path.Combine(AppContext.BaseDirectory, "language.txt"));

            Translations.LoadLanguage();

            Assert.Equal(AppLanguage.FR, Translations.Current);
            // FR is column 0, whose "Play" entry is "Jouer".
            Assert.Equal("Jouer", Translations.Get("Play"));
        }
    }
}
