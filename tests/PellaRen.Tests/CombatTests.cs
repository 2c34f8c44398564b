/*
 * Checks the skill effects on movement and combat by setting a fresh player's levels and then
 * driving the game's own stat update, damage RPC and projectile setup before asserting exact
 * numbers. The constructor gives each test a new player through World.Fresh. The Plugin collection
 * keeps these tests from running in parallel with others that change the same static settings. The
 * Hit and Troll helpers supply a hit from the player and a target with 1000 health, so each damage
 * shows up as a plain subtraction.
 */
using PellaRenExample;
using UnityEngine;
using Xunit;

namespace PellaRen.Tests
{
    /// <summary>Sneak speed, combat identities and projectile identities.</summary>
    [Collection("Plugin")]
    public sealed class CombatTests
    {
        private readonly Player _player;
        public CombatTests(PluginFixture fixture) { _player = World.Fresh(); }

        [Fact]
        public void Sneak_RaisesCrouchSpeedWhileCrouching_AndRestoresIt()
        {
            // At Sneak 50 the crouch speed of 2 is raised by 10 percent to 2.2, and the second
            // UpdateStats shows the bonus does not compound on each tick.
            World.Level(_player, (int)Skills.SkillType.Sneak, 50f);
            _player.m_crouching = true;
            _player.UpdateStats(0.02f);
            Assert.Equal(2f * 1.1f, _player.m_crouchSpeed, 4);
            _player.UpdateStats(0.02f);
            Assert.Equal(2f * 1.1f, _player.m_crouchSpeed, 4);

            // Standing up puts the speed back to 2.
            _player.m_crouching = false;
            _player.UpdateStats(0.02f);
            Assert.Equal(2f, _player.m_crouchSpeed, 4);

            _player.m_crouching = true;
            _player.UpdateStats(0.02f);
            // With the host stopped, a crouching update leaves the speed at 2. The finally starts
            // the host again so a failed assertion does not leave later tests without it.
            GameHost.Stop();
            try { Assert.Equal(2f, _player.m_crouchSpeed, 4); }
            finally { GameHost.Start(BepInEx.Paths.ConfigPath); }
        }

        private HitData Hit(Skills.SkillType skill, float slash)
        {
            HitData hit = new HitData { m_skill = skill };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(_player);
            return hit;
        }

        private static Character Troll()
        {
            Character troll = World.Spawn("Troll", Vector3.zero, typeof(Character)).GetComponent<Character>();
            troll.m_health = troll.m_maxHealth = 1000f;
            return troll;
        }

        [Fact]
        public void CombatIdentities_ShowOnHealthStaggerAndStamina()
        {
            World.Level(_player, (int)Skills.SkillType.Swords, 100f);
            World.Level(_player, (int)Skills.SkillType.Clubs, 100f);
            World.Level(_player, (int)Skills.SkillType.Blocking, 100f);

            Character troll = Troll();
            troll.RPC_Damage(0L, Hit(Skills.SkillType.Swords, 100f));
            Assert.Equal(900f, troll.m_health, 3);
            // Swords at 100 adds 4 damage only against a staggering target, so the first hit takes
            // 100 and the second takes 104.
            troll.m_staggering = true;
            troll.RPC_Damage(0L, Hit(Skills.SkillType.Swords, 100f));
            Assert.Equal(900f - 104f, troll.m_health, 3);

            Character ogre = Troll();
            // Clubs at 100 turns the same 100 slash into 104 stagger damage.
            ogre.RPC_Damage(0L, Hit(Skills.SkillType.Clubs, 100f));
            Assert.Equal(104f, ogre.m_staggerDamage, 3);

            _player.m_blocking = true;
            _player.m_stamina = 50f;
            HitData blow = new HitData();
            blow.m_damage.m_blunt = 30f;
            blow.SetAttacker(troll);
            _player.RPC_Damage(0L, blow);
            // Blocking at 100 makes blocking the 30 blunt blow cost 9.6 stamina, while
            // m_blockStaminaDrain still reads 10 afterwards.
            Assert.Equal(50f - 9.6f, _player.m_stamina, 3);
            Assert.Equal(10f, _player.m_blockStaminaDrain);
        }

        [Fact]
        public void CombatIdentities_LeaveUntrainedAndSwitchedOffHitsAlone()
        {
            World.Level(_player, (int)Skills.SkillType.Axes, 100f);
            BesRuntime.Settings.CombatIdentitiesEnabled.Value = false;
            Character troll = Troll();
            // With the setting off, an Axes 100 hit takes a plain 100.
            troll.RPC_Damage(0L, Hit(Skills.SkillType.Axes, 100f));
            Assert.Equal(900f, troll.m_health, 3);

            BesRuntime.Settings.CombatIdentitiesEnabled.Value = true;
            troll.RPC_Damage(0L, Hit(Skills.SkillType.Axes, 100f));
            // Switched on, Axes 100 adds 2, while Knives, left untrained, adds nothing.
            Assert.Equal(900f - 102f, troll.m_health, 3);
            troll.RPC_Damage(0L, Hit(Skills.SkillType.Knives, 100f));
            Assert.Equal(900f - 102f - 100f, troll.m_health, 3);
        }

        [Fact]
        public void ProjectileIdentities_SpeedUpSpearsAndBolts()
        {
            World.Level(_player, (int)Skills.SkillType.Spears, 100f);
            // A negative level is accepted and slows the projectile instead of speeding it.
            World.Level(_player, (int)Skills.SkillType.Crossbows, -100f);
            Projectile spear = World.Spawn("Spear", Vector3.zero, typeof(Projectile)).GetComponent<Projectile>();
            spear.Setup(_player, new Vector3(0f, 0f, 50f), 0f, Hit(Skills.SkillType.Spears, 10f), null, null);
            // Spears at 100 raises the speed of 50 to 51, and Crossbows at -100 lowers it to 48.
            Assert.Equal(51f, spear.m_vel.z, 3);

            Projectile bolt = World.Spawn("Bolt", Vector3.zero, typeof(Projectile)).GetComponent<Projectile>();
            bolt.Setup(_player, new Vector3(0f, 0f, 50f), 0f, Hit(Skills.SkillType.Crossbows, 10f), null, null);
            Assert.Equal(48f, bolt.m_vel.z, 3);
        }
    }
}
