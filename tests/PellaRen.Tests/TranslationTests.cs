/*
 * Tests the plugin's translation layer in three ways. The first checks that the game's
 * Localization resolves plugin tokens both after start-up and after a language reload. The second
 * writes language files into the translation folder, reloads, checks how bad files are reported
 * and how good ones are merged, then deletes the files and reloads again. The third checks the
 * fallback and formatting helpers in BesLocalization.
 */
using System.IO;
using Xunit;

namespace PellaRen.Tests
{
    [Collection("Plugin")]
    public sealed class TranslationTests
    {
        private readonly PluginFixture _fixture;
        public TranslationTests(PluginFixture fixture) { _fixture = fixture; }

        /// <summary>
        /// Each file here is read as a language named after the file: German.json becomes "German".
        /// </summary>
        private string Folder => Path.Combine(_fixture.ConfigPath, "PellaRen-translation");

        [Fact]
        public void GameLocalization_KnowsTheWords_AfterSetupGui_AndEachLanguageLoad()
        {
            // A skill resolves under its tag key and under a skill_<id> key.
            Assert.Equal("Vitality", Localization.instance.Localize("$tag_skill_vitalityskill_bal"));
            Assert.Equal("Taming", Localization.instance.Localize("$skill_15008"));

            // SetupLanguage clears the game's words; the plug-in's come back, in English when the
            // language has no file of its own.
            Localization.instance.SetupLanguage("Klingon");
            // Klingon has no file, so the words fall back to English. Resetting to English in
            // finally keeps later tests on English.
            try { Assert.Equal("Hauling", Localization.instance.Localize("$skill_15006")); }
            finally { Localization.instance.SetupLanguage("English"); }
        }

        [Fact]
        public void Loader_SkipsFilesThatAreNotObjects_AndSeedsSkillAliasesFromTagKeys()
        {
            // A top-level array is valid JSON but not an object, so it is reported as a failed
            // load and no language is created.
            File.WriteAllText(Path.Combine(Folder, "Broken.json"), "[1, 2]");
            // Truncated JSON gets a different message, "Invalid translation file", from a file
            // whose content is the wrong shape.
            File.WriteAllText(Path.Combine(Folder, "Cut.json"), "{\"tag_bes_total_level\": ");
            // The file gives only the tag key, and the check below expects the skill_15001 alias
            // to be filled from it.
            File.WriteAllText(Path.Combine(Folder, "German.json"), "{\"tag_skill_vitalityskill_bal\": \"Lebenskraft\"}");
            try
            {
                string log = PluginFixture.Capture(() => BesRuntime.JsonLoader.loadJson());
                Assert.Contains("Loading FAILED file: " + Path.Combine(Folder, "Broken.json"), log);
                Assert.Contains("Invalid translation file " + Path.Combine(Folder, "Cut.json"), log);
                Assert.Null(BrivovelTranslator.getLanguage("Broken"));
                Assert.Equal("Lebenskraft", BrivovelTranslator.getLanguage("German")["skill_15001"]);
                // The merged table lays the language over English.
                Assert.Equal("Lebenskraft", BrivovelTranslator.GetMergedLanguage("German")["tag_skill_vitalityskill_bal"]);
                // German lacks this key, so the merged table takes the English word.
                Assert.Equal("Arcana", BrivovelTranslator.GetMergedLanguage("German")["tag_skill_arcanaskill_bal"]);
            }
            finally
            {
                File.Delete(Path.Combine(Folder, "Broken.json"));
                File.Delete(Path.Combine(Folder, "Cut.json"));
                File.Delete(Path.Combine(Folder, "German.json"));
                // Reloading after the deletes brings the tables back to the folder's usual
                // contents for the other tests.
                BesRuntime.JsonLoader.loadJson();
            }
        }

        [Fact]
        public void BesLocalization_FallsBackToTheToken_AndFormatsPlaceholders()
        {
            // An unknown token comes back unchanged, "$" included.
            Assert.Equal("$tag_bes_no_such_word", BesLocalization.Text("$tag_bes_no_such_word"));
            Assert.Equal("Unknown skill: x", BesLocalization.Format("$tag_bes_console_unknown_skill", "x"));
            // When the token is unknown, English returns the fallback given.
            Assert.Equal("fallback", BesLocalization.English("$tag_bes_no_such_word", "fallback"));
        }
    }
}
