/*
 * Checks the plug-in's BepInEx config: the written file holds every entry, values edited in the
 * file take effect at the next start with out-of-range ones clamped, the excluded-skill list is
 * parsed again on change, and only some entries reach ServerSync. EditAndRestart rewrites the file
 * and restarts the host through the fixture, so the test using it ends with World.Fresh.
 */
using System.IO;
using System.Linq;
using PellaRenExample;
using ServerSync;
using Xunit;

namespace PellaRen.Tests
{
    [Collection("Plugin")]
    public sealed class SettingsTests
    {
        private readonly PluginFixture _fixture;
        private readonly Player _player;

        public SettingsTests(PluginFixture fixture)
        {
            _fixture = fixture;
            _player = World.Fresh();
        }

        private void EditAndRestart(params (string section, string key, string value)[] edits)
        {
            string[] lines = File.ReadAllLines(_fixture.ConfigFile);
            string section = null;
            for (int i = 0; i < lines.Length; i++)
            {
                // The section comes from the last header line, so a key is replaced only under its
                // own section and only where the line starts with the key and " = "; an edit that
                // matches nothing changes nothing.
                if (lines[i].StartsWith("[")) section = lines[i].Trim('[', ']');
                foreach (var edit in edits)
                    if (section == edit.section && lines[i].StartsWith(edit.key + " = ")) lines[i] = edit.key + " = " + edit.value;
            }
            File.WriteAllLines(_fixture.ConfigFile, lines);
            // Stopping and starting the host makes the edited file be read at start.
            GameHost.Stop();
            _fixture.Start();
        }

        [Fact]
        public void ConfigFile_HoldsEverySectionAndEntry()
        {
            string text = File.ReadAllText(_fixture.ConfigFile);
            foreach (var entry in BesRuntime.Instance.Config.Entries)
            {
                Assert.Contains("[" + entry.Section + "]", text);
                Assert.Contains(entry.Key + " = ", text);
            }
            Assert.Contains("[10 - BES - Vitality]", text);
            Assert.Contains("[60 - XP Multipliers]", text);
        }

        [Fact]
        public void EditedValues_AreInForceAfterTheNextStart_AndOutOfRangeValuesAreClamped()
        {
            try
            {
                EditAndRestart(("00 - General", "Global XP Multiplier", "2"), ("10 - BES - Vitality", "Enabled", "false"), ("03 - Total Level HUD", "Scale", "9"));
                // The restart brings a new player, so the one from the constructor is not used
                // here.
                Player player = GameHost.Player;

                SkillXpRouter.Raise(player, (Skills.SkillType)15002, 0.2f);
                // 0.2 times the global multiplier of 2.
                Assert.Equal(0.4f, World.Skill(player, 15002).m_accumulator, 4);

                SkillXpRouter.Raise(player, (Skills.SkillType)15001, 0.2f);
                Assert.Equal(0f, World.Skill(player, 15001).m_accumulator);
                Assert.False(BrivovelSkillSystem.IsSkillEnabled((Skills.SkillType)15001));

                // 9 is above the largest scale allowed, so it is held at 2.5.
                Assert.Equal(2.5f, BesRuntime.Settings.TotalHudScale.Value);
            }
            finally
            {
                // Resets every entry to its default and respawns, so the edits do not reach later
                // tests.
                World.Fresh();
            }
        }

        [Fact]
        public void ExcludedSkillIds_AreParsedAgainWhenTheyChange()
        {
            // Entries are split on commas and trimmed; x is not a number and is passed over, while
            // 101 is Sneak.
            BesRuntime.Settings.TotalLevelExcludedSkillIds.Value = "15001, x ,101";
            Assert.True(BesRuntime.Settings.IsExcludedFromTotalLevel((Skills.SkillType)15001));
            Assert.True(BesRuntime.Settings.IsExcludedFromTotalLevel(Skills.SkillType.Sneak));
            int counted = TotalLevelService.GetNative(_player).SkillCount;

            BesRuntime.Settings.TotalLevelExcludedSkillIds.Value = "";
            Assert.False(BesRuntime.Settings.IsExcludedFromTotalLevel((Skills.SkillType)15001));
            // Emptying the list counts the two excluded skills again.
            Assert.Equal(counted + 2, TotalLevelService.GetNative(_player).SkillCount);
        }

        [Fact]
        public void SyncedEntries_AndTheLockEntry_ReachServerSync_LocalOnesDoNot()
        {
            ConfigSync sync = BesRuntime.ConfigSync;
            Assert.Contains(sync.Entries, e => e.BaseConfig == BesRuntime.Settings.GlobalXpMultiplier && e.SynchronizedConfig);
            Assert.Contains(sync.Entries, e => e.BaseConfig == BesRuntime.Settings.VitalityEnabled && e.SynchronizedConfig);
            Assert.Same(BesRuntime.Settings.LockConfiguration, sync.LockingEntry.BaseConfig);
            Assert.DoesNotContain(sync.Entries, e => e.BaseConfig == BesRuntime.Settings.TotalHudScale);
            Assert.Equal("0.4.6", sync.MinimumRequiredVersion);
        }
    }
}
