/*
 * Checks Sailing (15007) and Taming (15008): XP for distance steered, for taming progress, a tame
 * and breeding, and what a trained level changes in sail force, boat damage, headwind angle and
 * taming time, plus TamingIntegrationApi. Steer hands a new ship to the player and runs
 * UpdateStats once, and the headwind help reaches only that ship.
 */
using UnityEngine;
using Xunit;

namespace PellaRen.Tests
{
    /// <summary>Sailing and Taming.</summary>
    [Collection("Plugin")]
    public sealed class ShipAndTamingTests
    {
        private readonly Player _player;
        public ShipAndTamingTests(PluginFixture fixture) { _player = World.Fresh(); }

        private Ship Steer(Vector3 wind)
        {
            Ship ship = World.Spawn("Karve", Vector3.zero, typeof(Ship), typeof(WearNTear)).GetComponent<Ship>();
            ship.m_speed = Ship.Speed.Full;
            EnvMan.instance.m_windDir = wind;
            _player.m_controlledShip = ship;
            // Letting the short caches run out makes UpdateStats read the new controlled ship and
            // the current level.
            Time.Step(1f);
            _player.UpdateStats(0.02f);
            return ship;
        }

        /// <summary>Distance covered by the ship's own physics in five seconds.</summary>
        private static float Sail(Ship ship)
        {
            Vector3 start = ship.transform.position;
            // 250 fixed updates at 0.02 s each make the five seconds.
            for (int i = 0; i < 250; i++) ship.CustomFixedUpdate();
            return (ship.transform.position - start).magnitude;
        }

        [Fact]
        public void Sailing_PaysForDistanceSteered_AndItsLevelStrengthensTheShip()
        {
            Ship ship = Steer(new Vector3(0f, 0f, 1f));
            for (int i = 0; i < 5; i++)
            {
                Time.Step(0.25f);
                ship.transform.position = ship.transform.position + new Vector3(0f, 0f, 5f);
                _player.UpdateStats(0.25f);
            }
            // Five moves of 5 units are 25 units steered, paid at 0.02 each.
            Assert.Equal(25f * 0.02f, World.Xp(_player, 15007), 4);

            float untrained = Sail(Steer(new Vector3(0f, 0f, 1f)));
            World.Level(_player, 15007, 100f);
            Ship trained = Steer(new Vector3(0f, 0f, 1f));
            // Level 100 sails 5 percent further in the same time and sets the sail force factor to
            // 0.05.
            Assert.Equal(untrained * 1.05f, Sail(trained), 1);
            Assert.Equal(0.05f, trained.m_sailForceFactor);

            HitData rock = new HitData { m_hitType = HitData.HitType.Boat };
            rock.m_damage.m_blunt = 100f;
            trained.GetComponent<WearNTear>().Damage(rock);
            // 100 blunt from a boat hit takes only 80 off the 500 health at level 100.
            Assert.Equal(500f - 80f, trained.GetComponent<WearNTear>().m_health, 3);
        }

        [Fact]
        public void Sailing_HeadwindAssist_NarrowsTheDeadZone_OnlyForTheSteeredShip()
        {
            // Wind from 0.78 ahead: inside the untrained dead zone.
            Vector3 wind = new Vector3(0.6257f, 0f, -0.78f);
            float untrained = Steer(wind).GetWindAngleFactor();
            World.Level(_player, 15007, 100f);
            Ship steered = Steer(wind);
            Ship other = World.Spawn("Drifter", Vector3.zero, typeof(Ship)).GetComponent<Ship>();
            Assert.Equal(untrained, other.GetWindAngleFactor(), 4);
            // The steered ship's factor is the untrained one divided by 0.4, while the other ship
            // keeps the untrained factor.
            Assert.Equal(untrained / 0.4f, steered.GetWindAngleFactor(), 3);

            // A stopped ship earns nothing.
            steered.m_speed = Ship.Speed.Stop;
            for (int i = 0; i < 5; i++)
            {
                Time.Step(0.25f);
                steered.transform.position = steered.transform.position + new Vector3(0f, 0f, 10f);
                _player.UpdateStats(0.25f);
            }
            // The ship moves 50 units but is stopped, so nothing is paid.
            Assert.Equal(0f, World.Skill(_player, 15007).m_accumulator);
        }

        private static Tameable Creature(Vector3 at) =>
            World.Spawn("Boar", at, typeof(Character), typeof(ZNetView), typeof(Tameable), typeof(Procreation)).GetComponent<Tameable>();

        [Fact]
        public void Taming_PaysForProgressTameAndBreeding_AndItsLevelShortensTheTime()
        {
            Tameable boar = Creature(new Vector3(5f, 0f, 0f));
            // Full taming progress is worth 15 XP, so 1 percent pays 0.15.
            for (int i = 0; i < 7; i++) boar.TamingUpdate();
            // Seven ticks of 3 s out of 1800 s read as 1 percent.
            Assert.Equal(0.01f * 15f, World.Xp(_player, 15008), 4);

            boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 2f);
            // With 2 s left, the next 3 s tick completes the tame.
            boar.TamingUpdate();
            Assert.True(boar.GetComponent<Character>().IsTamed());
            // The whole way from wild to tame pays the progress XP once, plus the tame itself.
            float tamed = 15f + 5f;
            Assert.Equal(tamed, World.Xp(_player, 15008), 3);

            boar.GetComponent<Procreation>().MakePregnant();
            boar.GetComponent<Procreation>().MakePregnant();
            // Two pregnancy calls add 1 XP in total.
            Assert.Equal(tamed + 1f, World.Xp(_player, 15008), 3);

            World.Level(_player, 15008, 100f);
            Tameable wolf = Creature(new Vector3(5f, 0f, 0f));
            wolf.TamingUpdate();
            // At level 100 a 3 s tick removes 3 / 0.7, about 4.29 s, matching the API's 0.7
            // multiplier.
            Assert.Equal(1800f - 3f / 0.7f, wolf.GetRemainingTime(), 2);
        }

        [Fact]
        public void Taming_IgnoresCreaturesOutOfRange_AndTheApiFollowsTheSignedLevel()
        {
            World.Level(_player, 15008, 100f);
            Tameable far = Creature(new Vector3(60f, 0f, 0f));
            far.TamingUpdate();
            // A creature 60 units away is not advanced at all.
            Assert.Equal(1800f, far.GetRemainingTime());

            Assert.Equal(0.7f, TamingIntegrationApi.GetTamingTimeMultiplier(_player), 4);
            World.Level(_player, 15008, -100f);
            Assert.Equal(-1f, TamingIntegrationApi.GetSignedFactor(_player), 4);
            // At -100 the signed factor is -1, raising the multiplier to 1.3, while GetLevel stays
            // at 0.
            Assert.Equal(1.3f, TamingIntegrationApi.GetTamingTimeMultiplier(_player), 4);
            Assert.Equal(0f, TamingIntegrationApi.GetLevel(_player));

            BesRuntime.Settings.TamingEnabled.Value = false;
            Assert.False(TamingIntegrationApi.IsEnabled());
            // With Taming off the multiplier is 1 and ReportCompletion leaves the level at -100.
            Assert.Equal(1f, TamingIntegrationApi.GetTamingTimeMultiplier(_player));
            TamingIntegrationApi.ReportCompletion(_player);
            Assert.Equal(-100f, World.Skill(_player, 15008).m_level);
        }
    }
}
