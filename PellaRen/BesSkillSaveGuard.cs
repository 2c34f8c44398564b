/*
 * Guards Skills.Save by repairing the skill dictionary just before it is serialized and undoing
 * the repairs afterwards. The prefix walks a copy of m_skillData. It drops null entries, and gives
 * entries whose SkillDef is null or mismatched either a re-queried definition or a throwaway one.
 * Each change is recorded in a SaveState that Harmony passes to the postfix and finalizer. Restore
 * puts back the null entries and the original SkillDefs, while re-queried definitions stay in
 * place after the save.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    internal static class BesSkillSaveGuard
    {
        /// <summary>
        /// Per-call record of what the prefix changed, handed by Harmony from the prefix to the
        /// postfix and finalizer as __state.
        /// </summary>
        private sealed class SaveState
        {
            /// <summary>
            /// Set on the first Restore so the later calls from the catch block, postfix and
            /// finalizer do nothing twice.
            /// </summary>
            internal bool Restored;

            /// <summary>
            /// Keys whose value was null; they are removed before the save and re-added by Restore.
            /// </summary>
            internal readonly List<Skills.SkillType> EmptyKeys = new List<Skills.SkillType>();
            /// <summary>
            /// One entry per skill given a temporary SkillDef, holding the m_info it had before so
            /// Restore can revert it.
            /// </summary>
            internal readonly List<TemporaryInfo> TemporaryInfos = new List<TemporaryInfo>();
        }

        private struct TemporaryInfo
        {
            internal Skills.Skill Skill;
            internal Skills.SkillDef Injected;
            internal Skills.SkillDef Original;
        }

        private static void Restore(Skills skills, SaveState state)
        {
            if (state == null || state.Restored) return;
            state.Restored = true;

            for (int i = 0; i < state.TemporaryInfos.Count; i++)
            {
                TemporaryInfo item = state.TemporaryInfos[i];
                // Reverts only while m_info is still the injected object, so a definition assigned
                // during the save is not overwritten.
                if (item.Skill != null && ReferenceEquals(item.Skill.m_info, item.Injected))
                    item.Skill.m_info = item.Original;
            }

            // The SkillDef reverts above run even when the dictionary is gone; only re-adding keys
            // needs it.
            if (skills == null || skills.m_skillData == null) return;
            for (int i = 0; i < state.EmptyKeys.Count; i++)
            {
                Skills.SkillType key = state.EmptyKeys[i];
                // Re-adds the null value only when the key is absent, so an entry created while
                // saving is kept.
                if (!skills.m_skillData.ContainsKey(key)) skills.m_skillData[key] = null;
            }
        }

        /// <summary>
        /// Lists the Harmony IDs patching Skills.Save for the error message. It returns "none"
        /// without patch info and "unavailable" if the lookup throws, so building the log line
        /// cannot fail.
        /// </summary>
        private static string GetSavePatchOwners()
        {
            try
            {
                MethodInfo original = AccessTools.Method(typeof(Skills), "Save", new[] { typeof(ZPackage) });
                Patches patches = original != null ? Harmony.GetPatchInfo(original) : null;
                return patches != null && patches.Owners != null ? string.Join(", ", patches.Owners) : "none";
            }
            catch { return "unavailable"; }
        }

        private static void Warn(string message)
        {
            if (BesRuntime.Log != null) BesRuntime.Log.LogWarning("[BES save guard] " + message);
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.Save), new[] { typeof(ZPackage) })]
        private static class Skills_Save_ValidateEntries_Patch
        {
            // Priority.Last and HarmonyAfter place this prefix after other prefixes, so it checks
            // the dictionary as they left it.
            [HarmonyPriority(Priority.Last)]
            [HarmonyPrefix]
            [HarmonyAfter("M2Valheim.SkillsReworked")]
            private static void Prefix(Skills __instance, out SaveState __state)
            {
                __state = new SaveState();
                // A fresh SaveState is created first so the postfix and finalizer always receive a
                // non-null state, even when there is nothing to check.
                if (__instance == null || __instance.m_skillData == null) return;

                try
                {
                    List<KeyValuePair<Skills.SkillType, Skills.Skill>> snapshot =
                        new List<KeyValuePair<Skills.SkillType, Skills.Skill>>(__instance.m_skillData);
                    foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in snapshot)
                    {
                        Skills.SkillType type = pair.Key;
                        Skills.Skill skill = pair.Value;

                        if (skill == null)
                        {
                            __state.EmptyKeys.Add(type);
                            Warn("Null skill entry " + (int)type +
                                 " excluded from this save (no level or XP to serialize).");
                            continue;
                        }

                        Skills.SkillDef info = skill.m_info;
                        if (info != null)
                        {
                            if (info.m_skill == type) continue;

                            // Mismatched entries of built-in or collision-disabled skills are left alone.
                            if (!BrivovelSkillSystem.IsCustomSkill(type) ||
                                BrivovelSkillSystem.IsCollisionDisabled(type))
                            {
                                Warn("Skill dictionary key " + (int)type +
                                     " has definition ID " + (int)info.m_skill +
                                     "; foreign mapping left unchanged.");
                                continue;
                            }
                        }

                        // Re-query the definition before falling back to a temporary one.
                        Skills.SkillDef restored = null;
                        // A failing lookup is only logged; restored stays null and the temporary
                        // definition is used.
                        try { restored = __instance.GetSkillDef(type); }
                        catch (Exception lookupEx) { Warn("GetSkillDef(" + (int)type + ") failed: " + lookupEx.Message); }

                        // A re-queried definition is kept only if its ID matches the key, and it
                        // is not recorded, so it stays after the save.
                        if (restored != null && restored.m_skill == type)
                        {
                            skill.m_info = restored;
                            Warn("Restored missing SkillDef for skill " + (int)type + ".");
                            continue;
                        }

                        // Minimal definition carrying the key's ID; the warning below gives its
                        // purpose as keeping the skill's XP in the save.
                        Skills.SkillDef temporary = new Skills.SkillDef
                        {
                            m_skill = type,
                            m_description = "",
                            m_increseStep = 1f
                        };
                        __state.TemporaryInfos.Add(new TemporaryInfo
                        {
                            Skill = skill,
                            Original = info,
                            Injected = temporary
                        });
                        skill.m_info = temporary;
                        Warn("Skill " + (int)type +
                             " has no registered definition; using a temporary save-only SkillDef to preserve its XP.");
                    }

                    // Null keys are removed after the loop. For example, {A: skill, 9001: null} is
                    // saved with only A, and Restore later re-adds 9001 with a null value.
                    for (int i = 0; i < __state.EmptyKeys.Count; i++)
                    {
                        Skills.SkillType key = __state.EmptyKeys[i];
                        Skills.Skill value;
                        if (__instance.m_skillData.TryGetValue(key, out value) && value == null)
                            __instance.m_skillData.Remove(key);
                    }
                }
                catch (Exception ex)
                {
                    // Undoes whatever was changed before the exception, so the save proceeds with
                    // the dictionary unrepaired rather than half-repaired.
                    Restore(__instance, __state);
                    if (BesRuntime.Log != null)
                        BesRuntime.Log.LogError("[BES save guard] Pre-save validation failed: " + ex);
                }
            }

            [HarmonyPostfix]
            private static void Postfix(Skills __instance, SaveState __state)
            {
                // Runs only when Save returned normally; the finalizer covers the throwing case.
                Restore(__instance, __state);
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Skills __instance, SaveState __state, Exception __exception)
            {
                // Restores even when Save threw; returning __exception unchanged lets the
                // exception propagate.
                Restore(__instance, __state);
                if (__exception != null && BesRuntime.Log != null)
                    BesRuntime.Log.LogError("[BES save guard] Skills.Save still failed after entry validation. " +
                                            "Check other Harmony prefixes/transpilers and preceding skill-ID warnings. Patch owners: " +
                                            GetSavePatchOwners() + ". " + __exception);
                return __exception;
            }
        }
    }
}
