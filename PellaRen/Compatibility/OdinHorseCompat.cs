/*
 * Detects whether the OdinHorse plugin is loaded and, if so, finds its static boolean mount-check
 * methods by reflection so callers can ask whether a player is mounted. Plugin presence is
 * resolved once by TryResolvePlugin and cached in the static fields until Warmup clears that
 * cache. EnsureBound then discovers predicates for the resolved assembly and reuses them while
 * that assembly instance stays the same. IsMounted tries the vanilla riding check first, then each
 * discovered predicate, then the attached state. Reflective steps swallow their exceptions and
 * fall back to false, an empty array or a status string rather than throwing.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PellaRen.Compatibility
{
    /// <summary>
    /// Optional OdinHorse capability bridge.  There is deliberately no version,
    /// hash, or assembly-MVID acceptance policy here.
    /// </summary>
    internal static class OdinHorseCompat
    {
        internal const string PluginGuid = "ModAuthor.OdinHorse";
        /// <summary>
        /// Starts as an empty array, not null, so loops and Length checks work before any binding
        /// has run.
        /// </summary>
        private static MethodInfo[] s_mountPredicates = Array.Empty<MethodInfo>();
        private static Assembly s_assembly;
        /// <summary>
        /// True only while s_mountPredicates holds the result of discovery over s_assembly.
        /// </summary>
        private static bool s_bound;
        /// <summary>
        /// Set on the first status log and never cleared, so the status line appears once per
        /// process even across Warmup calls.
        /// </summary>
        private static bool s_logged;
        /// <summary>
        /// Caches the lookup result, including a negative one; a plugin loaded after the first
        /// lookup is not seen until Warmup resets this flag.
        /// </summary>
        private static bool s_presenceResolved;
        private static bool s_isActive;
        private static PluginInfo s_pluginInfo;
        private static Assembly s_pluginAssembly;

        /// <summary>
        /// The first read performs the full plugin lookup; later reads return the cached result.
        /// </summary>
        internal static bool IsActive
        {
            get
            {
                PluginInfo ignoredInfo;
                Assembly ignoredAssembly;
                return TryResolvePlugin(out ignoredInfo, out ignoredAssembly);
            }
        }

        /// <summary>
        /// Reports the plugin metadata version, else the assembly version, else "unknown", and
        /// "not-loaded" when the plugin was not resolved.
        /// </summary>
        internal static string Version
        {
            get
            {
                PluginInfo info;
                Assembly assembly;
                if (!TryResolvePlugin(out info, out assembly)) return "not-loaded";
                try
                {
                    if (info != null && info.Metadata != null && info.Metadata.Version != null)
                        return info.Metadata.Version.ToString();
                    if (assembly != null && assembly.GetName().Version != null)
                        return assembly.GetName().Version.ToString();
                }
                catch { }
                return "unknown";
            }
        }

        internal static string BindingStatus
        {
            get
            {
                // Binds without logging, which also keeps LogStatusOnce, which reads this
                // property, from re-entering the logging path.
                EnsureBound(false);
                // "vanilla-fallback" means the plugin was found but no matching predicate was
                // discovered, so IsMounted relies on IsRiding and IsAttached alone.
                return !IsActive ? "inactive" : s_mountPredicates.Length > 0 ? "mounted-capability" : "vanilla-fallback";
            }
        }

        internal static void Warmup()
        {
            // Forces a fresh plugin lookup before binding, so an assembly loaded since the last
            // lookup can be found and bound.
            s_presenceResolved = false;
            EnsureBound(true);
        }

        internal static bool IsMounted(Player player)
        {
            if (player == null) return false;
            // The vanilla riding check wins first and is the only check made when OdinHorse is not
            // active.
            try { if (player.IsRiding()) return true; } catch { }
            if (!IsActive) return false;
            EnsureBound(false);
            // Any predicate reporting true is enough; one that throws, returns a non-bool or
            // cannot take this player is skipped.
            for (int i = 0; i < s_mountPredicates.Length; i++)
            {
                bool result;
                if (TryInvokePredicate(s_mountPredicates[i], player, out result) && result) return true;
            }
            // Last resort while the plugin is active: being attached to something counts as
            // mounted, and an exception counts as not mounted.
            try { return player.IsAttached(); } catch { return false; }
        }

        private static void EnsureBound(bool log)
        {
            Assembly assembly;
            PluginInfo info;
            // When the plugin is not resolved the binding is cleared, so predicates from an
            // earlier assembly are never invoked.
            if (!TryResolvePlugin(out info, out assembly))
            {
                s_assembly = null;
                s_mountPredicates = Array.Empty<MethodInfo>();
                s_bound = false;
                return;
            }
            // Rediscovery runs only when the resolved assembly instance differs from the one
            // already bound.
            if (s_bound && ReferenceEquals(s_assembly, assembly))
            {
                if (log) LogStatusOnce();
                return;
            }
            s_assembly = assembly;
            s_mountPredicates = DiscoverMountPredicates(assembly);
            s_bound = true;
            if (log) LogStatusOnce();
        }

        private static MethodInfo[] DiscoverMountPredicates(Assembly assembly)
        {
            if (assembly == null) return Array.Empty<MethodInfo>();
            var methods = new List<MethodInfo>();
            try
            {
                // The known type is searched first; the broad scan below runs only if it yields no
                // predicate.
                var direct = assembly.GetType("OdinHorse.MountedAttacks", false);
                AddPredicates(direct, methods);
                if (methods.Count == 0)
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                    if (types != null)
                    {
                        for (int i = 0; i < types.Length; i++)
                        {
                            Type type = types[i];
                            if (type == null) continue;
                            // Only types whose simple or full name contains "Mounted", ignoring
                            // case, are searched, for example a type named MountedAttacks.
                            if (type.Name.IndexOf("Mounted", StringComparison.OrdinalIgnoreCase) < 0 &&
                                (type.FullName != null && type.FullName.IndexOf("Mounted", StringComparison.OrdinalIgnoreCase) < 0))
                                continue;
                            AddPredicates(type, methods);
                        }
                    }
                }
            }
            catch { }
            return methods.ToArray();
        }

        private static void AddPredicates(Type type, List<MethodInfo> methods)
        {
            if (type == null || methods == null) return;
            MethodInfo[] all;
            // Only static methods are gathered because TryInvokePredicate invokes them with a null
            // target.
            try { all = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic); }
            catch { return; }
            for (int i = 0; i < all.Length; i++)
            {
                MethodInfo method = all[i];
                // Candidates must return bool and be named IsMounted or IsRidingHorse, ignoring
                // case.
                if (method == null || method.ReturnType != typeof(bool)) continue;
                string name = method.Name ?? string.Empty;
                if (!name.Equals("IsMounted", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("IsRidingHorse", StringComparison.OrdinalIgnoreCase))
                    continue;
                ParameterInfo[] parameters;
                try { parameters = method.GetParameters(); }
                catch { continue; }
                // Accepted shapes are no parameters, or one by-value parameter whose type can hold
                // a Player or a Character, such as Character itself or object.
                if (parameters.Length == 0) AddUnique(methods, method);
                else if (parameters.Length == 1 && !parameters[0].ParameterType.IsByRef &&
                         (parameters[0].ParameterType.IsAssignableFrom(typeof(Player)) ||
                          parameters[0].ParameterType.IsAssignableFrom(typeof(Character))))
                    AddUnique(methods, method);
            }
        }

        private static void AddUnique(List<MethodInfo> methods, MethodInfo method)
        {
            // Keeps each method once, in the order it was first found.
            for (int i = 0; i < methods.Count; i++) if (methods[i] == method) return;
            methods.Add(method);
        }

        private static bool TryInvokePredicate(MethodInfo method, Player player, out bool value)
        {
            value = false;
            if (method == null || player == null) return false;
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                object raw;
                if (parameters.Length == 0)
                {
                    // A parameterless predicate cannot say which player it checks, so its answer
                    // is used only for the local player.
                    if (player != Player.m_localPlayer) return false;
                    raw = method.Invoke(null, null);
                }
                else if (parameters.Length == 1 && parameters[0].ParameterType.IsInstanceOfType(player))
                    raw = method.Invoke(null, new object[] { player });
                else return false;
                // A non-bool result, including null, counts as a failed call rather than as false.
                if (raw is bool)
                {
                    value = (bool)raw;
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static bool TryResolvePlugin(out PluginInfo info, out Assembly assembly)
        {
            // After the first lookup every call returns the cached result until Warmup clears
            // s_presenceResolved.
            if (s_presenceResolved)
            {
                info = s_pluginInfo;
                assembly = s_pluginAssembly;
                return s_isActive;
            }

            // Marked resolved before searching, so a lookup that finds nothing or throws is still
            // cached as inactive.
            s_presenceResolved = true;
            s_isActive = false;
            s_pluginInfo = null;
            s_pluginAssembly = null;

            try
            {
                PluginInfo known;
                // Stage one: exact GUID match, accepted only when the plugin has a live instance
                // to take the assembly from.
                if (Chainloader.PluginInfos.TryGetValue(PluginGuid, out known) && known != null)
                {
                    Assembly candidate = known.Instance != null ? known.Instance.GetType().Assembly : null;
                    if (candidate != null)
                    {
                        s_pluginInfo = known;
                        s_pluginAssembly = candidate;
                        s_isActive = true;
                    }
                }

                if (!s_isActive)
                {
                    // Stage two: any entry whose key equals the GUID ignoring case, whose metadata
                    // name contains "OdinHorse", or whose assembly is named "OdinHorse"; the first
                    // such entry with an instance ends the search.
                    foreach (KeyValuePair<string, PluginInfo> entry in Chainloader.PluginInfos)
                    {
                        PluginInfo candidate = entry.Value;
                        string key = entry.Key ?? string.Empty;
                        string name = candidate == null || candidate.Metadata == null ? string.Empty : candidate.Metadata.Name ?? string.Empty;
                        Assembly candidateAssembly = candidate != null && candidate.Instance != null ? candidate.Instance.GetType().Assembly : null;
                        string assemblyName = candidateAssembly != null ? candidateAssembly.GetName().Name ?? string.Empty : string.Empty;
                        if (!key.Equals(PluginGuid, StringComparison.OrdinalIgnoreCase) &&
                            name.IndexOf("OdinHorse", StringComparison.OrdinalIgnoreCase) < 0 &&
                            !assemblyName.Equals("OdinHorse", StringComparison.OrdinalIgnoreCase))
                            continue;
                        s_pluginInfo = candidate;
                        s_pluginAssembly = candidateAssembly;
                        s_isActive = candidateAssembly != null;
                        if (s_isActive) break;
                    }
                }

                if (!s_isActive)
                {
                    // Stage three: a loaded assembly named "OdinHorse" that defines
                    // OdinHorse.MountedAttacks counts as active even without a plugin entry,
                    // leaving info as the earlier stages stored it.
                    Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < loaded.Length; i++)
                    {
                        Assembly candidate = loaded[i];
                        if (candidate == null) continue;
                        string assemblyName = string.Empty;
                        try { assemblyName = candidate.GetName().Name ?? string.Empty; } catch { }
                        if (!assemblyName.Equals("OdinHorse", StringComparison.OrdinalIgnoreCase)) continue;
                        Type marker = null;
                        try { marker = candidate.GetType("OdinHorse.MountedAttacks", false); } catch { }
                        if (marker == null) continue;
                        s_pluginAssembly = candidate;
                        s_isActive = true;
                        break;
                    }
                }
            }
            catch { }

            info = s_pluginInfo;
            assembly = s_pluginAssembly;
            return s_isActive;
        }

        private static void LogStatusOnce()
        {
            // Logging is skipped when no logger exists, and s_logged stays false so a later call
            // can still log.
            if (s_logged || BesRuntime.Log == null) return;
            s_logged = true;
            if (!IsActive)
                BesRuntime.Log.LogInfo("[BES/OdinHorse] OdinHorse not present; vanilla riding state is used.");
            else
                BesRuntime.Log.LogInfo("[BES/OdinHorse] Capability bridge active for OdinHorse " + Version + ": " +
                                       BindingStatus + ", predicates=" + s_mountPredicates.Length +
                                       ". No external version/hash/MVID gate is used.");
        }
    }
}
