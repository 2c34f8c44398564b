/*
 * Cuts material counts and scales skill experience for ordinary gear crafts at the local player's
 * crafting screen. Prefixes on InventoryGui.UpdateRecipe, OnCraftPressed and DoCrafting each call
 * Enter. Enter pushes a Scope onto a per-thread stack holding the recipe's requirement array,
 * per-slot savings from the level tier, and an experience multiplier, and the matching postfix or
 * finalizer pops it. While a scope is current, the Requirement.GetAmount postfix subtracts the
 * saving for the requirement found by reference, and the RaiseSkill prefix multiplies the factor
 * for BlacksmithingSkill. Calls made outside any scope are left untouched.
 */
using System;
using HarmonyLib;

namespace PellaRen
{
    internal static class BlacksmithingCrafting
    {
        /// <summary>
        /// Skill whose level picks the tier; the RaiseSkill prefix also compares against this value
        /// to decide which experience to scale.
        /// </summary>
        private const Skills.SkillType BlacksmithingSkill=(Skills.SkillType)107;

        internal enum GearCategory
        {
            Other,
            Ammunition,
            Cape,
            Armor,
            Shield,
            OneHanded,
            Ranged,
            TwoHanded
        }

        /// <summary>
        /// One row of the level table: Minimum is both the smallest amount a requirement needs to
        /// be discounted and the divisor for its saving. Materials caps how many requirements get a
        /// saving, PerMaterial caps each saving, and Total caps their sum.
        /// </summary>
        private struct Tier
        {
            internal readonly int Minimum;
            internal readonly int Materials;
            internal readonly int PerMaterial;
            internal readonly int Total;

            internal Tier(int min,int materials,int perMaterial,int total)
            {
                Minimum=min;
                Materials=materials;
                PerMaterial=perMaterial;
                Total=total;
            }
        }

        /// <summary>
        /// Entry of a per-thread stack linked by Previous. Requirements and Savings are set
        /// together and index-aligned, since Savings is built from the same array's length; both
        /// stay null when no discount applies. The multiplier stays 1 except inside DoCrafting.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            internal Scope Previous;
            internal Piece.Requirement[] Requirements;
            internal int[] Savings;
            internal float ExperienceMultiplier=1f;
            private bool _disposed;

            /// <summary>
            /// Can be called more than once, since the postfix and finalizer may both run on one
            /// scope. It pops only if this scope is still the top; a scope disposed while a newer
            /// one is current leaves s_scope alone.
            /// </summary>
            public void Dispose()
            {
                if(_disposed)
                    return;
                _disposed=true;
                if(ReferenceEquals(s_scope,this))
                    s_scope=Previous;
            }
        }

        /// <summary>
        /// Each thread has its own chain, so GetAmount or RaiseSkill calls on another thread see
        /// null and are not changed.
        /// </summary>
        [ThreadStatic]
        private static Scope s_scope;

        /// <summary>
        /// Matches on the item type's enum name. Any type not listed, and any missing recipe, item
        /// or shared data, gives Other, which IsNormalGearCraft rejects.
        /// </summary>
        internal static GearCategory Classify(Recipe recipe)
        {
            if(recipe==null||recipe.m_item==null||recipe.m_item.m_itemData==null||recipe.m_item.m_itemData.m_shared==null)
                return GearCategory.Other;
            string type=recipe.m_item.m_itemData.m_shared.m_itemType.ToString();
            switch(type)
            {
                case "Ammo":
                case "AmmoNonEquip":
                    return GearCategory.Ammunition;
                case "Shoulder":
                    return GearCategory.Cape;
                case "Helmet":
                case "Chest":
                case "Legs":
                    return GearCategory.Armor;
                case "Shield":
                    return GearCategory.Shield;
                case "OneHandedWeapon":
                    return GearCategory.OneHanded;
                case "Bow":
                    return GearCategory.Ranged;
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                    return GearCategory.TwoHanded;
                default:
                    return GearCategory.Other;
            }
        }

        /// <summary>
        /// Thresholds are checked from the highest down, so the first match wins; at level 70 the
        /// 65 row gives Tier(12,2,1,2). Below 25 the tier has no materials and an unreachable
        /// minimum, so nothing is saved.
        /// </summary>
        private static Tier GetTier(float level)
        {
            if(level>=100f)
                return new Tier(8,4,2,4);
            if(level>=85f)
                return new Tier(8,3,2,3);
            if(level>=75f)
                return new Tier(10,2,2,3);
            if(level>=65f)
                return new Tier(12,2,1,2);
            if(level>=55f)
                return new Tier(14,2,1,2);
            if(level>=45f)
                return new Tier(16,1,1,1);
            if(level>=35f)
                return new Tier(18,1,1,1);
            if(level>=25f)
                return new Tier(20,1,1,1);
            return new Tier(int.MaxValue,0,0,0);
        }

        /// <summary>
        /// Returns one saving per input slot, all zero when the tier or the array is empty; a null
        /// array gives null.
        /// </summary>
        internal static int[] CalculateSavings(int[] amounts,float level)
        {
            if(amounts==null)
                return null;
            int count=amounts.Length;
            int[] savings=new int[count];
            Tier tier=GetTier(level);
            if(tier.Materials==0||count==0)
                return savings;

            // Insertion sort of indices by amount, largest first; the strict comparison keeps
            // equal amounts in their original order.
            int[] order=new int[count];
            for(int i=0;i<count;i++)
            {
                int n=i;
                while(n>0&&amounts[order[n-1]]<amounts[i])
                {
                    order[n]=order[n-1];
                    n--;
                }
                order[n]=i;
            }

            // Largest amounts are served first until Materials requirements have a saving or Total
            // is spent. Example at level 70, Tier(12,2,1,2), amounts {20,5,12}: the order is
            // 0,2,1. Slot 0 saves min(20/12=1,1,2)=1 and slot 2 saves min(1,1,1)=1, which spends
            // Total, so the result is {1,0,1}.
            int remaining=tier.Total;
            int used=0;
            for(int sorted=0;sorted<count&&used<tier.Materials&&remaining>0;sorted++)
            {
                int index=order[sorted];
                int amount=amounts[index];
                // Skipped slots don't count toward Materials, and amounts of 1 are never cut.
                if(amount<tier.Minimum||amount<=1)
                    continue;
                int save=Math.Min(amount/tier.Minimum,Math.Min(tier.PerMaterial,remaining));
                // Keeps at least one of every requirement. With level 100, Tier(8,4,2,4), an
                // amount of 16 saves 2 and an amount of 9 saves 1.
                save=Math.Min(save,amount-1);
                if(save<=0)
                    continue;
                savings[index]=save;
                remaining-=save;
                used++;
            }
            return savings;
        }

        /// <summary>
        /// True only for a fresh craft (no upgrade item selected) by the local player, of a recipe
        /// that needs all its ingredients, can be crafted outright and classifies as gear. cfg is
        /// only checked for null here.
        /// </summary>
        private static bool IsNormalGearCraft(InventoryGui gui,Player player,ExtraSkillsConfig cfg)
        {
            if(gui==null||player==null||player!=Player.m_localPlayer||cfg==null||gui.m_craftRecipe==null)
                return false;
            if(gui.m_craftUpgradeItem!=null)
                return false;
            Recipe recipe=gui.m_craftRecipe;
            if(recipe.m_requireOnlyOneIngredient||recipe.m_noCraftOnlyUpgrade)
                return false;
            return Classify(recipe)!=GearCategory.Other;
        }

        /// <summary>
        /// Runs the same checks and savings as Enter without pushing a scope, and reports whether
        /// at least one slot would be reduced.
        /// </summary>
        internal static bool IsDiscountedCraft(InventoryGui gui,Player player)
        {
            ExtraSkillsConfig cfg=BesRuntime.Settings;
            if(cfg==null||!cfg.BlacksmithingEnabled.Value||!IsNormalGearCraft(gui,player,cfg))
                return false;
            float level=SkillRuntime.GetLevel(player,BlacksmithingSkill,true);
            if(level<25f)
                return false;
            int[] savings=GetSavings(gui.m_craftRecipe,level);
            if(savings==null)
                return false;
            foreach(int save in savings)
                if(save>0)
                    return true;
            return false;
        }

        /// <summary>
        /// Builds amounts index-aligned with m_resources, so a saving at index i belongs to
        /// m_resources[i]. Null entries, entries without an item and upgrade-only resources count
        /// as 0, which is below every tier minimum, so they never get a saving; negative amounts
        /// are clamped to 0.
        /// </summary>
        private static int[] GetSavings(Recipe recipe,float level)
        {
            if(recipe==null||recipe.m_resources==null)
                return null;
            Piece.Requirement[] resources=recipe.m_resources;
            int[] amounts=new int[resources.Length];
            for(int i=0;i<resources.Length;i++)
            {
                Piece.Requirement requirement=resources[i];
                amounts[i]=requirement!=null&&requirement.m_resItem!=null&&!requirement.m_upgraderResource?Math.Max(0,requirement.m_amount):0;
            }
            return CalculateSavings(amounts,level);
        }

        /// <summary>
        /// Falls back to 1 when gear experience is disabled or the category has no setting.
        /// </summary>
        private static float GetExperienceMultiplier(GearCategory category,ExtraSkillsConfig cfg)
        {
            if(cfg==null||!cfg.GearCraftingXpEnabled.Value)
                return 1f;
            switch(category)
            {
                case GearCategory.Ammunition:
                    return cfg.GearXpAmmunition.Value;
                case GearCategory.Cape:
                    return cfg.GearXpCape.Value;
                case GearCategory.Armor:
                    return cfg.GearXpArmor.Value;
                case GearCategory.Shield:
                    return cfg.GearXpShield.Value;
                case GearCategory.OneHanded:
                    return cfg.GearXpOneHanded.Value;
                case GearCategory.Ranged:
                    return cfg.GearXpRanged.Value;
                case GearCategory.TwoHanded:
                    return cfg.GearXpTwoHanded.Value;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// The scope is pushed before any check, so each prefix always hands its postfix or
        /// finalizer something to pop, even when nothing is changed.
        /// </summary>
        private static Scope Enter(InventoryGui gui,bool isCraftExecution=false)
        {
            Scope scope=new Scope{Previous=s_scope};
            s_scope=scope;

            Player player=Player.m_localPlayer;
            ExtraSkillsConfig cfg=BesRuntime.Settings;
            if(!IsNormalGearCraft(gui,player,cfg))
                return scope;
            Recipe recipe=gui.m_craftRecipe;
            GearCategory category=Classify(recipe);
            // Only DoCrafting asks for the category multiplier. It is set before the discount
            // checks, so it applies even with the discount turned off or the level under 25.
            scope.ExperienceMultiplier=isCraftExecution?GetExperienceMultiplier(category,cfg):1f;
            if(!cfg.BlacksmithingEnabled.Value)
                return scope;
            float level=SkillRuntime.GetLevel(player,BlacksmithingSkill,true);
            if(level<25f)
                return scope;
            int[] savings=GetSavings(recipe,level);
            if(savings==null)
                return scope;
            // Stores the recipe's own array, whose element references the GetAmount postfix
            // compares against.
            scope.Requirements=recipe.m_resources;
            scope.Savings=savings;
            return scope;
        }

        /// <summary>
        /// Keeps a scope open for the whole of UpdateRecipe, so GetAmount calls made inside it see
        /// the savings.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.UpdateRecipe))]
        private static class UpdateRecipeScope
        {
            [HarmonyPrefix]
            private static void Prefix(InventoryGui __instance,out Scope __state)
            {
                __state=Enter(__instance);
            }

            [HarmonyPostfix]
            private static void Postfix(Scope __state)
            {
                if(__state!=null)
                    __state.Dispose();
            }

            /// <summary>
            /// Harmony runs this after the postfix as well, so Dispose may be called twice.
            /// Returning the caught exception rethrows it unchanged, and on a normal return it is
            /// null.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Scope __state,Exception __exception)
            {
                if(__state!=null)
                    __state.Dispose();
                return __exception;
            }
        }

        /// <summary>
        /// Same scope handling as for UpdateRecipe, around OnCraftPressed, with no experience
        /// multiplier.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.OnCraftPressed))]
        private static class OnCraftPressedScope
        {
            [HarmonyPrefix]
            private static void Prefix(InventoryGui __instance,out Scope __state)
            {
                __state=Enter(__instance);
            }

            [HarmonyPostfix]
            private static void Postfix(Scope __state)
            {
                if(__state!=null)
                    __state.Dispose();
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Scope __state,Exception __exception)
            {
                if(__state!=null)
                    __state.Dispose();
                return __exception;
            }
        }
    /// <summary>
    /// The only scope opened with isCraftExecution, so experience granted during DoCrafting is
    /// scaled by the gear category.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.DoCrafting))]
        private static class DoCraftingScope
        {
            [HarmonyPrefix]
            private static void Prefix(InventoryGui __instance,out Scope __state)
            {
                __state=Enter(__instance,isCraftExecution:true);
            }

            [HarmonyPostfix]
            private static void Postfix(Scope __state)
            {
                if(__state!=null)
                    __state.Dispose();
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Scope __state,Exception __exception)
            {
                if(__state!=null)
                    __state.Dispose();
                return __exception;
            }
        }

        /// <summary>
        /// Priority.Last lets other postfixes adjust the amount first, and the saving is taken from
        /// their result.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement),nameof(Piece.Requirement.GetAmount))]
        private static class RequirementGetAmountPatch
        {
            [HarmonyPostfix,HarmonyPriority(Priority.Last)]
            private static void Postfix(Piece.Requirement __instance,int __0,ref int __result)
            {
                Scope scope=s_scope;
                // Only a first argument equal to 1 is adjusted; other values, and results of 0 or
                // 1, pass through. A requirement that isn't in the current recipe's array is also
                // left alone.
                if(scope==null||scope.Requirements==null||__instance==null||__0!=1||__result<=1)
                    return;
                for(int i=0;i<scope.Requirements.Length;i++)
                {
                    if(!ReferenceEquals(scope.Requirements[i],__instance))
                        continue;
                    // Never drops below 1; for example, a result of 20 with a saving of 1 becomes
                    // 19.
                    __result=Math.Max(1,__result-scope.Savings[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// Multiplies the factor passed to RaiseSkill for BlacksmithingSkill while a scope is open.
        /// The multiplier is 1 except inside DoCrafting, and factors of zero or less are not
        /// touched.
        /// </summary>
        [HarmonyPatch(typeof(Skills),nameof(Skills.RaiseSkill))]
        private static class GearCraftingXpPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Skills.SkillType skillType,ref float factor)
            {
                Scope scope=s_scope;
                if(scope==null||skillType!=BlacksmithingSkill||factor<=0f)
                    return;
                factor*=scope.ExperienceMultiplier;
            }
        }
    }
}
