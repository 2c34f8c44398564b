/*
 * Extends farming pickables and plants through Harmony patches. A prefix on Pickable.Interact
 * temporarily replaces the pickable's max-level bonus chance and bonus yield with configured
 * values, and the postfix or finalizer puts them back. After a successful pick by the local
 * player, nearby farming pickables are harvested as well. The radius and count grow with farming
 * level above an unlock level. A static guard stops those nested picks from starting another scan.
 * Hover-text postfixes on plants and on picked pickables add the remaining grow or respawn time
 * once the farming level is high enough.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PellaRen;

internal static class FarmingForaging
{
    /// <summary>
    /// Re-entry guard: the foraging AoE loops Interact on extra pickables, and
    /// each nested successful interact would otherwise re-trigger the scan.
    /// </summary>
    private static bool s_aoeGuard;

    /// <summary>
    /// Original bonus values, saved only when Applied is true.
    /// </summary>
    private struct PickableState
    {
        internal bool Applied;
        internal float BonusChance;
        internal int BonusAmount;
    }

    private static bool IsFarmingPickable(Pickable pickable)
    {
        return pickable != null && pickable.m_pickRaiseSkill == Skills.SkillType.Farming;
    }

    private static float RespawnMinutes(Pickable pickable)
    {
        return pickable != null ? pickable.m_respawnTimeMinutes : 0f;
    }

    private static bool IsPicked(Pickable pickable)
    {
        return pickable != null && pickable.m_picked;
    }

    private static void ApplyYieldConfig(Pickable pickable, ref PickableState state)
    {
        ExtraSkillsConfig settings = BesRuntime.Settings;
        if (pickable == null || settings == null || !settings.FarmingEnhancementsEnabled.Value || !IsFarmingPickable(pickable))
        {
            return;
        }

        state.BonusChance = pickable.m_maxLevelBonusChance;
        state.BonusAmount = pickable.m_bonusYieldAmount;
        state.Applied = true;
        // The chance is clamped to 0..1 and the amount to at least 0. Both apply only while this
        // Interact call runs.
        pickable.m_maxLevelBonusChance = Mathf.Clamp01(settings.FarmingBonusHarvestChanceAt100.Value);
        pickable.m_bonusYieldAmount = Mathf.Max(0, settings.FarmingBonusHarvestAmount.Value);
    }

    private static void RestoreYieldConfig(Pickable pickable, ref PickableState state)
    {
        if (!state.Applied || pickable == null)
        {
            return;
        }

        pickable.m_maxLevelBonusChance = state.BonusChance;
        pickable.m_bonusYieldAmount = state.BonusAmount;
        // Clearing Applied makes a second restore, such as the finalizer after the postfix, do
        // nothing.
        state.Applied = false;
    }

    private static bool InvokePick(Pickable pickable, Player player)
    {
        if (pickable == null || player == null) return false;
        try { return pickable.Interact(player, false, false); }
        catch (Exception ex)
        {
            if (BesRuntime.Settings != null && BesRuntime.Settings.LogCompatibility.Value) BesRuntime.Log?.LogWarning($"[BES Farming] Nearby Pickable interaction failed: {ex.Message}");
            return false;
        }
    }

    private static void TryAoeForage(Pickable source, Player player)
    {
        if (s_aoeGuard || source == null || player == null) return;
        ExtraSkillsConfig settings = BesRuntime.Settings;
        if (settings == null || !settings.FarmingEnhancementsEnabled.Value || !settings.ForagingAoeHarvestEnabled.Value) return;
        if (!IsFarmingPickable(source)) return;
        if (settings.ForagingAoeRespawningOnly.Value && RespawnMinutes(source) <= 0f) return;

        float value = SkillRuntime.GetLevel(player, Skills.SkillType.Farming, false);
        // Progress runs from 0 at the unlock level to 1 at level 100. With unlock 100 it is 1 only
        // at level 100, since lower levels have already returned. Example: unlock 50 at level 75
        // gives progress 0.5. With radii of 2 and 6 the radius is 4, and with a max of 4 the
        // allowed count is ceil(2) = 2.
        int unlock = Mathf.Clamp(settings.ForagingAoeUnlockLevel.Value, 0, 100);
        if (value < unlock) return;
        float progress = unlock >= 100 ? (value >= 100f ? 1f : 0f) : Mathf.InverseLerp(unlock, 100f, value);
        float radius = Mathf.Lerp(Mathf.Max(0.5f, settings.ForagingAoeRadiusAtUnlock.Value), Mathf.Max(0.5f, settings.ForagingAoeRadiusAt100.Value), progress);
        int maxCount = Mathf.Max(0, settings.ForagingAoeMaxExtraPickablesAt100.Value);
        // Once unlocked, at least one extra pick is allowed unless the max is 0.
        int allowed = maxCount <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(maxCount * Mathf.Max(0.01f, progress)), 1, maxCount);
        if (allowed <= 0 || radius <= 0f) return;

        Collider[] hits;
        try { hits = Physics.OverlapSphere(source.transform.position, radius); } catch { return; }
        if (hits == null || hits.Length == 0) return;

        HashSet<Pickable> seen = new HashSet<Pickable>();
        List<Pickable> candidates = new List<Pickable>();
        for (int i = 0; i < hits.Length; i++)
        {
            Collider hit = hits[i];
            if (hit == null) continue;
            Pickable pickable = hit.GetComponentInParent<Pickable>();
            // The HashSet removes duplicates when one pickable has several colliders in the
            // sphere.
            if (pickable == null || pickable == source || !seen.Add(pickable)) continue;
            if (!pickable.gameObject.activeInHierarchy || IsPicked(pickable) || !IsFarmingPickable(pickable)) continue;
            if (settings.ForagingAoeRespawningOnly.Value && RespawnMinutes(pickable) <= 0f) continue;
            candidates.Add(pickable);
        }
        // Nearest first, so the allowed picks go to the closest candidates.
        candidates.Sort((a, b) => Vector3.SqrMagnitude(a.transform.position - source.transform.position).CompareTo(Vector3.SqrMagnitude(b.transform.position - source.transform.position)));

        s_aoeGuard = true;
        try
        {
            int attempted = 0;
            // Only successful picks count toward the limit, so failed ones let farther candidates
            // be tried.
            for (int i = 0; i < candidates.Count && attempted < allowed; i++)
            {
                Pickable candidate = candidates[i];
                if (InvokePick(candidate, player)) attempted++;
            }
        }
        finally { s_aoeGuard = false; }
    }

    private static string FormatDuration(double seconds)
    {
        // NaN or infinity gives "?". Zero or a negative value reads as ready.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "?";
        if (seconds <= 0d) return BesLocalization.Text("$tag_bes_time_ready");
        TimeSpan time = TimeSpan.FromSeconds(seconds);
        if (time.TotalHours >= 1d) return BesLocalization.Format("$tag_bes_time_hours_minutes", (int)time.TotalHours, time.Minutes);
        if (time.TotalMinutes >= 1d) return BesLocalization.Format("$tag_bes_time_minutes_seconds", (int)time.TotalMinutes, time.Seconds);
        // Times under one minute show at least 1 second. For example, 0.4 s displays as 1.
        return BesLocalization.Format("$tag_bes_time_seconds", Math.Max(1, time.Seconds));
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact), new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    private static class PickableInteractPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Pickable __instance, out PickableState __state)
        {
            __state = default;
            ApplyYieldConfig(__instance, ref __state);
        }

        [HarmonyPostfix]
        private static void Postfix(Pickable __instance, Humanoid __0, bool __result, ref PickableState __state)
        {
            RestoreYieldConfig(__instance, ref __state);
            // Extra picks follow only a successful interact outside the AoE loop.
            if (!__result || FarmingForaging.s_aoeGuard) return;
            Player player = __0 as Player;
            if (!SkillRuntime.IsLocal(player)) return;
            TryAoeForage(__instance, player);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Pickable __instance, ref PickableState __state, Exception __exception)
        {
            RestoreYieldConfig(__instance, ref __state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    private static class PlantHoverPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Plant __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (__instance == null || !SkillRuntime.IsLocal(player) || settings == null || !settings.FarmingEnhancementsEnabled.Value || !settings.FarmingGrowthTimeDisplayEnabled.Value) return;
            if (SkillRuntime.GetLevel(player, Skills.SkillType.Farming, false) < settings.FarmingGrowthTimeDisplayUnlockLevel.Value) return;
            try
            {
                double growTime = __instance.GetGrowTime();
                double elapsed = __instance.TimeSincePlanted();
                // Can be negative once the plant is grown, and FormatDuration then shows it as
                // ready.
                double remaining = growTime - elapsed;
                __result += "\n" + BesLocalization.Format("$tag_bes_farming_growth_line", FormatDuration(remaining));
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    private static class PickableHoverPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Pickable __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (__instance == null || !SkillRuntime.IsLocal(player) || settings == null || !settings.FarmingEnhancementsEnabled.Value || !settings.ForagingRespawnInfoEnabled.Value) return;
            if (!IsFarmingPickable(__instance) || RespawnMinutes(__instance) <= 0f || !IsPicked(__instance)) return;
            if (SkillRuntime.GetLevel(player, Skills.SkillType.Farming, false) < settings.ForagingRespawnInfoUnlockLevel.Value) return;
            try
            {
                ZNetView nview = __instance.m_nview;
                if (nview == null || !nview.IsValid() || nview.GetZDO() == null || ZNet.instance == null) return;
                // The picked time is stored on the ZDO as DateTime ticks. Zero means it was never
                // recorded.
                long pickedTicks = nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
                if (pickedTicks <= 0L) return;
                DateTime pickedAt = new DateTime(pickedTicks);
                double elapsed = (ZNet.instance.GetTime() - pickedAt).TotalSeconds;
                // Respawn minutes are converted to seconds, minus the time since picking measured
                // against the network time.
                double remaining = (RespawnMinutes(__instance) * 60d) - elapsed;
                __result += "\n" + BesLocalization.Format("$tag_bes_farming_respawn_line", FormatDuration(remaining));
            }
            catch
            {
            }
        }
    }
}
