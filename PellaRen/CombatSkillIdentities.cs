/*
 * Adjusts combat by the player's skill level, through several Harmony patches that share one power
 * budget and one enabled switch read from the runtime settings. Incoming hits are reshaped in a
 * damage prefix according to the attacking player's weapon skill. The other patches scale fist
 * stagger taken, spear secondary-attack stamina and block stamina drain. HitData and block-drain
 * fields are reached through reflected FieldInfo handles, so each effect is skipped quietly when
 * its field is absent. The block patch changes a character field only for the length of one
 * BlockAttack call and puts it back afterwards.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PellaRen;

internal static class CombatSkillIdentities
{
    private static Type s_sharedDataType;
    private static FieldInfo s_secondaryAttackField;

    /// <summary>
    /// Effect size at skill level 100, as a fraction; 0.04 is used when settings are not loaded
    /// yet.
    /// </summary>
    private static float Budget
    {
        get
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            return settings != null ? settings.CombatIdentityPowerBudgetAt100.Value : 0.04f;
        }
    }

    /// <summary>
    /// With no settings loaded, identities count as enabled.
    /// </summary>
    private static bool Enabled => BesRuntime.Settings == null || BesRuntime.Settings.CombatIdentitiesEnabled.Value;

    private static void Apply(Character target, HitData hit)
    {
        if (!Enabled || target == null || hit == null)
        {
            return;
        }

        Character attacker = hit.GetAttacker();
        Player player = attacker as Player;
        if (player == null)
        {
            return;
        }

        Skills.SkillType skillType = hit.m_skill;
        // The level is divided by 100 and clamped to -1..1, so negative levels weaken the hit. For
        // example, level 50 gives 0.5, and with a budget of 0.04 the amount becomes 0.02.
        float signedFactor = Mathf.Clamp(SkillRuntime.GetLevel(player, skillType, true) / 100f, -1f, 1f);
        // A level of zero leaves the hit unchanged.
        if (Mathf.Approximately(signedFactor, 0f))
        {
            return;
        }

        float amount = Budget * signedFactor;
        // Swords: damage is multiplied by 1 + amount, but only against a target that is already
        // staggering. At level 50 that is ×1.02.
        if (skillType == Skills.SkillType.Swords)
        {
            if (target.IsStaggering())
            {
                hit.m_damage.Modify(1f + amount);
            }
        }
        else if (skillType == Skills.SkillType.Clubs)
        {
            MultiplyFloat(hit, HitStaggerMultiplierField, 1f + amount);
        }
        else if (skillType == Skills.SkillType.Axes)
        {
            // Axes split the budget evenly between damage and stagger. At level 50 each is
            // multiplied by 1.01.
            hit.m_damage.Modify(1f + (amount * 0.5f));
            MultiplyFloat(hit, HitStaggerMultiplierField, 1f + (amount * 0.5f));
        }
        else if (skillType == Skills.SkillType.Knives)
        {
            float backstab = GetFloat(hit, HitBackstabBonusField, 1f);
            // A backstab bonus above 1.01 is taken as a backstab hit, and only such hits get the
            // knife damage bonus.
            if (backstab > 1.01f)
            {
                hit.m_damage.Modify(1f + amount);
            }
        }
        else if (skillType == Skills.SkillType.Polearms && GetBool(hit, HitSecondaryField, false))
        {
            MultiplyFloat(hit, HitStaggerMultiplierField, 1f + (amount * 0.5f));
            MultiplyFloat(hit, HitPushForceField, 1f + (amount * 0.5f));
        }
    }

    /// <summary>
    /// Resolved once when the type is first used, and any of these may be null. The helpers below
    /// then return their fallback or do nothing.
    /// </summary>
    private static readonly FieldInfo HitStaggerMultiplierField = AccessTools.Field(typeof(HitData), "m_staggerMultiplier");
    private static readonly FieldInfo HitBackstabBonusField = AccessTools.Field(typeof(HitData), "m_backstabBonus");
    private static readonly FieldInfo HitSecondaryField = AccessTools.Field(typeof(HitData), "m_secondary");
    private static readonly FieldInfo HitPushForceField = AccessTools.Field(typeof(HitData), "m_pushForce");
    /// <summary>
    /// Looked up on Humanoid first, then on Player.
    /// </summary>
    private static readonly FieldInfo BlockStaminaDrainField = AccessTools.Field(typeof(Humanoid), "m_blockStaminaDrain") ?? AccessTools.Field(typeof(Player), "m_blockStaminaDrain");

    private static bool GetBool(object owner, FieldInfo field, bool fallback)
    {
        if (owner == null || field == null || field.FieldType != typeof(bool)) return fallback;
        try { return (bool)field.GetValue(owner); } catch { return fallback; }
    }
    private static float GetFloat(object owner, FieldInfo field, float fallback)
    {
        if (owner == null || field == null || field.FieldType != typeof(float)) return fallback;
        try { return (float)field.GetValue(owner); } catch { return fallback; }
    }
    private static void MultiplyFloat(object owner, FieldInfo field, float multiplier)
    {
        if (owner == null || field == null || field.FieldType != typeof(float)) return;
        // The product is floored at 0, so a large negative factor cannot make the field negative.
        // Reflection errors are swallowed.
        try { field.SetValue(owner, Mathf.Max(0f, (float)field.GetValue(owner) * multiplier)); } catch { }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class CharacterDamagePatch
    {
        /// <summary>
        /// Runs at low priority, so higher-priority prefixes on RPC_Damage see the hit before it is
        /// modified.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Character __instance, HitData hit)
        {
            Apply(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
    private static class PlayerStaggerPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, ref float damage)
        {
            Player player = __instance as Player;
            if (!Enabled || player == null) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Applies only while the player holds a weapon that uses the Fists skill.
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_skillType != VanillaSkillTypes.Fists) return;
            float signedFactor = SkillRuntime.SignedFactor(player, VanillaSkillTypes.Fists);
            // Scales the stagger damage the player takes. At factor 1 with budget 0.04 it becomes
            // ×0.96. A negative factor raises it, and the result is floored at ×0.1.
            damage *= Mathf.Max(0.1f, 1f - (Budget * signedFactor));
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
    private static class SecondaryStaminaPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Attack __instance, ref float __result)
        {
            if (!Enabled || __instance == null) return;
            // The local player's weapon is checked, not the attack's owner.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return;
            Type sharedType = weapon.m_shared.GetType();
            // The m_secondaryAttack lookup is cached for each SharedData runtime type and redone
            // only when that type changes.
            if (s_sharedDataType != sharedType)
            {
                s_sharedDataType = sharedType;
                s_secondaryAttackField = AccessTools.Field(sharedType, "m_secondaryAttack");
            }

            FieldInfo secondaryAttackField = s_secondaryAttackField;
            if (secondaryAttackField == null || !typeof(Attack).IsAssignableFrom(secondaryAttackField.FieldType)) return;
            object value = secondaryAttackField.GetValue(weapon.m_shared);
            Attack secondaryAttack = value as Attack;
            // Only the exact Attack object stored as the weapon's secondary attack qualifies.
            if (secondaryAttack == null || !ReferenceEquals(secondaryAttack, __instance)) return;

            Skills.SkillType skillType = weapon.m_shared.m_skillType;
            if (skillType != Skills.SkillType.Spears) return;

            float signedFactor = SkillRuntime.SignedFactor(player, skillType);
            // Spears get half the budget. At factor 1 the stamina cost is ×0.98, floored at ×0.1.
            __result *= Mathf.Max(0.1f, 1f - (Budget * 0.5f * signedFactor));
        }
    }

    /// <summary>
    /// Carries what the prefix changed, so the postfix or finalizer can write back the original
    /// drain value.
    /// </summary>
    private struct BlockState
    {
        internal bool Applied;
        internal FieldInfo Field;
        internal float Original;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static class BlockStaminaIdentityPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, out BlockState __state)
        {
            __state = default;
            Player player = __instance as Player;
            if (!Enabled || player == null) return;

            float signedFactor = SkillRuntime.SignedFactor(player, Skills.SkillType.Blocking);
            if (Mathf.Approximately(signedFactor, 0f)) return;

            FieldInfo field = BlockStaminaDrainField;
            if (field == null || field.FieldType != typeof(float)) return;
            // The field is written on the instance when its declaring type fits, otherwise on the
            // Player reference, which is the same object.
            object target = field.DeclaringType != null && field.DeclaringType.IsAssignableFrom(__instance.GetType()) ? __instance : player;
            float original = (float)field.GetValue(target);
            // Lowers the drain for this call only. At factor 0.5 it becomes ×0.98, and the result
            // is never negative.
            field.SetValue(target, Mathf.Max(0f, original * (1f - (Budget * signedFactor))));
            __state.Applied = true;
            __state.Field = field;
            __state.Original = original;
        }

        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, BlockState __state)
        {
            Restore(__instance, __state);
        }

        /// <summary>
        /// Runs even when BlockAttack throws, so the drain is restored either way. On a normal
        /// return it rewrites the same original value the postfix already restored.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Humanoid __instance, BlockState __state, Exception __exception)
        {
            Restore(__instance, __state);
            return __exception;
        }

        private static void Restore(Humanoid instance, BlockState state)
        {
            if (!state.Applied || instance == null || state.Field == null) return;
            try { state.Field.SetValue(instance, state.Original); } catch { }
        }
    }
}
