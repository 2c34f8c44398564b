/*
 * Drives Vitality (15001), Arcana (15002) and Endurance (15003) through the player's own calls:
 * eating, sleeping and waking, spending eitr and stamina, then regen in UpdateStats. World.Xp
 * folds a skill's level and accumulator into one total, so each expected value is a plain sum of
 * what each event pays.
 */
using Xunit;

namespace PellaRen.Tests
{
    /// <summary>Vitality, Arcana and Endurance: XP from the player's resources, bonuses on them.</summary>
    [Collection("Plugin")]
    public sealed class ResourceSkillTests
    {
        private readonly Player _player;
        public ResourceSkillTests(PluginFixture fixture) { _player = World.Fresh(); }

        [Fact]
        public void Vitality_MealsAndWakingGiveXp_AndItsLevelRaisesMaxHealthAndRegen()
        {
            UnityEngine.Time.Step(5f);
            Assert.True(_player.EatFood(World.Item("Meat", food: 40f)));
            _player.SetSleeping(true);
            _player.SetSleeping(false);
            // 40 food pays 0.4, a hundredth per point, and the wake after sleeping pays 0.25.
            Assert.Equal(0.4f + 0.25f, World.Xp(_player, 15001), 4);

            World.Level(_player, 15001, 50f);
            // 25, plus 40 from the meal, plus 5 from Vitality at level 50.
            Assert.Equal(25f + 40f + 5f, _player.GetMaxHealth(), 3);
            _player.m_health = 10f;
            _player.UpdateStats(1f);
            Assert.Equal(10f + 1.05f, _player.m_health, 3);
        }

        [Fact]
        public void Vitality_PaysNothingForRefusedMeals_WakesWithoutSleep_OrWakesInsideTheCooldown()
        {
            UnityEngine.Time.Step(5f);
            _player.SetSleeping(true);
            _player.SetSleeping(false);
            float afterFirstWake = World.Xp(_player, 15001);

            // A wake with no sleep before it pays nothing, and the sleep and wake after it fall
            // inside the cooldown.
            _player.SetSleeping(false);
            _player.SetSleeping(true);
            _player.SetSleeping(false);
            Assert.True(_player.EatFood(World.Item("Berries", food: 10f)));
            // The repeated meal is refused and pays nothing, so only the first 10 food, 0.1 XP,
            // counts.
            Assert.False(_player.EatFood(World.Item("Berries", food: 10f)));
            Assert.Equal(afterFirstWake + 0.1f, World.Xp(_player, 15001), 4);

            // A huge meal is capped at two XP.
            Assert.True(_player.EatFood(World.Item("Feast", food: 1000f)));
            // 1000 food at a hundredth each would pay 10; the cap leaves 2.
            Assert.Equal(afterFirstWake + 0.1f + 2f, World.Xp(_player, 15001), 4);
        }

        [Fact]
        public void Arcana_EitrFoodAndSpentEitrGiveXp_AndItsLevelRaisesMaxEitrAndRegen()
        {
            _player.EatFood(World.Item("Sap", eitr: 10f));
            _player.m_eitr = 30f;
            _player.RPC_UseEitr(0L, 20f);
            // Eitr from food and eitr spent each pay 0.02 per point: 10 gives 0.2 and 20 gives
            // 0.4.
            Assert.Equal(0.2f + 0.4f, World.Xp(_player, 15002), 4);

            // Spending more than is left counts only what was there.
            _player.RPC_UseEitr(0L, 50f);
            Assert.Equal(0f, _player.GetEitr());
            // Only 10 eitr was left, so the request for 50 pays 10 times 0.02.
            Assert.Equal(0.6f + 0.2f, World.Xp(_player, 15002), 4);

            World.Level(_player, 15002, 50f);
            Assert.Equal(10f + 5f, _player.GetMaxEitr(), 3);
            _player.UpdateStats(1f);
            // Eitr was 0; one second of regen at level 50 gives 2 times 1.05.
            Assert.Equal(2f * 1.05f, _player.m_eitr, 3);
        }

        [Fact]
        public void Endurance_PaysOncePerCycleFromNearlyFullToNearlyEmpty_AndItsLevelRaisesMaxStamina()
        {
            _player.m_stamina = 50f;
            _player.RPC_UseStamina(0L, 20f);
            Assert.Equal(0f, World.Xp(_player, 15003));
            _player.RPC_UseStamina(0L, 26f);
            // Neither spend alone completes a cycle; the drain from 50 to 4 pays all 46 spent at
            // 0.02.
            Assert.Equal(46f * 0.02f, World.Xp(_player, 15003), 4);

            World.Level(_player, 15003, 50f);
            Assert.Equal(50f + 10f, _player.GetMaxStamina(), 3);
            _player.m_stamina = 0f;
            _player.UpdateStats(1f);
            Assert.Equal(5f * 1.05f, _player.m_stamina, 3);
        }

        [Fact]
        public void Endurance_DoesNotArmBelowTheRearmLevel_AndDropsACycleBelowTheMinimumSpend()
        {
            _player.m_stamina = 30f;
            _player.RPC_UseStamina(0L, 28f);
            // 30 stamina is below the rearm level, so the spend down to 2 arms nothing.
            Assert.Equal(0f, World.Xp(_player, 15003));

            _player.m_baseStamina = 20f;
            UnityEngine.Time.Step(1f);
            _player.m_stamina = 20f;
            _player.RPC_UseStamina(0L, 19f);
            _player.m_stamina = 4f;
            _player.RPC_UseStamina(0L, 3f);
            // On the 20-point pool a drain of 19 falls below the minimum spend and the cycle is
            // dropped; the 4 to 1 spend pays nothing either.
            Assert.Equal(0f, World.Xp(_player, 15003));
        }
    }
}
