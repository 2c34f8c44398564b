/*
 * Runs the plugin's console commands against a fresh player and compares the exact text they
 * print. It covers the skill average, skill lookup by id, key, name or game enum name, the
 * lookup's error replies, and the compat report for each bridge.
 */
using Xunit;

namespace PellaRen.Tests
{
    [Collection("Plugin")]
    public sealed class ConsoleTests
    {
        private readonly Player _player;
        public ConsoleTests(PluginFixture fixture) { _player = World.Fresh(); }

        [Fact]
        public void TotalLevel_PrintsTheAverageOfTheCountedSkills()
        {
            Skills skills = _player.GetSkills();
            int count = skills.m_skills.Count;
            // Swords is set to the skill count and skill 15001 to half of it. With the other
            // skills at zero, the average is (count + count/2) / count = 1.5, which prints as
            // level 1 and 50 percent to the next.
            skills.GetSkill(Skills.SkillType.Swords).m_level = count;
            skills.GetSkill((Skills.SkillType)15001).m_level = count / 2f;
            UnityEngine.Time.Step(1f);

            Assert.Equal("Total level (skill average): 1.500 = level 1, 50.0% to next, over " + count + " skills", World.Console("bes.totallevel"));
        }

        [Theory]
        [InlineData("15004")]
        [InlineData("explorationskill")]
        [InlineData("exploration")]
        public void SkillInfo_ResolvesIdsKeysAndNames(string identifier)
        {
            World.Skill(_player, 15004).m_level = 12f;
            Assert.StartsWith("Exploration (id 15004): level 12, effective 12,", World.Console("bes.skillinfo " + identifier));
        }

        [Fact]
        public void SkillInfo_ResolvesTheGameSkillsByEnumName()
        {
            // Game skills resolve by their enum name regardless of case.
            Assert.StartsWith("Sneak (id 101): level 0,", World.Console("bes.skillinfo SNEAK"));
        }

        [Fact]
        public void SkillInfo_AnswersUsage_UnknownAndDisabled()
        {
            Assert.Equal("Usage: bes.skillinfo <skill id, name or key>", World.Console("bes.skillinfo"));
            Assert.Equal("Unknown skill: nosuchskill", World.Console("bes.skillinfo nosuchskill"));
            // Both the number 0 and the name All are answered as unknown skills.
            Assert.Equal("Unknown skill: 0", World.Console("bes.skillinfo 0"));
            Assert.Equal("Unknown skill: All", World.Console("bes.skillinfo All"));
            // A disabled skill is named with its id, and no details are printed.
            BesRuntime.Settings.FortitudeEnabled.Value = false;
            Assert.Equal("Fortitude (id 15005) is disabled.", World.Console("bes.skillinfo fortitude"));
        }

        [Fact]
        public void Compat_ReportsEveryBridgeInactive()
        {
            string line = World.Console("bes.compat");
            // Every bridge reports False in a test run, and the line ends with the plugin name and
            // version.
            Assert.StartsWith("BAO: False, MonsterMayhem: False, SkillsReworked: False (not-loaded), DualMastery: False, BetterArchery: False, OdinHorse: False (not-loaded, inactive), Windstride: False, NegativeSkills: False", line);
            Assert.EndsWith("PellaRen 0.4.6", line);
        }
    }
}
