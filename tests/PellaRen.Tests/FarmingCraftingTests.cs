/*
 * Checks the farming, crafting, blacksmithing and cooking effects through the game's own pick,
 * craft and cook paths. The Drop, Bush, Bench and Clone helpers build item prefabs, berry bushes,
 * a crafting GUI holding one recipe, and inventory stacks. Each test sets levels and settings,
 * runs one game action, and asserts the resulting inventory counts, flags or hover text. Several
 * checks also read game data after the action, such as a recipe's bonus amount or a conversion's
 * cook time, to confirm that the effects leave those values as they were.
 */
using UnityEngine;
using Xunit;

namespace PellaRen.Tests
{
    /// <summary>Farming and foraging, crafting and cooking.</summary>
    [Collection("Plugin")]
    public sealed class FarmingCraftingTests
    {
        private readonly Player _player;
        public FarmingCraftingTests(PluginFixture fixture) { _player = World.Fresh(); }

        private static ItemDrop Drop(string name, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
            drop.m_itemData = World.Item(name);
            // Stack size and item type are chosen per call, because the crafting test contrasts a
            // stackable product with a single weapon.
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_shared.m_itemType = type;
            return drop;
        }

        private static Pickable Bush(Vector3 at, ItemDrop berries, float respawnMinutes = 60f)
        {
            Pickable bush = World.Spawn("RaspberryBush", at, typeof(Collider), typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>();
            bush.m_itemPrefab = berries;
            // Each pick raises Farming, which ties the bush to the Farming effects.
            bush.m_pickRaiseSkill = Skills.SkillType.Farming;
            bush.m_respawnTimeMinutes = respawnMinutes;
            return bush;
        }

        [Fact]
        public void Farming_BonusHarvest_AreaHarvestAtTheUnlock_AndTimesInHoverText()
        {
            ItemDrop berries = Drop("Raspberries");
            World.Level(_player, (int)Skills.SkillType.Farming, 100f);
            BesRuntime.Settings.FarmingBonusHarvestChanceAt100.Value = 1f;
            // These bushes sit at x 500, well away from the other farming test's bushes at x -500.
            Vector3 here = new Vector3(500f, 0f, 0f);
            Pickable first = Bush(here, berries);
            Pickable near = Bush(here + new Vector3(3f, 0f, 0f), berries);
            Pickable far = Bush(here + new Vector3(9f, 0f, 0f), berries);

            // At level 100 the pick also harvests the bush 3 units away but not the one 9 away.
            // With a bonus chance of 1, the two picked bushes give 4 berries in all, and the
            // game's own m_maxLevelBonusChance stays 0.
            Assert.True(first.Interact(_player, false, false));
            Assert.True(near.m_picked);
            Assert.False(far.m_picked);
            Assert.Equal(4, _player.GetInventory().CountItems("Raspberries"));
            Assert.Equal(0f, first.m_maxLevelBonusChance);

            // Half of the 60-minute respawn time has passed, so the hover text shows 30m 0s left.
            ZNet.instance.m_time = ZNet.instance.m_time.AddMinutes(30);
            Assert.EndsWith("\nRespawns in 30m 0s", first.GetHoverText());
            Plant plant = World.Spawn("sapling_carrot", here, typeof(Plant)).GetComponent<Plant>();
            plant.m_timeSincePlanted = 1000d;
            // 33m 20s is 2000 seconds of growth still to go after 1000 seconds have passed.
            Assert.EndsWith("\nGrown in 33m 20s", plant.GetHoverText());
        }

        [Fact]
        public void Farming_BelowTheUnlockLevels_KeepsTheGamesHarvestAndHoverText()
        {
            ItemDrop berries = Drop("Blueberries");
            World.Level(_player, (int)Skills.SkillType.Farming, 10f);
            BesRuntime.Settings.FarmingBonusHarvestChanceAt100.Value = 0f;
            Vector3 here = new Vector3(-500f, 0f, 0f);
            Pickable first = Bush(here, berries);
            Pickable near = Bush(here + new Vector3(1f, 0f, 0f), berries);
            // At level 10 with no bonus chance, the second interact on the already picked bush
            // fails. The bush 1 unit away is left alone, one berry is gained, and neither hover
            // text shows a timer.
            Assert.True(first.Interact(_player, false, false));
            Assert.False(first.Interact(_player, false, false));
            Assert.False(near.m_picked);
            Assert.Equal(1, _player.GetInventory().CountItems("Blueberries"));
            Assert.DoesNotContain("Respawns", first.GetHoverText());
            Assert.DoesNotContain("Grown", World.Spawn("sapling_turnip", here, typeof(Plant)).GetComponent<Plant>().GetHoverText());
        }

        private InventoryGui Bench(Recipe recipe)
        {
            InventoryGui gui = World.Spawn("InventoryGui", Vector3.zero, typeof(InventoryGui)).GetComponent<InventoryGui>();
            gui.m_craftRecipe = recipe;
            return gui;
        }

        [Fact]
        public void Crafting_ExtraYieldOnlyForStackedBatches_AndMaterialMasteryRefunds()
        {
            ItemDrop wood = Drop("Wood");
            Recipe arrows = new Recipe { m_item = Drop("ArrowWood", 100, ItemDrop.ItemData.ItemType.Ammo), m_amount = 20, m_craftBonusChance = 1f, m_craftBonusAmount = 5 };
            arrows.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 8 } };
            Recipe club = new Recipe { m_item = Drop("Club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon), m_amount = 1, m_craftBonusChance = 1f, m_craftBonusAmount = 5 };
            // 120 wood covers the 8 taken by the arrows and leaves 112 before the beams.
            _player.GetInventory().AddItem(Clone(wood, 120));

            Bench(arrows).DoCrafting(_player);
            // The 20-arrow batch yields 21 even though the recipe's bonus chance is 1 and its
            // bonus amount 5. The bonus amount still reads 5 after crafting, and the unstackable
            // club yields only 1.
            Assert.Equal(21, _player.GetInventory().CountItems("ArrowWood"));
            Assert.Equal(5, arrows.m_craftBonusAmount);
            Bench(club).DoCrafting(_player);
            Assert.Equal(1, _player.GetInventory().CountItems("Club"));

            BesRuntime.Settings.MaterialMasteryEnabled.Value = true;
            BesRuntime.Settings.MaterialMasteryMaxChanceAt100.Value = 0.5f;
            World.Level(_player, (int)Skills.SkillType.Crafting, 100f);
            Recipe beams = new Recipe { m_item = Drop("Beam"), m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 100 } } };
            // A fixed seed makes the Material Mastery roll repeatable. With a 0.5 chance at
            // Crafting 100, the 100-wood beam refunds 10, so wood ends at 112 - 100 + 10.
            Random.InitState(3);
            Bench(beams).DoCrafting(_player);
            Assert.Equal(112 - 100 + 10, _player.GetInventory().CountItems("Wood"));
        }

        private static ItemDrop.ItemData Clone(ItemDrop drop, int stack)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        [Fact]
        public void Blacksmithing_SavesMaterialOnNewGear_AndGivesGearXp()
        {
            ItemDrop iron = Drop("Iron");
            ItemDrop wood = Drop("Wood");
            Recipe sword = new Recipe { m_item = Drop("SwordIron", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon) };
            sword.m_resources = new[] { new Piece.Requirement { m_resItem = iron, m_amount = 20 }, new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
            // The player holds exactly the 20 iron and 2 wood the sword recipe lists.
            _player.GetInventory().AddItem(Clone(iron, 20));
            _player.GetInventory().AddItem(Clone(wood, 2));

            World.Level(_player, (int)Skills.SkillType.Crafting, 25f);
            InventoryGui gui = Bench(sword);
            // UpdateRecipe computes m_canCraft before the craft button is pressed.
            gui.UpdateRecipe(_player, 0f);
            Assert.True(gui.m_canCraft);
            gui.OnCraftPressed();
            // At Crafting 25 one of the 20 iron is saved but none of the 2 wood, and the new gear
            // gives 2 Crafting XP.
            Assert.Equal(1, _player.GetInventory().CountItems("Iron"));
            Assert.Equal(0, _player.GetInventory().CountItems("Wood"));
            Assert.Equal(1, _player.GetInventory().CountItems("SwordIron"));
            Assert.Equal(2f, World.Skill(_player, (int)Skills.SkillType.Crafting).m_accumulator, 4);
            // Outside a craft the recipe costs what it says.
            Assert.Equal(20, sword.m_resources[0].GetAmount(1));

            // After that craft only 1 iron and no wood are left, so at level 24 the recipe cannot
            // be crafted.
            World.Level(_player, (int)Skills.SkillType.Crafting, 24f);
            gui.UpdateRecipe(_player, 0f);
            Assert.False(gui.m_canCraft);
            // CalculateSavings takes per-resource amounts and a level. 19 and 2 at level 25 save
            // nothing, while 16, 8, 8 and 1 at level 100 save 2, 1, 1 and 0.
            Assert.Equal(new[] { 0, 0 }, BlacksmithingCrafting.CalculateSavings(new[] { 19, 2 }, 25f));
            Assert.Equal(new[] { 2, 1, 1, 0 }, BlacksmithingCrafting.CalculateSavings(new[] { 16, 8, 8, 1 }, 100f));
        }

        [Fact]
        public void KitchenMastery_CooksSoonerAndBurnsLater_ForASkilledCook()
        {
            CookingStation.ItemConversion meat = new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat") };
            // Two raw meat, one for each grill's Interact.
            _player.GetInventory().AddItem(Clone(meat.m_from, 2));
            CookingStation untrained = World.Spawn("Grill", Vector3.zero, typeof(CookingStation)).GetComponent<CookingStation>();
            untrained.m_conversion.Add(meat);
            untrained.Interact(_player, false, false);

            World.Skill(_player, (int)Skills.SkillType.Cooking).m_level = 100f;
            // The Cooking level is written straight into the skill, so its cached level is
            // invalidated before the trained grill reads it.
            SkillRuntime.InvalidateLevelCache(Skills.SkillType.Cooking);
            CookingStation trained = World.Spawn("Grill", Vector3.zero, typeof(CookingStation)).GetComponent<CookingStation>();
            trained.m_conversion.Add(meat);
            trained.Interact(_player, false, false);

            int doneAt = 0, burntAt = 0, plainDoneAt = 0, plainBurntAt = 0;
            // For each second, the loop records the first time each grill's slot reaches Done or
            // Burnt.
            for (int second = 1; second <= 25; second++)
            {
                Time.Step(1f);
                if (doneAt == 0 && trained.m_slots[0].m_status == CookingStation.Status.Done) doneAt = second;
                if (burntAt == 0 && trained.m_slots[0].m_status == CookingStation.Status.Burnt) burntAt = second;
                if (plainDoneAt == 0 && untrained.m_slots[0].m_status == CookingStation.Status.Done) plainDoneAt = second;
                if (plainBurntAt == 0 && untrained.m_slots[0].m_status == CookingStation.Status.Burnt) plainBurntAt = second;
            }
            Assert.Equal((10, 20), (plainDoneAt, plainBurntAt));
            // Untrained, the meat is done at 10 s and burnt at 20 s. At Cooking 100 it is done a
            // second sooner and burns a second later, while the conversion's m_cookTime still
            // reads 10.
            Assert.Equal((9, 21), (doneAt, burntAt));
            Assert.Equal(10f, meat.m_cookTime);
        }
    }
}
