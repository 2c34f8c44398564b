/*
 * Adds a skill-scaled carry-weight bonus and trains Hauling from horizontal ground movement while
 * loaded. OnPlayerStatsUpdate feeds TrackMovement, which adds horizontal distance on every call
 * but checks training conditions at most every 0.2 s of unscaled time. Qualifying distance builds
 * pending XP, weighted by load, until the award distance is reached and the XP is granted in one
 * batch. GetTrainingCarryWeight raises s_suppressOwnCarryBonus around its GetMaxCarryWeight call,
 * so the postfix skips the bonus and the load ratio uses unboosted capacity. Tracker state is
 * static and cleared by ResetRuntimeState or ResetTracker.
 */
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    // Hauling is movement-with-weight training plus a capped carry-capacity bonus.
    public sealed class HaulingSkill : BaseSkill
    {
        private static HaulingSkill _instance;
        /// <summary>
        /// Set only for the duration of GetTrainingCarryWeight's read; the GetMaxCarryWeight
        /// postfix checks it.
        /// </summary>
        private static bool s_suppressOwnCarryBonus;

        /// <summary>
        /// Movement tracker: the player being followed, its last position, and the distance and XP
        /// pending an award.
        /// </summary>
        private static Player s_trackedPlayer;
        private static bool s_haveLastPosition;
        private static Vector3 s_lastPosition;
        private static float s_qualifyingDistance;
        private static float s_pendingXp;

        /// <summary>
        /// s_sampleDistance holds distance added since the last throttled evaluation, which
        /// s_nextExpensiveSampleAt schedules.
        /// </summary>
        private static float s_sampleDistance;
        private static float s_nextExpensiveSampleAt;
        private const float ExpensiveSampleInterval = 0.20f; // five real samples per second

        public static HaulingSkill Instance => _instance ?? (_instance = new HaulingSkill());

        internal static void ResetRuntimeState()
        {
            s_suppressOwnCarryBonus = false;
            s_trackedPlayer = null;
            s_haveLastPosition = false;
            s_lastPosition = Vector3.zero;
            s_qualifyingDistance = 0f;
            s_pendingXp = 0f;
            s_sampleDistance = 0f;
            s_nextExpensiveSampleAt = 0f;
        }

        private HaulingSkill()
            : base(15006, "haulingskill", "hauling")
        {
        }

        internal static float GetBonusCarryWeight(Player player)
        {
            if (player == null)
                return 0f;

            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType))
                return 0f;

            var skills = player.GetSkills();
            if (skills == null)
                return 0f;

            float skillLevel = SkillRuntime.GetLevel(player, Instance.SkillType, signed: true);
            ExtraSkillsConfig settings = BesRuntime.Settings;
            float maxBonus = settings != null ? settings.HaulingCarryWeightBonusAt100.Value : ExtraSkillsConfig.DefaultHaulingCarryWeightBonusAt100;
            float effect = BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);

            // Level 50 with a 100 bonus at level 100 and effect 1 gives +50; a negative level
            // gives a negative bonus.
            return (skillLevel / 100f) * Mathf.Max(0f, maxBonus) * effect;
        }

        private static float GetCurrentWeight(Player player)
        {
            if (player == null)
                return 0f;
            var inv = player.GetInventory();
            return inv != null ? Mathf.Max(0f, inv.GetTotalWeight()) : 0f;
        }

        private static float GetFallbackCarryWeight()
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            // Never below 1, so the weight ratio in TrackMovement cannot divide by zero.
            return Mathf.Max(1f, settings != null ? settings.HaulingFallbackMaxCarryWeight.Value : ExtraSkillsConfig.DefaultHaulingFallbackMaxCarryWeight);
        }

        private static float GetTrainingCarryWeight(Player player)
        {
            if (player == null)
                return GetFallbackCarryWeight();

            // The finally block clears the flag even when the read throws; otherwise every later
            // carry-weight query would lack the bonus.
            try
            {
                s_suppressOwnCarryBonus = true;

                // Ask the base value so our own bonus cannot feed back into the ratio.
                float baseMax = player.GetMaxCarryWeight();

                // Zero, negative, NaN or infinite capacities fall back to the configured value.
                if (baseMax > 0f && !float.IsNaN(baseMax) && !float.IsInfinity(baseMax))
                    return baseMax;
            }
            catch
            {
                // Fall through to the fallback below; never let this training read affect gameplay.
            }
            finally
            {
                s_suppressOwnCarryBonus = false;
            }

            return GetFallbackCarryWeight();
        }

        private static void ResetTracker(Player player)
        {
            s_trackedPlayer = player;
            // After a reset, the first call only records a position; distance is measured from the
            // next call onward.
            s_haveLastPosition = player != null;
            s_lastPosition = s_haveLastPosition ? player.transform.position : Vector3.zero;
            s_qualifyingDistance = 0f;
            s_pendingXp = 0f;
            s_sampleDistance = 0f;
            s_nextExpensiveSampleAt = 0f;
        }

        private static bool CanTrainFromMovement(Player player)
        {
            if (player == null)
                return false;

            // Local-player only.
            if (player != Player.m_localPlayer)
                return false;

            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType))
                return false;

            if (player.IsDead() || player.InCutscene() || player.InIntro())
                return false;

            // Falls and vertical movement are intentionally ignored.
            if (!player.IsOnGround())
                return false;

            // Riding a mount does not train.
            if (Compatibility.OdinHorseCompat.IsMounted(player))
                return false;

            // Standing on a ship does not train.
            if (player.GetStandingOnShip() != null)
                return false;

            // Requires movement input, so being shoved without input does not train.
            return player.m_moveDir.sqrMagnitude > 0.0001f;
        }

        internal static void OnPlayerStatsUpdate(Player player)
        {
            TrackMovement(player);
        }

        private static void TrackMovement(Player player)
        {
            if (player == null)
                return;

            // Never observe or train on any mirror/remote player.
            if (player != Player.m_localPlayer)
                return;

            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType))
            {
                ResetRuntimeState();
                return;
            }

            // A new player object, or one not yet positioned, re-baselines without counting
            // distance.
            if (s_trackedPlayer != player || !s_haveLastPosition)
            {
                // Re-initialize silently whenever the player object changes.
                ResetTracker(player);
                return;
            }

            Vector3 current = player.transform.position;
            Vector3 delta = current - s_lastPosition;
            s_lastPosition = current;
            // The vertical component is dropped, so climbing or falling adds no distance.
            delta.y = 0f;

            float distance = delta.magnitude;
            if (distance <= 0f)
                return;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            float teleportCutoff = Mathf.Max(0.1f, settings != null ? settings.HaulingTeleportDistanceCutoff.Value : ExtraSkillsConfig.DefaultHaulingTeleportDistanceCutoff);
            // A jump beyond the cutoff is dropped along with the pending sample, and the next
            // evaluation is pushed back 0.2 s.
            if (distance > teleportCutoff)
            {
                // Teleport/loading spike: discard it.
                s_sampleDistance = 0f;
                s_nextExpensiveSampleAt = Time.unscaledTime + ExpensiveSampleInterval;
                return;
            }

            s_sampleDistance += distance;

            // Position polling stays cheap; all XP/conditional work is limited to five times per second.
            if (Time.unscaledTime < s_nextExpensiveSampleAt)
                return;

            s_nextExpensiveSampleAt = Time.unscaledTime + ExpensiveSampleInterval;
            float sampledDistance = s_sampleDistance;
            s_sampleDistance = 0f;
            if (sampledDistance <= 0f)
                return;

            // Distance sampled while conditions fail is discarded, not kept for later.
            if (!CanTrainFromMovement(player))
                return;

            float carryWeight = GetTrainingCarryWeight(player);
            if (carryWeight <= 0f)
                return;

            float weightRatio = GetCurrentWeight(player) / carryWeight;
            float threshold = Mathf.Max(0.01f, settings != null ? settings.HaulingWeightRatioThreshold.Value : ExtraSkillsConfig.DefaultHaulingWeightRatioThreshold);
            if (weightRatio < threshold)
                return;

            float xpPerMeter = Mathf.Max(0f, settings != null ? settings.HaulingXpPerMeter.Value : ExtraSkillsConfig.DefaultHaulingXpPerMeter);
            if (xpPerMeter <= 0f)
                return;

            float maxLoadMultiplier = Mathf.Max(1f, settings != null ? settings.HaulingMaxLoadXpMultiplier.Value : ExtraSkillsConfig.DefaultHaulingMaxLoadXpMultiplier);
            // Example: weight 240 and capacity 300 give ratio 0.8; with threshold 0.5 the
            // multiplier is 1.6, clamped between 1 and the max. Then 2 m at 0.1 XP/m gives 0.32
            // pending XP.
            float loadMultiplier = Mathf.Clamp(weightRatio / threshold, 1f, maxLoadMultiplier);

            s_qualifyingDistance += sampledDistance;
            s_pendingXp += sampledDistance * xpPerMeter * loadMultiplier;

            float awardDistance = Mathf.Max(0.1f, settings != null ? settings.HaulingAwardDistance.Value : ExtraSkillsConfig.DefaultHaulingAwardDistance);
            // XP is held until the qualifying distance reaches the award distance, then granted in
            // one batch.
            if (s_qualifyingDistance < awardDistance)
                return;

            float xp = s_pendingXp;
            s_qualifyingDistance = 0f;
            s_pendingXp = 0f;

            if (xp > 0f)
                SkillXpRouter.Raise(player, Instance.SkillType, xp, "Hauling distance");
        }

        // Hauling hooks. These live here so the movement sampler and carry patch stay together.
        internal static class HaulingPatches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
            private static class Player_GetMaxCarryWeight_Patch
            {
                /// <summary>
                /// Runs after other postfixes, so the flat bonus is added to their combined result.
                /// </summary>
                [HarmonyPostfix]
                [HarmonyPriority(Priority.Last)]
                private static void Postfix(Player __instance, ref float __result)
                {
                    // Runs last and adds the flat bonus.
                    // The training denominator temporarily bypasses this addition, preventing bonus-fed XP.
                    if (s_suppressOwnCarryBonus)
                        return;
                    // The suppression flag is checked first, so the training read in
                    // GetTrainingCarryWeight sees capacity without this bonus.
                    if (__instance == null)
                        return;
                    __result += GetBonusCarryWeight(__instance);
                }
            }
        }
    }
}
