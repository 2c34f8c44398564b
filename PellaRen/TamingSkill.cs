/*
 * Hooks into the game's taming loop to give taming skill progress to the local player and to
 * change how fast a creature tames. A Harmony prefix on Tameable.TamingUpdate records each
 * creature's tameness and tamed state. When this client owns the creature and a multiplier other
 * than 1 applies, the prefix also copies the remaining tame time into a state struct. The postfix
 * rescales the time the update consumed and then observes progress again. Per-creature state lives
 * in a table keyed by the Tameable. A second patch reports breeding when MakePregnant turns a
 * creature that was not pregnant into a pregnant one.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    public sealed class TamingSkill : BaseSkill
    {
        private static TamingSkill _instance;
        /// <summary>
        /// Created lazily on first access; the base constructor receives skill id 15008 and its two
        /// names.
        /// </summary>
        public static TamingSkill Instance => _instance ?? (_instance = new TamingSkill());
        private TamingSkill() : base(15008, "tamingskill", "taming") { }

        /// <summary>
        /// A ConditionalWeakTable does not keep its keys alive, so entries go away with their
        /// Tameable; ResetRuntimeState swaps in an empty table and drops all observation history.
        /// </summary>
        private static ConditionalWeakTable<Tameable, ComponentCache> Components =
            new ConditionalWeakTable<Tameable, ComponentCache>();
        /// <summary>
        /// Reflection handles to Tameable methods; AccessTools yields null when a method is not
        /// found, and every caller checks for null before invoking.
        /// </summary>
        private static readonly MethodInfo GetTamenessMethod = AccessTools.Method(typeof(Tameable), "GetTameness");
        private static readonly MethodInfo GetRemainingTimeMethod = AccessTools.Method(typeof(Tameable), "GetRemainingTime");
        private static readonly MethodInfo DecreaseRemainingTimeMethod = AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime");

        internal static void ResetRuntimeState()
        {
            Components = new ConditionalWeakTable<Tameable, ComponentCache>();
        }

        private static ComponentCache GetComponents(Tameable tameable)
        {
            ComponentCache cache;
            if (!Components.TryGetValue(tameable, out cache))
            {
                cache = new ComponentCache();
                Components.Add(tameable, cache);
            }
            return cache;
        }

        /// <summary>
        /// Looks up the Character component once and sets CharacterResolved even when the result is
        /// null, so a creature without a Character is not searched again on every update.
        /// </summary>
        private static Character GetCharacter(Tameable tameable)
        {
            if (tameable == null) return null;
            var cache = GetComponents(tameable);
            if (!cache.CharacterResolved)
            {
                cache.CharacterResolved = true;
                cache.Character = tameable.GetComponent<Character>();
            }
            return cache.Character;
        }

        /// <summary>
        /// Returns the local player only if the skill is enabled, the player is inside the
        /// influence radius and no other player is closer. The radius is the setting floored at 1,
        /// or 30 without settings; a radius of 30 compares the squared distance against 900. If
        /// GetClosestPlayer throws, that check is skipped and the local player is still returned.
        /// </summary>
        private static Player GetResponsibleLocalPlayer(Vector3 position)
        {
            var local = Player.m_localPlayer;
            if (local == null || !BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return null;

            var config = BesRuntime.Settings;
            float radius = config != null ? Mathf.Max(1f, config.TamingInfluenceRadius.Value) : 30f;
            if ((local.transform.position - position).sqrMagnitude > radius * radius) return null;

            try
            {
                var closest = Player.GetClosestPlayer(position, radius);
                if (closest != null && closest != local) return null;
            }
            catch { }
            return local;
        }

        private static bool IsTamed(Tameable tameable)
        {
            if (tameable == null) return false;
            var character = GetCharacter(tameable);
            return character != null && character.IsTamed();
        }

        /// <summary>
        /// Returns false for a missing method, a null or non-finite value, or a thrown call, so
        /// callers can tell an unknown reading apart from a tameness of zero.
        /// </summary>
        private static bool TryGetTameness(Tameable tameable, out float tameness)
        {
            tameness = 0f;
            if (tameable == null || GetTamenessMethod == null) return false;
            try
            {
                object value = GetTamenessMethod.Invoke(tameable, null);
                if (value == null) return false;
                tameness = Convert.ToSingle(value);
                if (float.IsNaN(tameness) || float.IsInfinity(tameness)) return false;
                // Whole numbers (the game's 0..100 reading) and values above 1 and up to 100 are
                // read as percentages. For example, 45 becomes 0.45 and 1 becomes 0.01. Anything
                // else is clamped to 0..1.
                if (value is int || (tameness > 1.0001f && tameness <= 100f)) tameness *= 0.01f;
                tameness = Mathf.Clamp01(tameness);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the current reading with the stored baseline and reports the difference. The
        /// first call for a creature only seeds the baseline, so a creature met partway through
        /// taming grants none of its earlier progress. The baseline is updated before the player
        /// and config checks, so progress made while no player is responsible is absorbed and never
        /// reported later. For example, last 0.30 and now 0.45 reports 0.15, while any drop clamps
        /// to 0 and reports nothing.
        /// </summary>
        private static void ObserveTamingProgress(Tameable tameable, Player responsiblePlayer)
        {
            if (tameable == null) return;
            var cache = GetComponents(tameable);
            bool tamed = IsTamed(tameable);
            float tameness;
            bool hasTameness = TryGetTameness(tameable, out tameness);

            if (!cache.ObservationInitialized)
            {
                cache.ObservationInitialized = true;
                cache.LastTamed = tamed;
                // Without a tameness reading, the tamed flag stands in as 1 or 0.
                cache.LastTameness = hasTameness ? tameness : (tamed ? 1f : 0f);
                return;
            }

            float lastTameness = cache.LastTameness;
            bool wasTamed = cache.LastTamed;
            cache.LastTamed = tamed;
            // When tameness cannot be read and the creature is not tamed, the previous baseline is
            // kept.
            if (hasTameness) cache.LastTameness = tameness;
            else if (tamed) cache.LastTameness = 1f;

            if (responsiblePlayer == null) return;
            var config = BesRuntime.Settings;
            if (config == null || !config.TamingEnabled.Value) return;

            if (hasTameness)
            {
                float progress = Mathf.Clamp01(tameness - lastTameness);
                if (progress > 0f)
                    TamingIntegrationApi.ReportProgress(responsiblePlayer, progress);
            }

            // Completion fires only on the change from not tamed to tamed, so it is reported once
            // per observation history.
            if (!wasTamed && tamed)
                TamingIntegrationApi.ReportCompletion(responsiblePlayer);
        }

        private static bool TryGetRemainingTime(Tameable tameable, out float remaining)
        {
            remaining = 0f;
            if (tameable == null || GetRemainingTimeMethod == null) return false;
            try
            {
                object value = GetRemainingTimeMethod.Invoke(tameable, null);
                if (value == null) return false;
                remaining = Convert.ToSingle(value);
                return !float.IsNaN(remaining) && !float.IsInfinity(remaining) && remaining >= 0f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the owner of a valid network view may change the creature's timer.
        /// </summary>
        private static bool IsAuthoritativeOwner(Tameable tameable)
        {
            if (tameable == null) return false;
            try
            {
                var view = tameable.GetComponent<ZNetView>();
                return view != null && view.IsValid() && view.IsOwner();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rescales the time the original update took off the timer: elapsed = before − after,
        /// scaled = elapsed / multiplier, with the multiplier floored at 0.1. With multiplier 0.5
        /// and elapsed 2, scaled is 4 and the extra 2 is passed to DecreaseRemainingTime. With
        /// multiplier 2, scaled is 1 and extra is −1, which takes the ZDO branch instead. Nothing
        /// is done if no time elapsed, the creature became tamed, or this client is not the owner.
        /// </summary>
        private static void ApplyObservedTamingSpeed(Tameable tameable, TamingTimeState state)
        {
            if (tameable == null || !state.CanAdjustProgress || Mathf.Approximately(state.TimeMultiplier, 1f)) return;
            if (!IsAuthoritativeOwner(tameable) || IsTamed(tameable)) return;

            float remainingAfter;
            if (!TryGetRemainingTime(tameable, out remainingAfter)) return;
            float elapsed = state.RemainingBefore - remainingAfter;
            if (elapsed <= 0.0001f) return;

            float scaled = elapsed / Mathf.Max(0.1f, state.TimeMultiplier);
            float extra = scaled - elapsed;
            if (extra > 0.0001f && DecreaseRemainingTimeMethod != null)
            {
                try { DecreaseRemainingTimeMethod.Invoke(tameable, new object[] { extra }); }
                catch { }
            }
            else if (extra < -0.0001f)
            {
                try
                {
                    var view = tameable.GetComponent<ZNetView>();
                    ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    if (zdo == null) return;
                    // Sets the remaining time to before minus the scaled time, floored at 0. In
                    // the example this gives before − 1, so the creature advances by only half of
                    // what the update consumed.
                    zdo.Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, state.RemainingBefore - scaled));
                }
                catch { }
            }
        }

        private sealed class ComponentCache
        {
            internal bool CharacterResolved;
            internal Character Character;
            internal bool ObservationInitialized;
            internal float LastTameness;
            internal bool LastTamed;
        }

        /// <summary>
        /// Passed from prefix to postfix through Harmony's __state; the default value has
        /// CanAdjustProgress false, which tells the postfix to skip the rescale.
        /// </summary>
        private struct TamingTimeState
        {
            internal bool CanAdjustProgress;
            internal float RemainingBefore;
            internal float TimeMultiplier;
        }

        [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
        private static class Tameable_TamingUpdate_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Tameable __instance, ref TamingTimeState __state)
            {
                // Reset first so that every early return leaves nothing for the postfix to adjust.
                __state = default(TamingTimeState);
                if (__instance == null) return;
                // When the compatibility hook says another runtime owns taming, both prefix and
                // postfix stand aside.
                if (PellaRen.Compatibility.MonsterMayhemTamingCompat.OwnsTamingRuntime) return;

                var player = GetResponsibleLocalPlayer(__instance.transform.position);
                // Observing before the original runs means progress is measured across each
                // update.
                ObserveTamingProgress(__instance, player);

                if (IsTamed(__instance)) return;
                var config = BesRuntime.Settings;
                if (config == null || !config.TamingEnabled.Value || player == null) return;

                float multiplier = TamingIntegrationApi.GetTamingTimeMultiplier(player);
                if (Mathf.Approximately(multiplier, 1f)) return;

                if (!IsAuthoritativeOwner(__instance)) return;
                float remaining;
                if (!TryGetRemainingTime(__instance, out remaining)) return;

                // These three fields are filled only after every check above has passed.
                __state.CanAdjustProgress = true;
                __state.RemainingBefore = remaining;
                __state.TimeMultiplier = multiplier;
            }

            [HarmonyPostfix]
            private static void Postfix(Tameable __instance, TamingTimeState __state)
            {
                if (__instance == null) return;
                if (PellaRen.Compatibility.MonsterMayhemTamingCompat.OwnsTamingRuntime) return;

                ApplyObservedTamingSpeed(__instance, __state);
                // Runs after the rescale so the stored baseline reflects the adjusted timer.
                ObserveTamingProgress(__instance, GetResponsibleLocalPlayer(__instance.transform.position));
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Tameable __instance, TamingTimeState __state,
                Exception __exception)
            {
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Procreation), "MakePregnant")]
        private static class Procreation_MakePregnant_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Procreation __instance, ref bool __state)
            {
                // Records whether the creature was already pregnant before the call.
                __state = __instance != null && __instance.IsPregnant();
            }

            [HarmonyPostfix]
            private static void Postfix(Procreation __instance, bool __state)
            {
                // Breeding is reported only when this call changed the creature from not pregnant
                // to pregnant.
                if (__instance == null || __state || !__instance.IsPregnant()) return;
                if (PellaRen.Compatibility.MonsterMayhemTamingCompat.OwnsTamingRuntime) return;
                var player = GetResponsibleLocalPlayer(__instance.transform.position);
                if (player == null) return;

                var config = BesRuntime.Settings;
                if (config == null || !config.TamingEnabled.Value) return;

                TamingIntegrationApi.ReportBreeding(player);
            }
        }
    }
}
