/*
 * Scales the stamina cost of pickaxe attacks by the local player's Pickaxes skill level, through a
 * Harmony postfix on Attack.GetAttackStamina.
 */
namespace PellaRen;

internal static class PickaxeStaminaReduction
{
    internal static class Patches
    {
        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class Attack_GetAttackStamina_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Attack __instance, ref float __result)
            {
                // Zero or negative costs and other characters' attacks pass through unchanged.
                if (__instance == null || __result <= 0f) return;
                Player player = __instance.m_character as Player;
                if (player == null || player != Player.m_localPlayer) return;
                ItemDrop.ItemData item = __instance.m_weapon;
                if (item == null || item.m_shared == null || item.m_shared.m_skillType != Skills.SkillType.Pickaxes) return;

                float multiplier = GetPickaxeAttackCostMultiplier(player);
                __result = Mathf.Max(0f, __result * multiplier);
            }
        }
    }

    private static float GetPickaxeAttackCostMultiplier(Player player)
    {
        if (player == null) return 1f;
        ExtraSkillsConfig settings = BesRuntime.Settings;
        // When settings are missing the defaults below apply; only a loaded config can switch the
        // effect off.
        if (settings != null && !settings.PickaxeStaminaReductionEnabled.Value) return 1f;

        float level = SkillRuntime.GetLevel(player, Skills.SkillType.Pickaxes, true);
        // Level maps to a factor in [-1, 1]; e.g. level 50 with max reduction 0.5 and scale 1
        // gives 1 - 0.5 × 0.5 × 1 = 0.75, then floored at the clamped min cost.
        float signedFactor = Mathf.Clamp(level / 100f, -1f, 1f);
        float effectScale = settings != null ? settings.PickaxeStaminaReductionMultiplier.Value : 1f;
        float maxReductionAt100 = settings != null ? settings.PickaxeMaxReductionAt100.Value : ExtraSkillsConfig.DefaultPickaxeMaxReductionAt100;
        float minCost = settings != null ? settings.PickaxeMinCostMultiplier.Value : ExtraSkillsConfig.DefaultPickaxeMinCostMultiplier;

        float multiplier = 1f - (signedFactor * Mathf.Clamp01(maxReductionAt100) * Mathf.Max(0f, effectScale));
        // Positive factors cut cost down to the minCost floor; a negative level raises it instead,
        // e.g. level -50 gives 1.25, capped at 2.
        return signedFactor >= 0f ? Mathf.Max(Mathf.Clamp01(minCost), multiplier) : Mathf.Min(2f, multiplier);
    }
}
