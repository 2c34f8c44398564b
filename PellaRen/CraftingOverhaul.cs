/*
 * Changes crafting through a prefix, postfix and finalizer on InventoryGui.DoCrafting that pass
 * one CraftState between them. The prefix can override the recipe's bonus-yield fields for the
 * duration of the craft. When material mastery is enabled and a chance roll succeeds, it also
 * plans a refund of the dominant ingredient and counts how much of it the player holds. The
 * postfix restores the recipe, recounts that material, and refunds no more than was actually
 * consumed. The finalizer restores the recipe on exceptions as well. Recipe fields and the
 * single-ItemData Inventory.AddItem overload are found by reflection and cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PellaRen;

internal static class CraftingOverhaul
{
    /// <summary>
    /// Holds the recipe values to restore and the refund plan. The default value means nothing to
    /// restore and nothing to refund.
    /// </summary>
    private struct CraftState
    {
        internal Recipe Recipe;
        internal FieldInfo BonusChanceField;
        internal FieldInfo BonusAmountField;
        internal object OldChance;
        internal object OldAmount;
        internal ItemDrop RefundItem;
        internal int RefundAmount;
        internal bool Refund;
        internal Player RefundPlayer;
        internal Inventory RefundInventory;
        internal int MaterialCountBefore;
    }

    private struct RecipeBonusFields
    {
        internal FieldInfo Chance;
        internal FieldInfo Amount;
    }

    /// <summary>
    /// Keyed by the recipe's runtime type. Null field lookups are cached too, so a missing field is
    /// searched for only once.
    /// </summary>
    private static readonly Dictionary<Type, RecipeBonusFields> RecipeFieldCache =
        new Dictionary<Type, RecipeBonusFields>();

    private static RecipeBonusFields GetRecipeBonusFields(Type recipeType)
    {
        if (recipeType == null)
        {
            return default;
        }

        if (RecipeFieldCache.TryGetValue(recipeType, out RecipeBonusFields fields))
        {
            return fields;
        }

        fields = new RecipeBonusFields
        {
            Chance = recipeType.GetField("m_craftBonusChance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            Amount = recipeType.GetField("m_craftBonusAmount", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        };
        RecipeFieldCache[recipeType] = fields;
        return fields;
    }

    private static MethodInfo s_inventoryAddItemData;
    /// <summary>
    /// Set after the first search even when no overload is found, so a failed lookup is not
    /// repeated.
    /// </summary>
    private static bool s_inventoryAddItemResolved;

    private static MethodInfo ResolveInventoryAddItemData()
    {
        if (s_inventoryAddItemResolved)
        {
            return s_inventoryAddItemData;
        }

        s_inventoryAddItemResolved = true;
        MethodInfo[] methods = typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        for (int i = 0; i < methods.Length; i++)
        {
            MethodInfo candidate = methods[i];
            if (candidate == null || candidate.Name != nameof(Inventory.AddItem))
            {
                continue;
            }

            ParameterInfo[] parameters = candidate.GetParameters();
            // Picks the AddItem overload that takes exactly one ItemData argument.
            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(ItemDrop.ItemData))
            {
                s_inventoryAddItemData = candidate;
                break;
            }
        }
        return s_inventoryAddItemData;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static class InventoryGui_DoCrafting_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance, out CraftState __state)
        {
            __state = default;
            if (__instance == null)
            {
                return;
            }

            Recipe recipe = __instance.m_craftRecipe;
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null)
            {
                return;
            }

            __state.Recipe = recipe;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (settings == null)
            {
                return;
            }

            // Bonus yield is allowed only when the recipe makes at least 2 items and the result
            // stacks. Otherwise the chance is set to 0. An eligible recipe gets a bonus amount of
            // 1 and an ineligible one gets 0. The original values are saved before either write so
            // Restore can put them back.
            if (settings.CraftingExtraYieldEligibilityFix.Value)
            {
                ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
                bool eligible = recipe.m_amount >= 2 && shared.m_maxStackSize > 1;
                RecipeBonusFields bonusFields = GetRecipeBonusFields(recipe.GetType());
                FieldInfo bonusChance = bonusFields.Chance;
                FieldInfo bonusAmount = bonusFields.Amount;
                if (bonusChance != null)
                {
                    __state.BonusChanceField = bonusChance;
                    __state.OldChance = bonusChance.GetValue(recipe);
                    if (!eligible) SetNumeric(bonusChance, recipe, 0f);
                }
                if (bonusAmount != null)
                {
                    __state.BonusAmountField = bonusAmount;
                    __state.OldAmount = bonusAmount.GetValue(recipe);
                    if (eligible) SetNumeric(bonusAmount, recipe, 1f);
                    else SetNumeric(bonusAmount, recipe, 0f);
                }
            }

            if (!settings.MaterialMasteryEnabled.Value || Player.m_localPlayer == null || recipe.m_resources == null)
            {
                return;
            }

            // Crafts that the blacksmithing discount already covers get no material refund.
            if (BlacksmithingCrafting.IsDiscountedCraft(__instance, Player.m_localPlayer))
            {
                return;
            }

            {
            Piece.Requirement best = null;
            int bestReq = 0, bestStack = 0;
            bool ambiguous = false;
            // Chooses the stackable requirement with the largest amount, using the larger stack
            // size to break ties. If two requirements tie on both, the result is ambiguous and
            // nothing is refunded. A new best clears an earlier tie.
            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                Piece.Requirement req = recipe.m_resources[i];
                if (req == null || req.m_resItem == null) continue;
                int reqAmt = req.m_amount;
                ItemDrop d = req.m_resItem.GetComponent<ItemDrop>();
                int stackLimit = (d != null && d.m_itemData != null && d.m_itemData.m_shared != null) ? d.m_itemData.m_shared.m_maxStackSize : 1;
                if (reqAmt < settings.MaterialMasteryMinimumRequirement.Value || stackLimit <= 1) continue;
                if (reqAmt > bestReq || (reqAmt == bestReq && stackLimit > bestStack))
                { best = req; bestReq = reqAmt; bestStack = stackLimit; ambiguous = false; }
                else if (reqAmt == bestReq && stackLimit == bestStack) ambiguous = true;
            }
            if (best != null && !ambiguous)
            {
                float skill = SkillRuntime.PositiveFactor(Player.m_localPlayer, Skills.SkillType.Crafting);
                float reqFactor = Mathf.Clamp01(bestReq / 100f);
                // For example, a max chance of 0.5, a crafting factor of 0.6 and 20 required items
                // (clamped 20/100 = 0.2) give a 0.06 chance.
                float chance = settings.MaterialMasteryMaxChanceAt100.Value * skill * reqFactor;
                if (UnityEngine.Random.value < chance)
                {
                    __state.RefundItem = best.m_resItem;
                    // Uses integer division: 20 required gives 2 saved, capped by the config. A
                    // requirement of 9 gives 0, which disables the refund.
                    __state.RefundAmount = Mathf.Min(settings.MaterialMasteryMaxSaved.Value, bestReq / 10);
                    __state.RefundPlayer = Player.m_localPlayer;
                    __state.RefundInventory = __state.RefundPlayer.GetInventory();
                    // Counted before the craft runs, so the postfix can measure how much was
                    // really used.
                    __state.MaterialCountBefore = CountMaterial(__state.RefundInventory, best.m_resItem);
                    __state.Refund = __state.RefundAmount > 0 && __state.MaterialCountBefore >= 0;
                }
            }
            }
        }

        [HarmonyPostfix]
        private static void Postfix(ref CraftState __state)
        {
            // The recipe is restored before any refund logic, whatever happens next.
            Restore(ref __state);
            // No refund if the local player changed during the craft.
            if (!__state.Refund || __state.RefundPlayer == null || __state.RefundPlayer != Player.m_localPlayer)
            {
                return;
            }

            int after = CountMaterial(__state.RefundInventory, __state.RefundItem);
            if (after < 0)
            {
                return;
            }
            // If nothing was consumed, for example because the craft did not happen, nothing is
            // refunded. The refund never exceeds the amount used.
            int materialConsumed = __state.MaterialCountBefore - after;
            if (materialConsumed > 0)
            {
                TryRefund(__state.RefundPlayer, __state.RefundItem, Mathf.Min(materialConsumed, __state.RefundAmount));
            }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(ref CraftState __state, Exception __exception)
        {
            Restore(ref __state);
            return __exception;
        }
    }

    private static void Restore(ref CraftState s)
    {
        try
        {
            if (s.Recipe != null && s.BonusChanceField != null) s.BonusChanceField.SetValue(s.Recipe, s.OldChance);
            if (s.Recipe != null && s.BonusAmountField != null) s.BonusAmountField.SetValue(s.Recipe, s.OldAmount);
        }
        catch
        {
            // Restoring a temporary recipe override must never disrupt vanilla crafting.
        }
        // Clearing the handles makes a later Restore on the same state do nothing.
        s.BonusChanceField = null;
        s.BonusAmountField = null;
    }

    private static void SetNumeric(FieldInfo f, object target, float v)
    {
        // Writes float and int fields and rounds for int. A field of any other type is left as it
        // was.
        if (f.FieldType == typeof(float)) f.SetValue(target, v);
        else if (f.FieldType == typeof(int)) f.SetValue(target, Mathf.RoundToInt(v));
    }

    private static int CountMaterial(Inventory inventory, ItemDrop ingredient)
    {
        // Returns -1 when counting is not possible, and callers treat that as "skip refund".
        if (inventory == null || ingredient == null || ingredient.m_itemData == null || ingredient.m_itemData.m_shared == null || inventory.m_inventory == null) return -1;
        string dropPrefabName = ingredient.gameObject.name;
        string sharedName = ingredient.m_itemData.m_shared.m_name;
        int total = 0;
        foreach (ItemDrop.ItemData owned in inventory.m_inventory)
        {
            if (owned == null || owned.m_shared == null || owned.m_stack <= 0) continue;
            // Items that have a drop prefab are matched by prefab name. Items without one are
            // matched by their shared display name.
            if (owned.m_dropPrefab != null)
            {
                if (owned.m_dropPrefab.name != dropPrefabName) continue;
            }
            else if (owned.m_shared.m_name != sharedName) continue;
            total += owned.m_stack;
        }
        return total;
    }

    private static void TryRefund(Player p, ItemDrop drop, int amount)
    {
        if (p == null || drop == null || drop.m_itemData == null || amount <= 0) return;
        try
        {
            // Adds a cloned ItemData sized to the refund amount. Failures are only logged, and
            // only when compatibility logging is on.
            ItemDrop.ItemData cloned = drop.m_itemData.Clone();
            cloned.m_stack = amount;
            Inventory inventory = p.GetInventory();
            MethodInfo addItem = ResolveInventoryAddItemData();
            if (inventory != null && addItem != null) addItem.Invoke(inventory, new object[] { cloned });
        }
        catch (Exception ex)
        {
            if (BesRuntime.Settings != null && BesRuntime.Settings.LogCompatibility.Value && BesRuntime.Log != null)
                BesRuntime.Log.LogWarning($"[BES MaterialMastery] Refund failed: {ex.Message}");
        }
    }
}
