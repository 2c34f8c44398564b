/*
 * Tests three skills against simulated world events: Exploration (15004) through minimap passes,
 * Fortitude (15005) through damage taken and Hauling (15006) through walking while loaded. Each
 * test builds a fresh player, triggers the game method under test, then reads XP with World.Xp or
 * sets a level with World.Level and reads the bonus back. The expected values are written as the
 * rate times the amount so the arithmetic stays visible.
 */
using UnityEngine;
using Xunit;

namespace PellaRen.Tests
{
    /// <summary>Exploration, Fortitude and Hauling: XP from the world, bonuses the game reads.</summary>
    [Collection("Plugin")]
    public sealed class WorldSkillTests
    {
        private readonly Player _player;
        /// <summary>
        /// The fixture is only taken to join the shared collection; the constructor runs once per
        /// fact, so each fact starts with a new player.
        /// </summary>
        public WorldSkillTests(PluginFixture fixture) { _player = World.Fresh(); }

        private static Minimap NewMap() => World.Spawn("Minimap", Vector3.zero, typeof(Minimap)).GetComponent<Minimap>();

        [Fact]
        public void Exploration_PaysPerNewPixelBiomeAndPlace_AndItsLevelWidensTheReveal()
        {
            Minimap map = NewMap();
            map.Explore(_player.transform.position, 100f);
            // At level 0 a radius-100 pass reveals 13 pixels, and each pays 0.06 XP, for 0.78.
            Assert.Equal(13, map.ExploredCount);
            Assert.Equal(13 * 0.06f, World.Xp(_player, 15004), 4);

            // The same pass again finds nothing new; a biome and a place pay once each.
            map.Explore(_player.transform.position, 100f);
            _player.AddKnownBiome(Heightmap.Biome.Meadows);
            _player.AddKnownBiome(Heightmap.Biome.Meadows);
            _player.AddKnownLocationName("Eikthyrnir");
            _player.AddKnownLocationName("Eikthyrnir");
            // The repeated pass reveals nothing new, and the doubled biome and place add 1.5 and
            // 0.75 only once, for a total of 3.03.
            Assert.Equal(13 * 0.06f + 1.5f + 0.75f, World.Xp(_player, 15004), 4);

            World.Level(_player, 15004, 100f);
            Minimap wide = NewMap();
            wide.Explore(_player.transform.position, 100f);
            // At level 100 the same radius reveals 149 pixels on a fresh map instead of 13.
            Assert.Equal(149, wide.ExploredCount);
        }

        [Fact]
        public void Exploration_LeavesPassesAwayFromThePlayerAlone_AndCapsPixelXp()
        {
            World.Level(_player, 15004, 100f);
            Minimap map = NewMap();
            map.Explore(new Vector3(640f, 0f, 0f), 100f);
            // A pass 640 metres from the player keeps the base reveal of 13 despite level 100, and
            // pays no XP.
            Assert.Equal(13, map.ExploredCount);
            Assert.Equal(0f, World.Skill(_player, 15004).m_accumulator);

            World.Level(_player, 15004, 0f);
            map.Explore(_player.transform.position, 300f);
            // A radius-300 pass at level 0 reveals more pixels, but its pixel XP is held to 1.
            Assert.Equal(1f, World.Xp(_player, 15004), 4);
        }

        /// <summary>
        /// A null attacker gives a hit with no source, which the Fortitude checks weigh
        /// differently.
        /// </summary>
        private static HitData Hit(Character attacker, float slash = 0f, float fire = 0f, HitData.HitType type = HitData.HitType.EnemyHit)
        {
            HitData hit = new HitData { m_hitType = type };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void Fortitude_PaysForDamageTaken_AndItsLevelAddsArmour()
        {
            Character wolf = World.Spawn("Wolf", Vector3.zero, typeof(Character)).GetComponent<Character>();
            _player.RPC_Damage(0L, Hit(wolf, slash: 25f));
            // 25 slash from the wolf takes health from 100 to 75 and pays 0.016 per point, for 0.4
            // XP.
            Assert.Equal(75f, _player.GetHealth(), 3);
            Assert.Equal(25f * 0.016f, World.Xp(_player, 15005), 4);

            ItemDrop.ItemData helmet = World.Item("Helmet");
            helmet.m_shared.m_armor = 8f;
            helmet.m_equipped = true;
            _player.GetInventory().m_inventory.Add(helmet);
            World.Level(_player, 15005, 50f);
            // The equipped helmet gives 8 armour, and level 50 adds 5, for 13.
            Assert.Equal(8f + 5f, _player.GetBodyArmor(), 3);
        }

        [Fact]
        public void Fortitude_WeighsTheSourceAndElement_AndPaysNothingForFalls()
        {
            Character wolf = World.Spawn("Wolf", Vector3.zero, typeof(Character)).GetComponent<Character>();
            // A fall pays nothing even though it deals damage.
            _player.RPC_Damage(0L, Hit(null, slash: 10f, type: HitData.HitType.Fall));
            Assert.Equal(0f, World.Xp(_player, 15005));

            _player.RPC_Damage(0L, Hit(wolf, slash: 10f, fire: 10f));
            // 10 slash plus 10 fire from the wolf is weighted by 0.75: 20 × 0.016 × 0.75 = 0.24.
            Assert.Equal(20f * 0.016f * 0.75f, World.Xp(_player, 15005), 4);

            _player.RPC_Damage(0L, Hit(null, slash: 10f));
            // 10 slash with no attacker is weighted by 0.25 and adds 0.04, for a total of 0.28.
            Assert.Equal(20f * 0.016f * 0.75f + 10f * 0.016f * 0.25f, World.Xp(_player, 15005), 4);
        }

        /// <summary>The host walks the player one metre a frame, as the game's movement does.</summary>
        private void Walk(int frames, float metresPerFrame = 1f)
        {
            // A move direction is set so the player counts as moving while the position is shifted
            // by hand.
            _player.m_moveDir = new Vector3(1f, 0f, 0f);
            for (int i = 0; i < frames; i++)
            {
                // Each frame advances the clock by a quarter second before UpdateStats sees the
                // new position.
                Time.Step(0.25f);
                _player.transform.position = _player.transform.position + new Vector3(metresPerFrame, 0f, 0f);
                _player.UpdateStats(0.25f);
            }
        }

        [Fact]
        public void Hauling_PaysEveryFiveMetresUnderAHeavyLoad_AndItsLevelRaisesCarryWeight()
        {
            _player.GetInventory().AddItem(World.Item("Stone", weight: 240f));
            Walk(6);
            // 240 of 300 carry weight is a load of 0.8, scaled by 1/0.75. Six metres complete one
            // five-metre step: 5 × 0.04 × 1.0667 ≈ 0.213 XP.
            Assert.Equal(5f * 0.04f * (240f / 300f / 0.75f), World.Xp(_player, 15006), 4);

            World.Level(_player, 15006, 50f);
            // Level 50 raises the carry limit from 300 to 325.
            Assert.Equal(300f + 25f, _player.GetMaxCarryWeight(), 3);
        }

        [Fact]
        public void Hauling_PaysNothingForLightLoads_Teleports_OrStandingOnAShip()
        {
            _player.GetInventory().AddItem(World.Item("Stone", weight: 200f));
            // 200 of 300 is about 0.67, below the 0.75 load these checks treat as heavy, so eight
            // metres pay nothing.
            Walk(8);
            _player.GetInventory().AddItem(World.Item("Iron", weight: 40f));
            // At 240 the load is heavy, but six-metre jumps each frame count as teleports and pay
            // nothing.
            Walk(8, 6f);
            _player.m_standingOnShip = World.Spawn("Karve", Vector3.zero, typeof(Ship)).GetComponent<Ship>();
            Walk(8);
            // The single check covers all three walks together: light load, jumps and riding the
            // ship.
            Assert.Equal(0f, World.Xp(_player, 15006));
        }
    }
}
