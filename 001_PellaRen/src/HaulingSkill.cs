/*
 * Adds a skill that raises carry weight and trains from distance walked on the ground while
 * carrying a large share of the unboosted maximum. A postfix on GetMaxCarryWeight adds
 * GetBonusCarryWeight unless s_suppressOwnCarryBonus is set. A postfix on UpdateStats calls
 * TrackMovement on each update. TrackMovement measures horizontal displacement and checks
 * eligibility, the teleport cutoff and the load ratio. It builds up pending XP and pays it out
 * once the qualifying distance reaches the award distance. The tracker is static and tied to one
 * player, and a different player resets it.
 */
using HarmonyLib;
using UnityEngine;
using PellaRen;

namespace PellaRen
{
    // ══════════════════════════ CARRY WEIGHT BONUS ═════════════════════════
    // Patch GetMaxCarryWeight postfix — reads the current skill level dynamically.
    public sealed class HaulingSkill : BaseSkill
    {
        /// <summary>
        /// This flag is set only while GetTrainingCarryWeight calls GetMaxCarryWeight, so the
        /// postfix leaves this skill's bonus out of that reading.
        /// </summary>
        private static bool s_suppressOwnCarryBonus;
        /// <summary>
        /// This is the player whose last position and pending distance and XP are being tracked.
        /// </summary>
        private static Player s_trackedPlayer;
        private static bool s_haveLastPosition;
        private static Vector3 s_lastPosition;
        private static float s_qualifyingDistance;
        private static float s_pendingXp;
        private static HaulingSkill _instance;
        public static HaulingSkill Instance => _instance ?? (_instance = new HaulingSkill());

        private HaulingSkill() : base(15006, "haulingskill", "Hauling",
            "Increases your carry weight. Improves by actually traveling while heavily loaded.", "hauling") { }

        internal static float GetBonusCarryWeight(Player player)
        {
            if (player == null) return 0f;
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return 0f;
            Skills skills = player.GetSkills();
            if (skills == null) return 0f;
            float level = Mathf.Clamp(skills.GetSkillLevel(Instance.SkillType), 0f, 100f);
            if (level <= 0f) return 0f;
            ExtraSkillsConfig cfg = Launch.Settings;
            float maxBonus = cfg != null ? cfg.HaulingCarryWeightBonusAt100.Value : 50f;
            float multiplier = BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
            // For example, level 40 with maxBonus 50 and multiplier 1 gives 20 extra carry weight.
            return (level / 100f) * Mathf.Max(0f, maxBonus) * multiplier;
        }

        private static float GetCurrentWeight(Player player)
        {
            if (player == null) return 0f;
            Inventory inventory = player.GetInventory();
            return inventory != null ? Mathf.Max(0f, inventory.GetTotalWeight()) : 0f;
        }

        private static float GetFallbackCarryWeight()
        {
            ExtraSkillsConfig cfg = Launch.Settings;
            // The result is kept at 1 or more, so the load ratio never divides by zero.
            return Mathf.Max(1f, cfg != null ? cfg.HaulingFallbackMaxCarryWeight.Value : 300f);
        }

        // The training threshold is measured against the carry weight without this skill's
        // own bonus, so levelling does not raise the load needed to keep training.
        private static float GetTrainingCarryWeight(Player player)
        {
            if (player == null) return GetFallbackCarryWeight();
            try
            {
                s_suppressOwnCarryBonus = true;
                float raw = player.GetMaxCarryWeight();
                if (raw > 0f && !float.IsNaN(raw) && !float.IsInfinity(raw)) return raw;
            }
            catch
            {
                // Fall back to the configured carry weight.
            }
            finally
            {
                // Clearing the flag in finally means an exception cannot leave every later
                // carry-weight query without the bonus.
                s_suppressOwnCarryBonus = false;
            }
            return GetFallbackCarryWeight();
        }

        private static void ResetTracker(Player player)
        {
            s_trackedPlayer = player;
            // With no player there is no anchor, so the next call starts tracking afresh.
            s_haveLastPosition = player != null;
            s_lastPosition = s_haveLastPosition ? player.transform.position : Vector3.zero;
            s_qualifyingDistance = 0f;
            s_pendingXp = 0f;
        }

        private static bool CanTrainFromMovement(Player player)
        {
            if (player == null) return false;
            if (player != Player.m_localPlayer) return false;
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return false;
            if (player.IsDead() || player.InCutscene() || player.InIntro()) return false;
            if (!player.IsOnGround() || player.IsRiding() || player.GetStandingOnShip() != null) return false;
            // Training needs a nonzero move direction as well as displacement, besides standing on
            // the ground, not riding and not being on a ship.
            return player.m_moveDir.sqrMagnitude > 0.0001f;
        }

        // Measures horizontal displacement on each UpdateStats call. The anchor moves every
        // call, so travel while not eligible is never counted once movement resumes.
        private static void TrackMovement(Player player)
        {
            if (player == null) return;
            if (player != Player.m_localPlayer) return;
            if (s_trackedPlayer != player || !s_haveLastPosition)
            {
                // The first call for a player only sets the anchor, so its position jump is never
                // counted.
                ResetTracker(player);
                return;
            }

            Vector3 current = player.transform.position;
            Vector3 delta = current - s_lastPosition;
            s_lastPosition = current;
            // Only horizontal distance counts, so vertical movement adds nothing.
            delta.y = 0f;
            float distance = delta.magnitude;

            if (distance <= 0f || !CanTrainFromMovement(player)) return;

            ExtraSkillsConfig cfg = Launch.Settings;
            float teleport = Mathf.Max(0.1f, cfg != null ? cfg.HaulingTeleportDistanceCutoff.Value : 5f);
            // A single step longer than the cutoff is treated as a teleport and gives nothing. The
            // anchor has already moved past it.
            if (distance > teleport) return;

            float maxWeight = GetTrainingCarryWeight(player);
            if (maxWeight <= 0f) return;
            float ratio = GetCurrentWeight(player) / maxWeight;
            float threshold = Mathf.Max(0.01f, cfg != null ? cfg.HaulingWeightRatioThreshold.Value : 0.75f);
            if (ratio < threshold) return;

            float perMeter = Mathf.Max(0f, cfg != null ? cfg.HaulingXpPerMeter.Value : 0.04f);
            if (perMeter <= 0f) return;
            float maxMultiplier = Mathf.Max(1f, cfg != null ? cfg.HaulingMaxLoadXpMultiplier.Value : 2f);
            // For example, carrying 270 of a 300 maximum gives a ratio of 0.9. Against threshold
            // 0.75 that gives a load multiplier of 1.2, capped at 2. A 0.5 m step then adds 0.5 *
            // 0.04 * 1.2 = 0.024 XP.
            float loadMultiplier = Mathf.Clamp(ratio / threshold, 1f, maxMultiplier);
            s_qualifyingDistance += distance;
            s_pendingXp += distance * perMeter * loadMultiplier;

            float awardDistance = Mathf.Max(0.1f, cfg != null ? cfg.HaulingAwardDistance.Value : 5f);
            // Pending XP is paid in chunks each time the award distance, 5 m by default, is
            // reached. Steps that do not qualify leave the partial totals in place.
            if (s_qualifyingDistance < awardDistance) return;

            // Award the XP accumulated over the qualifying distance.
            float xp = s_pendingXp;
            s_qualifyingDistance = 0f;
            s_pendingXp = 0f;
            if (xp > 0f) BrivovelSkillSystem.RaiseSkill(player, Instance.SkillType, xp);
        }

        internal static class HaulingPatches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
            private static class Player_GetMaxCarryWeight_Patch
            {
                [HarmonyPriority(Priority.Last)]
                private static void Postfix(Player __instance, ref float __result)
                {
                    // While the training weight is being read, the bonus is left out.
                    if (s_suppressOwnCarryBonus) return;
                    if (__instance == null) return;
                    __result += GetBonusCarryWeight(__instance);
                }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), typeof(float))]
            private static class Player_UpdateStats_Patch
            {
                static void Postfix(Player __instance)
                {
                    TrackMovement(__instance);
                }
            }
        }
    }
}
