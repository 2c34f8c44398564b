/*
 * Checks the mining and woodcutting bonuses by setting Pickaxes or WoodCutting levels and sending
 * hits through the game's hit and damage RPCs on rocks, veins, logs, destructibles and trees. It
 * then reads the targets' health, along with the stamina an Attack asks for. The Hit helper builds
 * a hit from the player carrying only the pickaxe, chop or slash damage a case needs. Negative
 * levels turn the bonuses into penalties. Ranged hits and switched-off settings leave the game's
 * numbers unchanged, and a felled tree grown from a sapling drops its seed.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PellaRen.Tests
{
    /// <summary>Mining and woodcutting bonuses on the game's own skills.</summary>
    [Collection("Plugin")]
    public sealed class GatheringTests
    {
        private readonly Player _player;
        public GatheringTests(PluginFixture fixture) { _player = World.Fresh(); }

        private HitData Hit(Skills.SkillType skill, float pickaxe = 0f, float chop = 0f, float slash = 0f)
        {
            HitData hit = new HitData { m_skill = skill };
            hit.m_damage.m_pickaxe = pickaxe;
            hit.m_damage.m_chop = chop;
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(_player);
            return hit;
        }

        [Fact]
        public void Mining_ScalesPickaxeDamage_GivesImprovisedHits_AndCheapensPickaxeSwings()
        {
            World.Level(_player, (int)Skills.SkillType.Pickaxes, 100f);
            MineRock rock = World.Spawn("Rock", Vector3.zero, typeof(MineRock)).GetComponent<MineRock>();
            rock.m_health = 100f;
            rock.RPC_Hit(0L, Hit(Skills.SkillType.Pickaxes, pickaxe: 20f), 0);
            // Pickaxes 100 scales 20 pickaxe damage to 25.
            Assert.Equal(75f, rock.m_health, 3);

            BesRuntime.Settings.ImprovisedMiningChanceAt100.Value = 1f;
            MineRock5 vein = World.Spawn("Vein", Vector3.zero, typeof(MineRock5)).GetComponent<MineRock5>();
            vein.RPC_Damage(0L, Hit(Skills.SkillType.Swords, slash: 30f), 1);
            // With the improvised chance at 1, a 30-slash sword hit still mines 5 from the vein's
            // area 1.
            Assert.Equal(20f - 5f, vein.m_areaHealth[1], 3);

            ItemDrop.ItemData pickaxe = World.Item("Pickaxe");
            pickaxe.m_shared.m_skillType = Skills.SkillType.Pickaxes;
            Attack swing = new Attack { m_character = _player, m_weapon = pickaxe, m_attackStamina = 10f };
            // At Pickaxes 100 a 10-stamina pickaxe swing costs 7.5.
            Assert.Equal(7.5f, swing.GetAttackStamina(), 3);
        }

        [Fact]
        public void Mining_RulesFollowTheLevelsSign_AndSkipRangedAndDisabledCases()
        {
            World.Level(_player, (int)Skills.SkillType.Pickaxes, -100f);
            Destructible stone = World.Spawn("Stone", Vector3.zero, typeof(Destructible)).GetComponent<Destructible>();
            stone.m_health = 100f;
            stone.RPC_Damage(0L, Hit(Skills.SkillType.Pickaxes, pickaxe: 20f));
            // At -100 the same 20 pickaxe damage drops to 15.
            Assert.Equal(85f, stone.m_health, 3);

            ItemDrop.ItemData pickaxe = World.Item("Pickaxe");
            pickaxe.m_shared.m_skillType = Skills.SkillType.Pickaxes;
            // The swing costs 12.5 here, against the 10 it costs once the reduction is switched
            // off below.
            Assert.Equal(12.5f, new Attack { m_character = _player, m_weapon = pickaxe }.GetAttackStamina(), 3);

            // Ranged hits never mine, and a switched-off layer leaves the game's numbers alone.
            World.Level(_player, (int)Skills.SkillType.Pickaxes, 100f);
            BesRuntime.Settings.ImprovisedMiningChanceAt100.Value = 1f;
            MineRock rock = World.Spawn("Rock", Vector3.zero, typeof(MineRock)).GetComponent<MineRock>();
            rock.RPC_Hit(0L, Hit(Skills.SkillType.Bows, slash: 30f), 0);
            BesRuntime.Settings.MiningBonusEnabled.Value = false;
            rock.RPC_Hit(0L, Hit(Skills.SkillType.Pickaxes, pickaxe: 4f), 0);
            // One health check covers two steps: the bow hit mines nothing, and with the mining
            // bonus off the 4 pickaxe damage is not scaled. The health of 16 therefore reflects
            // only that plain damage.
            Assert.Equal(16f, rock.m_health, 3);
            BesRuntime.Settings.PickaxeStaminaReductionEnabled.Value = false;
            Assert.Equal(10f, new Attack { m_character = _player, m_weapon = pickaxe }.GetAttackStamina(), 3);
        }

        [Fact]
        public void Woodcutting_ScalesChop_AddsVirtualChop_OnlyToTrees()
        {
            World.Level(_player, (int)Skills.SkillType.WoodCutting, 100f);
            TreeLog log = World.Spawn("Log", Vector3.zero, typeof(TreeLog)).GetComponent<TreeLog>();
            log.m_health = 100f;
            log.RPC_Damage(0L, Hit(Skills.SkillType.Axes, chop: 20f));
            // WoodCutting 100 scales 20 chop to 25, and a 50-slash sword hit then adds 6 as
            // virtual chop.
            Assert.Equal(75f, log.m_health, 3);
            log.RPC_Damage(0L, Hit(Skills.SkillType.Swords, slash: 50f));
            Assert.Equal(75f - 6f, log.m_health, 3);

            Destructible bush = World.Spawn("Bush", Vector3.zero, typeof(Destructible)).GetComponent<Destructible>();
            // A Destructible counts as a tree by its m_destructibleType, so the tree-typed bush
            // takes the 6 while the crate takes nothing.
            bush.m_destructibleType = DestructibleType.Tree;
            bush.m_health = 100f;
            bush.RPC_Damage(0L, Hit(Skills.SkillType.Swords, slash: 50f));
            Assert.Equal(94f, bush.m_health, 3);
            Destructible crate = World.Spawn("Crate", Vector3.zero, typeof(Destructible)).GetComponent<Destructible>();
            crate.m_health = 100f;
            crate.RPC_Damage(0L, Hit(Skills.SkillType.Swords, slash: 50f));
            Assert.Equal(100f, crate.m_health, 3);
        }

        [Fact]
        public void Woodcutting_AFelledSaplingTree_DropsItsSeed()
        {
            GameObject seed = new GameObject("BeechSeeds");
            seed.AddComponent<ItemDrop>();
            GameObject tree = World.Spawn("Beech1", Vector3.zero, typeof(TreeBase));
            GameObject sapling = World.Spawn("Beech_Sapling", Vector3.zero, typeof(Plant), typeof(Piece));
            sapling.GetComponent<Plant>().m_grownPrefabs = new[] { tree };
            sapling.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = seed.GetComponent<ItemDrop>() } };

            // A new scene: its ZNetScene wakes holding the prefabs.
            GameObject scene = new GameObject("_ZNetScene");
            // The scene object stays inactive until its prefabs are added, so the ZNetScene wakes
            // with the seed, tree and sapling already listed.
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { seed, tree, sapling });
            scene.SetActive(true);

            World.Level(_player, (int)Skills.SkillType.WoodCutting, 100f);
            TreeBase felled = Object.Instantiate(tree).GetComponent<TreeBase>();
            // At WoodCutting 100, felling the tree grown from the sapling drops one seed clone.
            felled.RPC_Damage(0L, Hit(Skills.SkillType.Axes, chop: 100f));
            Assert.Single(Resources.FindObjectsOfTypeAll<ItemDrop>(), d => d.name == "BeechSeeds(Clone)");

            // A tree felled by no one's skill gives nothing extra.
            World.Level(_player, (int)Skills.SkillType.WoodCutting, 0f);
            // At level 0 the second felled tree adds no seed, so a single clone remains.
            Object.Instantiate(tree).GetComponent<TreeBase>().RPC_Damage(0L, Hit(Skills.SkillType.Axes, chop: 100f));
            Assert.Single(Resources.FindObjectsOfTypeAll<ItemDrop>(), d => d.name == "BeechSeeds(Clone)");
        }
    }
}
