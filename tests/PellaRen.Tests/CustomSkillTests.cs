/*
 * Checks the eight custom skills with ids 15001 to 15008. It covers their entries in the player's
 * skill list, XP scaling by the global and per-skill multipliers, how a disabled skill behaves,
 * round-tripping through the game's save and load, and how an id collision is settled in
 * BrivovelSkillSystem's static registry. Raises go either through SkillXpRouter.Raise or through
 * the game's own RaiseSkill. One test shows that a raise passing through both is scaled only once.
 */
using System.Linq;
using Xunit;

namespace PellaRen.Tests
{
    [Collection("Plugin")]
    public sealed class CustomSkillTests
    {
        private readonly Player _player;
        public CustomSkillTests(PluginFixture fixture) { _player = World.Fresh(); }

        private static Skills.SkillType Id(int id) => (Skills.SkillType)id;

        [Fact]
        public void TheEightSkills_AreInThePlayersSkills_WithTheirNames()
        {
            Skills skills = _player.GetSkills();
            // Enumerable.Range(15001, 8) yields the ids 15001 through 15008.
            foreach (int id in Enumerable.Range(15001, 8))
            {
                Skills.SkillDef def = skills.GetSkillDef(Id(id));
                Assert.NotNull(def);
                Assert.Equal(BrivovelSkillSystem.Registered[Id(id)].DescToken, def.m_description);
                Assert.Contains(skills.GetSkillList(), s => s.m_info.m_skill == Id(id));
            }
            Assert.Equal("Sailing", BrivovelSkillSystem.Registered[Id(15007)].LocalizedName);
            Assert.Equal("Sailing", Localization.instance.Localize("$skill_15007"));
        }

        [Fact]
        public void Raise_AppliesTheGlobalAndPerSkillMultipliers()
        {
            BesRuntime.Settings.GlobalXpMultiplier.Value = 2f;
            BesRuntime.Settings.EnduranceGainMultiplier.Value = 1.5f;
            SkillXpRouter.Raise(_player, Id(15003), 0.1f);
            // 0.1 times the global 2 times the Endurance 1.5 gives 0.3.
            Assert.Equal(0.3f, World.Skill(_player, 15003).m_accumulator, 4);

            // Only the local player, and only positive amounts, are raised.
            SkillXpRouter.Raise(_player, Id(15003), -1f);
            Player.m_localPlayer = null;
            // With no local player the raise is ignored. The finally puts the player back so later
            // steps and tests still have one.
            try { SkillXpRouter.Raise(_player, Id(15003), 0.1f); }
            finally { Player.m_localPlayer = _player; }
            Assert.Equal(0.3f, World.Skill(_player, 15003).m_accumulator, 4);
        }

        [Fact]
        public void GameRaises_AreScaledByTheirXpMultiplier_Once()
        {
            BesRuntime.Settings.GlobalXpMultiplier.Value = 2f;
            World.Setting<float>("60 - XP Multipliers", "Run XP").Value = 0.25f;
            _player.GetSkills().RaiseSkill(Skills.SkillType.Run, 0.8f);
            // 0.8 times the global 2 times the Run 0.25 gives 0.4.
            Assert.Equal(0.4f, World.Skill(_player, (int)Skills.SkillType.Run).m_accumulator, 4);

            // A raise routed through SkillXpRouter is not scaled a second time by the game hook.
            SkillXpRouter.Raise(_player, Skills.SkillType.Run, 0.2f);
            // The routed 0.2 adds 0.2 × 2 × 0.25 = 0.1, reaching 0.5. Scaling it twice would have
            // added 0.05 and ended at 0.45.
            Assert.Equal(0.5f, World.Skill(_player, (int)Skills.SkillType.Run).m_accumulator, 4);
        }

        [Fact]
        public void DisabledSkill_GetsNoXp_ReadsZero_IsHidden_AndKeepsItsStoredLevel()
        {
            World.Skill(_player, 15006).m_level = 30f;
            BesRuntime.Settings.HaulingEnabled.Value = false;

            _player.GetSkills().RaiseSkill(Id(15006), 5f);
            SkillXpRouter.Raise(_player, Id(15006), 5f);
            // Both raise paths are blocked while Hauling is off, and the level reads 0 even though
            // 30 is stored.
            Assert.Equal(0f, SkillRuntime.GetLevel(_player, Id(15006)));
            Assert.DoesNotContain(_player.GetSkills().GetSkillList(), s => s.m_info.m_skill == Id(15006));
            Assert.Equal(0f, World.Skill(_player, 15006).m_accumulator);

            BesRuntime.Settings.HaulingEnabled.Value = true;
            // Turning the skill back on brings the stored 30 back.
            Assert.Equal(30f, SkillRuntime.GetLevel(_player, Id(15006)));
            Assert.Contains(_player.GetSkills().GetSkillList(), s => s.m_info.m_skill == Id(15006));
        }

        [Fact]
        public void Levels_SurviveSaveAndLoad()
        {
            Skills skills = _player.GetSkills();
            skills.GetSkill(Id(15005)).m_level = 42f;
            skills.GetSkill(Id(15005)).m_accumulator = 0.5f;
            skills.GetSkill(Skills.SkillType.Bows).m_level = 7f;
            // An empty entry is left out of the save and put back afterwards.
            skills.m_skillData[Skills.SkillType.Jump] = null;
            ZPackage pkg = new ZPackage();
            skills.Save(pkg);
            // Saving skipped the null Jump entry, and the key is still present afterwards.
            Assert.True(skills.m_skillData.ContainsKey(Skills.SkillType.Jump));

            Skills loaded = World.Fresh().GetSkills();
            // A second fresh player loads the package, which shows that the custom level, its
            // accumulator and the game's Bows level all round-trip.
            loaded.Load(pkg);
            Assert.Equal(42f, loaded.GetSkillLevel(Id(15005)));
            Assert.Equal(0.5f, loaded.GetSkill(Id(15005)).m_accumulator);
            Assert.Equal(7f, loaded.GetSkillLevel(Skills.SkillType.Bows));
        }

        [Fact]
        public void LevelUpMessage_NamesTheCustomSkill()
        {
            SkillXpRouter.Raise(_player, Id(15008), 1f);
            // A raise of 1 on a fresh skill reaches level 1, and the level-up message names the
            // skill as Taming.
            Assert.Equal(1f, World.Skill(_player, 15008).m_level);
            Assert.Equal("$msg_skillup Taming: 1", _player.m_lastMessage);
        }

        private sealed class TestSkill : BaseSkill
        {
            public TestSkill(string key) : base(15999, key, "") { }
        }

        [Fact]
        public void ASecondSkillOnATakenId_IsCollisionDisabled_AndTheFirstKeepsIt()
        {
            TestSkill first = new TestSkill("firsttest");
            try
            {
                Assert.False(BrivovelSkillSystem.IsCollisionDisabled(Id(15999)));
                // Constructing the second skill on the same id marks that id as collided and
                // disables it, while the first skill keeps the registry entry.
                new TestSkill("secondtest");
                Assert.True(BrivovelSkillSystem.IsCollisionDisabled(Id(15999)));
                Assert.Same(first, BrivovelSkillSystem.Registered[Id(15999)]);
                Assert.False(BrivovelSkillSystem.IsSkillEnabled(Id(15999)));
            }
            finally
            {
                // Registered is static, so the test skill is removed to keep id 15999 out of later
                // tests.
                BrivovelSkillSystem.Registered.Remove(Id(15999));
            }
        }
    }
}
