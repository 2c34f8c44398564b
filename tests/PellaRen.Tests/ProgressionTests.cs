/*
 * Checks how the recovery modes change the death penalty, run here as Skills.LowerAllSkills.
 * SkillFloors hold a lowered skill at a milestone it reached and save those floors with the
 * player. Mastered-skill protection and the Legacy switch decide whether a level-100 skill is
 * lowered at all. CatchUpXp multiplies raises made below a former peak. Each test starts from
 * World.Fresh, so the mode it sets does not carry into the next test.
 */
using Xunit;

namespace PellaRen.Tests
{
    /// <summary>Skill floors and catch-up XP after the death penalty.</summary>
    [Collection("Plugin")]
    public sealed class ProgressionTests
    {
        private readonly Player _player;
        public ProgressionTests(PluginFixture fixture) { _player = World.Fresh(); }

        private Skills Skills => _player.GetSkills();

        /// <summary>Reaching a level: set by the game's raise, as XP would.</summary>
        private void Reach(Skills.SkillType type, float level)
        {
            // Setting the level and then raising by a tiny amount runs the game's raise path at
            // the new level, so anything the plug-in records on a raise, such as a floor or a
            // peak, sees that level.
            Skills.GetSkill(type).m_level = level;
            Skills.RaiseSkill(type, 0.001f);
        }

        [Fact]
        public void SkillFloors_LockAtMilestones_SurviveTheDeathPenalty_AndComeBackWithTheSave()
        {
            BesRuntime.Settings.RecoveryMode.Value = SkillRecoveryMode.SkillFloors;
            Reach(Skills.SkillType.Swords, 55f);
            Reach(Skills.SkillType.Bows, 20f);
            Skills.LowerAllSkills(0.9f);
            // 55 times 0.1 would leave 5.5, but the floor unlocked at 55 holds Swords at 25; Bows
            // at 20 unlocks none and drops plainly to 2.
            Assert.Equal(25f, Skills.GetSkillLevel(Skills.SkillType.Swords));
            Assert.Equal(2f, Skills.GetSkillLevel(Skills.SkillType.Bows), 3);

            ZPackage save = new ZPackage();
            _player.Save(save);
            // A respawned player has nothing of its own, so the floors read next can only come
            // from the loaded package; -100 is what a skill with no floor returns.
            Player loaded = PellaRenExample.GameHost.RespawnPlayer();
            loaded.Load(save);
            Assert.Equal(25, SkillFloorSystem.GetUnlockedFloor(loaded, Skills.SkillType.Swords));
            Assert.Equal(-100, SkillFloorSystem.GetUnlockedFloor(loaded, Skills.SkillType.Bows));
        }

        [Fact]
        public void SkillFloors_ProtectMasteredSkills_OnlyWhenAsked_AndOnlyInTheirModes()
        {
            BesRuntime.Settings.RecoveryMode.Value = SkillRecoveryMode.SkillFloors;
            Reach(Skills.SkillType.Axes, 100f);
            Skills.LowerAllSkills(0.5f);
            // Halving 100 would give 50; the floor from reaching 100 holds Axes at 75.
            Assert.Equal(75f, Skills.GetSkillLevel(Skills.SkillType.Axes));

            BesRuntime.Settings.MasteredSkillProtection.Value = true;
            Skills.GetSkill(Skills.SkillType.Axes).m_level = 100f;
            Skills.LowerAllSkills(0.5f);
            Assert.Equal(100f, Skills.GetSkillLevel(Skills.SkillType.Axes));

            BesRuntime.Settings.RecoveryMode.Value = SkillRecoveryMode.Off;
            Skills.LowerAllSkills(0.5f);
            // Off applies neither floors nor protection: 100 times 0.5 gives 50.
            Assert.Equal(50f, Skills.GetSkillLevel(Skills.SkillType.Axes));

            // Legacy follows the older switch.
            BesRuntime.Settings.RecoveryMode.Value = SkillRecoveryMode.Legacy;
            BesRuntime.Settings.SkillFloorsEnabled.Value = true;
            Skills.LowerAllSkills(0.5f);
            // Axes stood at 50 going into this call, and the assertion expects 100 after it.
            Assert.Equal(100f, Skills.GetSkillLevel(Skills.SkillType.Axes));
        }

        [Fact]
        public void CatchUpXp_BoostsRaisesBelowThePeak_UntilTheFormerWholeLevel()
        {
            BesRuntime.Settings.RecoveryMode.Value = SkillRecoveryMode.CatchUpXp;
            Reach(Skills.SkillType.Run, 10f);
            Skills.LowerAllSkills(0.5f);
            Assert.Equal(5f, Skills.GetSkillLevel(Skills.SkillType.Run), 2);

            Skills.RaiseSkill(Skills.SkillType.Run, 1f);
            // Five levels lost at 0.15 each: the raise is worth 1.75.
            Assert.Equal(1.75f, Skills.GetSkill(Skills.SkillType.Run).m_accumulator, 3);

            // The bonus is capped, and ends once the former whole level is back.
            Skills.GetSkill(Skills.SkillType.Run).m_accumulator = 0f;
            Skills.GetSkill(Skills.SkillType.Run).m_level = 10f;
            Skills.RaiseSkill(Skills.SkillType.Run, 1f);
            // At level 10 the former whole level is back, so the raise of 1 lands as 1.
            Assert.Equal(1f, Skills.GetSkill(Skills.SkillType.Run).m_accumulator, 3);
            // Ninety levels at 0.15 would add 13.5, but the bonus stops at 1.5, giving 1 + 1.5 =
            // 2.5.
            Assert.Equal(2.5f, SkillCatchUpSystem.BonusMultiplier(0f, 90f, 0.15f, 1.5f));
        }

        [Fact]
        public void CatchUpXp_ForgetsThePeak_WhenTheSkillIsReset()
        {
            BesRuntime.Settings.RecoveryMode.Value = SkillRecoveryMode.CatchUpXp;
            Reach(Skills.SkillType.Swim, 10f);
            Skills.ResetSkill(Skills.SkillType.Swim);
            Skills.RaiseSkill(Skills.SkillType.Swim, 0.5f);
            Skills.RaiseSkill(Skills.SkillType.Swim, 0.2f);
            // Both raises land unchanged, 0.5 + 0.2, so the reset dropped the peak of 10.
            Assert.Equal(0.7f, Skills.GetSkill(Skills.SkillType.Swim).m_accumulator, 3);
        }
    }
}
