/*
 * Tracks Sailing skill XP and applies skill-based handling changes to the ship the local player
 * controls. OnPlayerStatsUpdate samples the controlled ship every 0.2 s. It rebuilds the effect
 * cache from settings and awards XP once enough horizontal distance has been covered under
 * propulsion. The cached multipliers and headwind thresholds are read by three Harmony patches,
 * and each patch acts only on the ship stored in s_ship. The physics patch scales ship fields just
 * for the duration of one physics update and then restores them. The wind patch widens the usable
 * wind angle, and the damage patch scales boat-impact damage.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace PellaRen
{
    public sealed class SailingSkill : BaseSkill
    {
        private static SailingSkill _instance;
        public static SailingSkill Instance => _instance ?? (_instance = new SailingSkill());

        /// <summary>
        /// Seconds of unscaled time between distance samples.
        /// </summary>
        private const float SampleInterval = 0.2f;
        /// <summary>
        /// Private ship fields and methods are resolved once by reflection; any of them may be
        /// null, and each user checks for that.
        /// </summary>
        private static readonly FieldInfo RudderSpeedField = AccessTools.Field(typeof(Ship), "m_rudderSpeed");
        private static readonly FieldInfo SailForceField = AccessTools.Field(typeof(Ship), "m_sailForceFactor");
        private static readonly FieldInfo BackwardForceField = AccessTools.Field(typeof(Ship), "m_backwardForce");
        private static readonly MethodInfo GetControlledShipMethod = AccessTools.Method(typeof(Player), "GetControlledShip");
        private static readonly MethodInfo GetSpeedSettingMethod = AccessTools.Method(typeof(Ship), "GetSpeedSetting");

        /// <summary>
        /// The ship seen at the last sample and its position then; a ship change resets the
        /// baseline so the first sample on it earns nothing.
        /// </summary>
        private static Ship s_ship;
        private static Vector3 s_last;
        private static float s_distance;
        private static float s_nextSampleAt;
        /// <summary>
        /// Clamped skill factor in [-1, 1]; a value of 0 makes the physics patch skip work
        /// entirely.
        /// </summary>
        private static float s_cachedFactor;
        private static float s_rudderMultiplier = 1f;
        private static float s_sailForceMultiplier = 1f;
        private static float s_backwardForceMultiplier = 1f;
        private static float s_collisionDamageMultiplier = 1f;
        private static bool s_headwindEnabled;
        /// <summary>
        /// 0.75 and 0.8 are the headwind thresholds that the wind patch also uses as its vanilla
        /// reference.
        /// </summary>
        private static float s_headwindStart = 0.75f;
        private static float s_headwindEnd = 0.8f;

        private SailingSkill() : base(15007, "sailingskill", "sailing")
        {
        }

        internal static void ResetRuntimeState()
        {
            s_ship = null;
            s_last = Vector3.zero;
            s_distance = 0f;
            s_nextSampleAt = 0f;
            // Clears the multipliers as well, so no bonus lingers after the tracking state has
            // been dropped.
            ResetEffectCache();
        }

        private static void ResetEffectCache()
        {
            s_cachedFactor = 0f;
            s_rudderMultiplier = 1f;
            s_sailForceMultiplier = 1f;
            s_backwardForceMultiplier = 1f;
            s_collisionDamageMultiplier = 1f;
            s_headwindEnabled = false;
            s_headwindStart = 0.75f;
            s_headwindEnd = 0.8f;
        }

        private static Ship ControlledShip(Player player)
        {
            if (player == null)
                return null;
            // Calls the method directly first; if that throws, it retries through the reflected
            // method, and any failure yields null.
            try { return player.GetControlledShip(); }
            catch
            {
                try
                {
                    return GetControlledShipMethod != null
                        ? GetControlledShipMethod.Invoke(player, null) as Ship
                        : null;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Decides whether the ship is under propulsion from its speed setting; whenever that
        /// cannot be determined it returns true, so XP is not blocked.
        /// </summary>
        private static bool IsActivelyPropelled(Ship ship)
        {
            if (ship == null)
                return false;
            if (GetSpeedSettingMethod == null)
                return true;

            try
            {
                object value = GetSpeedSettingMethod.Invoke(ship, null);
                if (value == null)
                    return true;

                // The setting is matched by enum name first and then by its numeric value, where 0
                // counts as not propelled.
                string text = value.ToString();
                if (string.Equals(text, "Stop", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(text, "Stopped", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(text, "None", StringComparison.OrdinalIgnoreCase))
                    return false;

                try { return Convert.ToInt32(value) != 0; }
                catch { return true; }
            }
            catch { return true; }
        }

        private static void RefreshEffectCache(Player player, ExtraSkillsConfig settings)
        {
            // Cleared first, so every early return below leaves neutral multipliers.
            ResetEffectCache();
            if (player == null || settings == null || !settings.SailingEnabled.Value)
                return;

            // Example: a signed factor of 0.8 with an effect multiplier of 1.5 gives 1.2, which is
            // clamped to 1.
            float factor = Mathf.Clamp(
                SkillRuntime.SignedFactor(player, Instance.SkillType) *
                Mathf.Max(0f, settings.SailingEffectMultiplier.Value),
                -1f, 1f);
            s_cachedFactor = factor;
            if (Mathf.Approximately(factor, 0f))
                return;

            // Example: a factor of 0.5 with a steering bonus of 0.3 gives a rudder multiplier of
            // 1.15; the 0.05 floor keeps negative skill from zeroing steering.
            s_rudderMultiplier = Mathf.Max(
                0.05f,
                1f + factor * Mathf.Max(0f, settings.SailingSteeringBonusAt100.Value));

            float accel = Mathf.Max(0.05f, 1f +
                factor * Mathf.Max(0f, settings.SailingAccelerationBonusAt100.Value));
            float topSpeed = Mathf.Max(0.05f, 1f +
                factor * Mathf.Max(0f, settings.SailingTopSpeedBonusAt100.Value));
            // Sail force carries both the acceleration and top-speed bonuses, e.g. 1.2 × 1.4 =
            // 1.68 at full skill, while backward force gets only acceleration (1.2).
            s_sailForceMultiplier = accel * topSpeed;
            s_backwardForceMultiplier = accel;

            // Reduction is capped at 0.95; at a factor of 1 with a reduction of 0.5 damage is
            // halved, and at a factor of -1 it rises to 1.5×, within the 0.05 to 3 range.
            float collisionReduction = Mathf.Clamp(
                settings.SailingCollisionDamageReductionAt100.Value, 0f, 0.95f);
            s_collisionDamageMultiplier = Mathf.Clamp(
                1f - factor * collisionReduction, 0.05f, 3f);

            s_headwindEnabled = settings.SailingHeadwindAssistEnabled.Value;
            if (s_headwindEnabled)
            {
                float configuredStart = Mathf.Clamp(
                    settings.SailingDeadZoneStartAt100.Value, 0.75f, 0.99f);
                // The end threshold is forced at least 0.005 above the start and no lower than
                // 0.8, so the step between them never collapses.
                float configuredEnd = Mathf.Clamp(
                    settings.SailingDeadZoneEndAt100.Value,
                    Mathf.Max(0.8f, configuredStart + 0.005f), 0.999f);
                // Thresholds are interpolated from the 0.75/0.8 reference by the factor. With a
                // factor of 0.5 and configured values of 0.85 and 0.9, this gives 0.8 and 0.85. A
                // negative factor moves the start below 0.75, but no lower than 0.1.
                s_headwindStart = Mathf.Clamp(
                    0.75f + factor * (configuredStart - 0.75f), 0.1f, 0.99f);
                s_headwindEnd = Mathf.Clamp(
                    0.8f + factor * (configuredEnd - 0.8f),
                    s_headwindStart + 0.005f, 0.999f);
            }
        }

        internal static void OnPlayerStatsUpdate(Player player)
        {
            // A disabled skill drops the local state, so the patches stop applying bonuses; calls
            // for non-local players change nothing.
            if (!SkillRuntime.IsLocal(player) || !BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType))
            {
                if (SkillRuntime.IsLocal(player))
                    ResetRuntimeState();
                return;
            }
            if (Time.unscaledTime < s_nextSampleAt)
                return;
            s_nextSampleAt = Time.unscaledTime + SampleInterval;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            // With no controlled ship, distance and effects are cleared, which ends all patch
            // effects until the player steers again.
            Ship ship = ControlledShip(player);
            if (ship == null)
            {
                s_ship = null;
                s_distance = 0f;
                ResetEffectCache();
                return;
            }

            // Effects are refreshed on each sample while steering, so settings changes take hold
            // within 0.2 s.
            RefreshEffectCache(player, settings);
            if (!ReferenceEquals(s_ship, ship))
            {
                s_ship = ship;
                s_last = ship.transform.position;
                s_distance = 0f;
                return;
            }

            Vector3 position = ship.transform.position;
            Vector3 delta = position - s_last;
            // The baseline advances before the propulsion check, so drift while stopped is never
            // counted on a later sample.
            s_last = position;
            delta.y = 0f;
            float moved = delta.magnitude;

            // Only a ship under propulsion earns XP; stationary and teleport-like samples are rejected.
            if (!IsActivelyPropelled(ship))
                return;
            // A horizontal move above 20 m within one sample is treated as a jump and discarded; a
            // zero move adds nothing.
            if (moved <= 0f || moved > 20f)
                return;
            s_distance += moved;

            // XP is paid in chunks. With the defaults of 25 m and 0.02 XP per metre, once 25 m has
            // accumulated, 25 × 0.02 = 0.5 XP is raised and the counter restarts.
            float award = settings != null ? Mathf.Max(1f, settings.SailingAwardDistance.Value) : 25f;
            if (s_distance < award)
                return;
            float xp = s_distance * (settings != null ? Mathf.Max(0f, settings.SailingXpPerMeter.Value) : 0.02f);
            s_distance = 0f;
            SkillXpRouter.Raise(player, Instance.SkillType, xp, "Sailing distance");
        }

        /// <summary>
        /// Accepts only float fields with finite values; on any failure it reports false with a
        /// value of 0, and the caller then leaves that field untouched.
        /// </summary>
        private static bool TryReadFloat(FieldInfo field, object owner, out float value)
        {
            value = 0f;
            if (field == null || owner == null || field.FieldType != typeof(float))
                return false;
            try
            {
                value = (float)field.GetValue(owner);
                return !float.IsNaN(value) && !float.IsInfinity(value);
            }
            catch { return false; }
        }

        private static void SetFloat(FieldInfo field, object owner, float value)
        {
            if (field == null || owner == null || field.FieldType != typeof(float))
                return;
            try { field.SetValue(owner, value); }
            catch { }
        }

        [HarmonyPatch]
        private static class ShipFixedUpdatePatch
        {
            /// <summary>
            /// Targets CustomFixedUpdate when the ship declares it and FixedUpdate otherwise,
            /// logging which one was chosen.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                MethodBase method = AccessTools.DeclaredMethod(typeof(Ship), "CustomFixedUpdate") ??
                                    AccessTools.DeclaredMethod(typeof(Ship), "FixedUpdate");
                if (method == null)
                    BesRuntime.Log?.LogWarning("[BES Sailing] Ship physics update method was not found; handling/propulsion bonuses are disabled, but Sailing XP remains active.");
                else
                    BesRuntime.Log?.LogInfo("[BES Sailing] Ship handling patch target: " + method.Name);
                return method;
            }

            [HarmonyPrefix]
            private static void Prefix(Ship __instance, ref ShipState __state)
            {
                // The state defaults to not applied, so Restore does nothing for ships that were
                // skipped.
                __state = default;
                if (__instance == null || s_ship == null || !ReferenceEquals(__instance, s_ship))
                    return;
                if (Mathf.Approximately(s_cachedFactor, 0f))
                    return;
                __state.Applied = true;

                // The original value is saved before the scaled one is written, and scaled values
                // are floored at 0.01.
                if (TryReadFloat(RudderSpeedField, __instance, out __state.RudderSpeed))
                {
                    __state.HasRudder = true;
                    SetFloat(RudderSpeedField, __instance,
                        Mathf.Max(0.01f, __state.RudderSpeed * s_rudderMultiplier));
                }
                if (TryReadFloat(SailForceField, __instance, out __state.SailForce))
                {
                    __state.HasSailForce = true;
                    SetFloat(SailForceField, __instance,
                        Mathf.Max(0.01f, __state.SailForce * s_sailForceMultiplier));
                }
                if (TryReadFloat(BackwardForceField, __instance, out __state.BackwardForce))
                {
                    __state.HasBackwardForce = true;
                    SetFloat(BackwardForceField, __instance,
                        Mathf.Max(0.01f, __state.BackwardForce * s_backwardForceMultiplier));
                }
            }

            /// <summary>
            /// Restoring after every physics update keeps the multipliers from compounding across
            /// frames.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Ship __instance, ShipState __state) => Restore(__instance, __state);

            /// <summary>
            /// The finalizer also restores when the update throws, then returns the exception
            /// unchanged so it still propagates. On normal completion it runs after the postfix and
            /// writes the same saved values again.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Ship __instance, ShipState __state, Exception __exception)
            {
                Restore(__instance, __state);
                return __exception;
            }

            private static void Restore(Ship ship, ShipState state)
            {
                if (!state.Applied || ship == null)
                    return;
                if (state.HasRudder)
                    SetFloat(RudderSpeedField, ship, state.RudderSpeed);
                if (state.HasSailForce)
                    SetFloat(SailForceField, ship, state.SailForce);
                if (state.HasBackwardForce)
                    SetFloat(BackwardForceField, ship, state.BackwardForce);
            }
        }

        /// <summary>
        /// Per-call snapshot passed from prefix to postfix and finalizer. The Has flags mark which
        /// fields were actually read, so only those are written back.
        /// </summary>
        private struct ShipState
        {
            internal bool Applied;
            internal float RudderSpeed;
            internal float SailForce;
            internal float BackwardForce;
            internal bool HasRudder;
            internal bool HasSailForce;
            internal bool HasBackwardForce;
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.GetWindAngleFactor))]
        private static class ShipWindAngleFactorPatch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Ship __instance, ref float __result)
            {
                if (!s_headwindEnabled || EnvMan.instance == null ||
                    __instance == null || s_ship == null ||
                    !ReferenceEquals(__instance, s_ship))
                    return;

                // A dot product near 1 means the wind blows from straight ahead, the headwind case
                // that the thresholds cut off.
                float windDot = Vector3.Dot(
                    EnvMan.instance.GetWindDir(),
                    -__instance.transform.forward);
                // Misalignment weights the term the same way for both threshold pairs, so only the
                // threshold difference changes the ratio.
                float misalignment = Mathf.Lerp(0.7f, 1f, 1f - Mathf.Abs(windDot));
                float vanilla = 1f - Utils.LerpStep(0.75f, 0.8f, windDot);
                float improved = 1f - Utils.LerpStep(s_headwindStart, s_headwindEnd, windDot);
                float vanillaMotive = misalignment * vanilla;
                float improvedMotive = misalignment * improved;
                // When the vanilla term is usable, the result is scaled by the ratio of the
                // widened term to the vanilla term. Where the vanilla term is near zero, a ratio
                // is undefined, so the widened term becomes a floor for the result instead.
                if (vanillaMotive > 0.0001f)
                    __result = Mathf.Max(0f, __result * (improvedMotive / vanillaMotive));
                else if (improvedMotive > 0f)
                    __result = Mathf.Max(__result, improvedMotive);
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static class ShipCollisionDamagePatch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(WearNTear __instance, HitData hit)
            {
                // A multiplier of exactly 1 means there is no collision effect, so most damage
                // calls exit here.
                if (__instance == null || hit == null ||
                    Mathf.Approximately(s_collisionDamageMultiplier, 1f))
                    return;
                // Only damage to the local player's steered ship is changed, and only when the hit
                // type is a boat impact.
                Ship ship = __instance.GetComponent<Ship>();
                if (ship == null || s_ship == null || !ReferenceEquals(ship, s_ship))
                    return;
                if (!IsBoatImpact(hit))
                    return;
                hit.m_damage.Modify(s_collisionDamageMultiplier);
            }

            private static bool IsBoatImpact(HitData hit)
            {
                try
                {
                    // The hit type is checked both by name and by enum value; any exception counts
                    // as not a boat impact.
                    return string.Equals(hit.m_hitType.ToString(), "Boat",
                        StringComparison.OrdinalIgnoreCase) || hit.m_hitType == HitData.HitType.Boat;
                }
                catch { return false; }
            }
        }
    }
}
