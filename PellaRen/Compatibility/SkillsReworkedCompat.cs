/*
 * Finds an optional SR plugin at runtime, through BepInEx's plugin table and the loaded
 * assemblies, and reaches it only through reflection. Presence is resolved once, and again on each
 * Warmup. EnsureInitialized then binds a set of static SR methods by candidate names and signature
 * checks. Each binding can be null on its own, and a failed bind is retried at most once a minute.
 * The internal queries (ownership, effective skill level, character level and progress, attribute
 * name) use the bound methods and fall back to other bindings or to Valheim's own Skills data when
 * one is missing or fails. Per-skill ownership answers are cached until RefreshSkillMapping or
 * Warmup clears them, and a Harmony prefix adds BES skill aliases to SR's name resolver.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PellaRen.Compatibility
{
    /// <summary>
    /// Runtime-discovered handoff layer to SkillsReworked's capability APIs.
    ///
    /// Descriptor/version files are intentionally not read. BES asks SR for the
    /// active mapping, progression owner, effective level and stat-option shapes.
    /// </summary>
    internal static class SkillsReworkedCompat
    {
        /// <summary>
        /// Used for the exact Chainloader lookup. The case-insensitive "SkillsReworked" fragment
        /// scans run only when that lookup finds no plugin or no plugin instance.
        /// </summary>
        internal const string PluginGuid = "M2Valheim.SkillsReworked";

        /// <summary>
        /// Becomes true only after a bind pass finishes without an exception. While it is true and
        /// s_srAssembly is set, EnsureInitialized returns at once without rebinding.
        /// </summary>
        private static bool s_initialized;
        /// <summary>
        /// Together with s_nextInitializationRetryAt, this gates repeat bind attempts. Warmup
        /// clears both so a new attempt can run at once.
        /// </summary>
        private static bool s_initializationAttempted;
        private static float s_nextInitializationRetryAt;
        /// <summary>
        /// Presence is resolved lazily on the first IsActive or Version read. After that it is
        /// resolved again only when Warmup forces it.
        /// </summary>
        private static bool s_presenceResolved;
        /// <summary>
        /// True when either a matching plugin entry or a matching assembly was found, even if the
        /// plugin has no instance yet.
        /// </summary>
        private static bool s_isActive;
        /// <summary>
        /// Set by presence resolution when an assembly is found and by a successful bind. Presence
        /// resolution never sets it back to null, so an assembly found earlier is kept.
        /// </summary>
        private static Assembly s_srAssembly;

        // Invocation scratch arrays avoid one object[] allocation per UI/cache
        // query, including every refresh while the SR page is visible.
        [ThreadStatic] private static object[] t_oneArg;
        /// <summary>
        /// ThreadStatic fields have no per-thread initializer, so InvokeOne and InvokeTwo create
        /// each array on first use through the ?? assignment.
        /// </summary>
        [ThreadStatic] private static object[] t_twoArgs;

        // Optional discovered members. All bindings remain nullable so BES can
        // still operate as a standalone / pinned-version mod if SR changes only
        // one helper surface.

        private static readonly string[] ApiTypeNames =
        {
            "SkillsReworked.Api.SkillsReworkedApi",
            "SkillsReworkedApi"
        };

        /// <summary>
        /// Each list is tried in order as full names through Assembly.GetType. After that, every
        /// entry reduced to its simple name is matched case-insensitively against all loadable
        /// types.
        /// </summary>
        private static readonly string[] MappingTypeNames =
        {
            "SkillsReworked.Systems.Attributes.AttributeMappingService",
            "AttributeMappingService"
        };

        private static readonly string[] AttributePointTypeNames =
        {
            "SkillsReworked.Systems.Attributes.AttributePointService",
            "AttributePointService"
        };

        private static readonly string[] AttributeApplyTypeNames =
        {
            "SkillsReworked.Systems.Attributes.AttributeApplyService",
            "AttributeApplyService"
        };

        private static readonly string[] AttributeRegistryTypeNames =
        {
            "SkillsReworked.Bootstrap.AttributeRegistry",
            "AttributeRegistry"
        };

        /// <summary>
        /// Three candidates, so a type named LevelProgressionService is also accepted as the level
        /// service.
        /// </summary>
        private static readonly string[] LevelServiceTypeNames =
        {
            "SkillsReworked.Systems.Progression.LevelSkillService",
            "LevelSkillService",
            "LevelProgressionService"
        };

        // Per-skill ownership answers. Cleared whenever the mapping is
        // refreshed or the bridge is warmed up again.
        private static readonly Dictionary<Skills.SkillType, bool> s_managedCache =
            new Dictionary<Skills.SkillType, bool>();
        /// <summary>
        /// Holds IsVirtualSkill answers, false ones included, so each skill is queried at most once
        /// between cache clears.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, bool> s_virtualCache =
            new Dictionary<Skills.SkillType, bool>();
        // Cache boxed enum values for the hot reflection invocation path
        // instead of boxing the same enum value every frame.
        private static readonly Dictionary<Skills.SkillType, object> s_boxedSkillTypes =
            new Dictionary<Skills.SkillType, object>();
        /// <summary>
        /// Keeps one parameter array per bound method, so the per-call argument builders don't
        /// query reflection again each time.
        /// </summary>
        private static readonly Dictionary<MethodInfo, ParameterInfo[]> s_parameterCache =
            new Dictionary<MethodInfo, ParameterInfo[]>();

        /// <summary>
        /// The flag and value are set together after the first non-null answer from the level-skill
        /// getter. Only Warmup resets them; RefreshSkillMapping leaves them alone.
        /// </summary>
        private static bool s_levelSkillTypeCached;
        private static Skills.SkillType s_cachedLevelSkillType = Skills.SkillType.None;

        /// <summary>
        /// Each binding is a static method that is invoked with a null target, or null when no
        /// candidate matched its shape. Every caller checks for null before invoking.
        /// </summary>
        private static MethodInfo s_getCharacterLevel;
        private static MethodInfo s_getSkillLevel;
        private static MethodInfo s_getLevelSkillType;
        private static MethodInfo s_isManagedSkill;
        private static MethodInfo s_getAttributeFor;
        private static MethodInfo s_tryGetAttributeFor;
        private static MethodInfo s_getAttributeLevel;
        private static MethodInfo s_getCurrentLevelFraction;
        /// <summary>
        /// These three bindings are invoked only from RefreshSkillMapping, in the order reset,
        /// invalidate, rebuild.
        /// </summary>
        private static MethodInfo s_resetNameLookup;
        private static MethodInfo s_buildNameLookup;
        private static MethodInfo s_invalidateMappingCache;
        private static MethodInfo s_applyAttributes;
        private static MethodInfo s_isAttributeSkill;
        private static MethodInfo s_tryResolveSkillName;
        /// <summary>
        /// Set after the Harmony patch succeeds, so the prefix is installed at most once per
        /// process.
        /// </summary>
        private static bool s_nameResolverPatched;
        /// <summary>
        /// Nothing resets this flag, so only the first bind-time or query-time failure message is
        /// ever written.
        /// </summary>
        private static bool s_loggedBindFailure;
        /// <summary>
        /// Limits the no-mapping-capability warning in IsManaged to one line per process.
        /// </summary>
        private static bool s_loggedSemanticFallback;


        // ------------------------------------------------------------------
        // Presence + compatibility contract.
        // ------------------------------------------------------------------

        internal static bool IsActive
        {
            // Reading IsActive resolves presence on first use, so callers need no separate setup
            // call.
            get
            {
                EnsurePresenceResolved();
                return s_isActive;
            }
        }

        /// <summary>
        /// Returns the metadata version when available, the assembly version otherwise, "unknown"
        /// if neither can be read, and "not-loaded" while SR is not found.
        /// </summary>
        internal static string Version
        {
            get
            {
                EnsurePresenceResolved();
                return s_cachedVersion;
            }
        }

        private static string s_cachedVersion = "not-loaded";

        /// <summary>
        /// Looks first for the exact GUID, then for any plugin whose key or metadata name contains
        /// "SkillsReworked" ignoring case, then for any loaded assembly with that fragment in its
        /// name. Each step runs only if the step before it left its value unresolved. With force it
        /// drops the earlier answer and starts again.
        /// </summary>
        private static void EnsurePresenceResolved(bool force = false)
        {
            if (s_presenceResolved && !force)
                return;

            // Marked resolved before the lookup, so a lookup that throws is not repeated on every
            // IsActive read.
            s_presenceResolved = true;
            s_isActive = false;
            s_cachedVersion = "not-loaded";
            Assembly assembly = null;
            PluginInfo pluginInfo = null;

            try
            {
                // A plugin entry whose Instance is still null gives a pluginInfo with a null
                // assembly. In that case the assembly scan below still runs.
                if (Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo byGuid) &&
                    byGuid != null)
                {
                    pluginInfo = byGuid;
                    assembly = byGuid.Instance != null
                        ? byGuid.Instance.GetType().Assembly
                        : null;
                }

                if (pluginInfo == null)
                {
                    foreach (KeyValuePair<string, PluginInfo> kvp in Chainloader.PluginInfos)
                    {
                        string key = kvp.Key ?? string.Empty;
                        PluginInfo info = kvp.Value;
                        string name = info != null && info.Metadata != null
                            ? info.Metadata.Name ?? string.Empty
                            : string.Empty;

                        // The first entry in dictionary enumeration order whose key or name
                        // contains the fragment wins, and that match ends the loop.
                        if (key.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        pluginInfo = info;
                        assembly = info != null && info.Instance != null
                            ? info.Instance.GetType().Assembly
                            : null;
                        break;
                    }
                }

                // Runs when no plugin entry was found and also when one was found without an
                // instance, so an entry that has not been instantiated can still get its assembly.
                if (assembly == null)
                {
                    Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < assemblies.Length; i++)
                    {
                        Assembly candidate = assemblies[i];
                        if (candidate == null)
                            continue;

                        string name = string.Empty;
                        // An assembly whose name cannot be read is treated as having an empty
                        // name, so it is skipped instead of ending the scan.
                        try { name = candidate.GetName().Name ?? string.Empty; } catch { }
                        if (name.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        assembly = candidate;
                        break;
                    }
                }
            }
            catch
            {
                // BES must never fail during optional integration discovery.
            }

            // A plugin entry alone makes SR active even with no assembly. EnsureInitialized then
            // tries ResolvePluginAssembly again under its retry gate.
            s_isActive = pluginInfo != null || assembly != null;
            if (assembly != null)
                s_srAssembly = assembly;

            if (!s_isActive)
                return;

            try
            {
                // The metadata version takes priority because it reflects the plugin's declared
                // version. The assembly version is used only when no metadata version exists.
                if (pluginInfo != null && pluginInfo.Metadata != null &&
                    pluginInfo.Metadata.Version != null)
                {
                    s_cachedVersion = pluginInfo.Metadata.Version.ToString();
                }
                else if (assembly != null && assembly.GetName().Version != null)
                {
                    s_cachedVersion = assembly.GetName().Version.ToString();
                }
                else
                {
                    s_cachedVersion = "unknown";
                }
            }
            catch
            {
                s_cachedVersion = "unknown";
            }
        }

        /// <summary>
        /// Returns true once bindings exist. Returns false when SR is absent, when the retry window
        /// of an earlier attempt is still open, or when the assembly or a lookup fails. Callers
        /// usually ignore the result and rely on null checks of each binding.
        /// </summary>
        private static bool EnsureInitialized()
        {
            if (!IsActive)
                return false;

            // Both must hold: a forced presence reset does not clear s_srAssembly, and a bind that
            // threw leaves s_initialized false.
            if (s_initialized && s_srAssembly != null)
                return true;

            // Example: an attempt at realtimeSinceStartup 100 s that fails blocks every call until
            // 160 s, and those calls return false without scanning.
            if (s_initializationAttempted && Time.realtimeSinceStartup < s_nextInitializationRetryAt)
                return false;

            // Retry a failed discovery at most once per minute; otherwise
            // HUD/profile writes could repeat expensive type scans every frame
            // on a half-loaded or incompatible install.
            s_initializationAttempted = true;
            // The window is armed before the scan starts, so it covers both the missing-assembly
            // exit and the exception exit.
            s_nextInitializationRetryAt = Time.realtimeSinceStartup + 60f;

            Assembly assembly = ResolvePluginAssembly();
            if (assembly == null)
            {
                LogBindFailureOnce("SkillsReworked plugin is present but its assembly is not available yet.");
                return false;
            }

            try
            {
                // Any of these may be null. FindMethod returns null for a null type, so each
                // binding below is resolved on its own and one missing type does not stop the
                // others.
                Type api = FindType(assembly, ApiTypeNames);
                Type mapping = FindType(assembly, MappingTypeNames);
                Type attributePoints = FindType(assembly, AttributePointTypeNames);
                Type attributeApply = FindType(assembly, AttributeApplyTypeNames);
                Type attributeRegistry = FindType(assembly, AttributeRegistryTypeNames);
                Type levelService = FindType(assembly, LevelServiceTypeNames);

                // Static and NonPublic are both included because every binding is later invoked
                // with a null target and may be internal or private in SR.
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;

                // Needs exactly one parameter of type Player, Humanoid, Character or object, plus
                // a numeric return. InvokeOne later passes the Player itself.
                s_getCharacterLevel = FindMethod(
                    api,
                    new[] { "GetLevel", "GetCharacterLevel", "GetPlayerLevel" },
                    flags,
                    m =>
                    {
                        var parameters = m.GetParameters();
                        return parameters.Length == 1 && AcceptsPlayer(parameters[0].ParameterType) && IsNumeric(m.ReturnType);
                    });

                if (s_getCharacterLevel == null)
                {
                    // Used only when the API type has no match. It checks every loadable type
                    // whose name contains "Level" or "Api", and the first type in assembly order
                    // with a matching method wins.
                    s_getCharacterLevel = FindMethodInAssembly(
                        assembly,
                        new[] { "GetCharacterLevel", "GetPlayerLevel", "GetLevel" },
                        t => NameContains(t, "Level") || NameContains(t, "Api"),
                        m =>
                        {
                            var parameters = m.GetParameters();
                            return parameters.Length == 1 &&
                                   AcceptsPlayer(parameters[0].ParameterType) &&
                                   IsNumeric(m.ReturnType);
                        });
                }

                // SR's effective numeric skill level, taking a SkillType and
                // optionally the player or its Skills.
                s_getSkillLevel = FindMethod(
                    api,
                    new[] { "GetSkillLevel", "GetEffectiveSkillLevel" },
                    flags,
                    m => IsSkillLevelShape(m));

                // Same scan as above, but on types whose name contains "Api" or "Attribute", with
                // the same shape check.
                if (s_getSkillLevel == null)
                {
                    s_getSkillLevel = FindMethodInAssembly(
                        assembly,
                        new[] { "GetSkillLevel", "GetEffectiveSkillLevel" },
                        t => NameContains(t, "Api") || NameContains(t, "Attribute"),
                        m => IsSkillLevelShape(m));
                }

                // Any parameterless method returning exactly Skills.SkillType fits. Both a method
                // and a property getter can later be invoked with a null argument array.
                s_getLevelSkillType = FindMethod(
                    api,
                    new[] { "GetSkillType", "GetLevelSkillType" },
                    flags,
                    m => m.GetParameters().Length == 0 && m.ReturnType == typeof(Skills.SkillType));

                if (s_getLevelSkillType == null)
                {
                    // GetGetMethod(true) also returns a non-public getter, so an internal property
                    // is still usable.
                    s_getLevelSkillType = FindPropertyGetter(
                        api,
                        new[] { "LevelSkillType", "SkillType" },
                        typeof(Skills.SkillType),
                        flags);
                }

                if (s_getLevelSkillType == null)
                {
                    s_getLevelSkillType = FindMethodInAssembly(
                        assembly,
                        new[] { "GetLevelSkillType", "GetSkillType" },
                        t => NameContains(t, "Level") || NameContains(t, "Api"),
                        m => m.GetParameters().Length == 0 && m.ReturnType == typeof(Skills.SkillType));
                }

                // The shape is exact: a bool return and a single Skills.SkillType parameter, so
                // the boxed enum from BoxSkillType fits without conversion.
                s_isManagedSkill = FindMethod(
                    mapping,
                    new[] { "IsManagedSkill", "IsManaged", "ManagesSkill" },
                    flags,
                    m =>
                    {
                        var parameters = m.GetParameters();
                        return m.ReturnType == typeof(bool) &&
                               parameters.Length == 1 &&
                               parameters[0].ParameterType == typeof(Skills.SkillType);
                    });

                // Any non-void return is accepted. Callers treat the returned object as the
                // attribute, and a null return as "not mapped".
                s_getAttributeFor = FindMethod(
                    mapping,
                    new[] { "GetAttributeFor", "GetAttributeForSkill", "ResolveAttribute" },
                    flags,
                    m =>
                    {
                        var parameters = m.GetParameters();
                        return parameters.Length == 1 &&
                               parameters[0].ParameterType == typeof(Skills.SkillType) &&
                               m.ReturnType != typeof(void);
                    });

                // A try-pattern method: a bool result and a by-ref second parameter that
                // TryQueryMappedAttribute reads back after the call.
                s_tryGetAttributeFor = FindMethod(
                    mapping,
                    new[] { "TryGetAttributeFor", "TryResolveAttribute" },
                    flags,
                    m =>
                    {
                        var parameters = m.GetParameters();
                        return m.ReturnType == typeof(bool) &&
                               parameters.Length == 2 &&
                               parameters[0].ParameterType == typeof(Skills.SkillType) &&
                               parameters[1].ParameterType.IsByRef;
                    });

                s_resetNameLookup = FindMethod(
                    mapping,
                    new[] { "ResetNameLookup", "ClearNameLookup" },
                    flags,
                    m => NoArgs(m));

                // The single parameter must be Skills or object, because RefreshSkillMapping
                // passes the player's Skills instance.
                s_buildNameLookup = FindMethod(
                    mapping,
                    new[] { "BuildNameLookup", "RebuildNameLookup", "BuildLookup" },
                    flags,
                    m =>
                    {
                        var parameters = m.GetParameters();
                        return parameters.Length == 1 && AcceptsSkills(parameters[0].ParameterType);
                    });

                s_invalidateMappingCache = FindMethod(
                    mapping,
                    new[] { "InvalidateCache", "ClearCache", "ResetCache" },
                    flags,
                    m => NoArgs(m));

                // This method becomes the Harmony patch target. Its shape must match the prefix's
                // string argument and its ref SkillType? result.
                s_tryResolveSkillName = FindMethod(
                    mapping,
                    new[] { "TryResolveSkillName", "ResolveSkillName" },
                    flags,
                    m => IsSkillNameResolverShape(m));

                if (s_tryResolveSkillName == null)
                {
                    s_tryResolveSkillName = FindMethodInAssembly(
                        assembly,
                        new[] { "TryResolveSkillName", "ResolveSkillName" },
                        t => NameContains(t, "Mapping") || NameContains(t, "SkillConfig"),
                        m => IsSkillNameResolverShape(m));
                }

                // Looks in the attribute-point type first, then in any type whose name contains
                // "Attribute", using the same two-parameter shape test.
                s_getAttributeLevel = FindAttributeLevelMethod(attributePoints, flags);
                if (s_getAttributeLevel == null)
                {
                    s_getAttributeLevel = FindMethodInAssembly(
                        assembly,
                        new[] { "GetAttributeLevel" },
                        t => NameContains(t, "Attribute"),
                        m => IsAttributeLevelShape(m));
                }

                s_getCurrentLevelFraction = FindMethod(
                    levelService,
                    new[] { "GetCurrentLevelFraction", "GetLevelFraction", "GetLevelProgress" },
                    flags,
                    m =>
                    {
                        var parameters = m.GetParameters();
                        return parameters.Length == 1 &&
                               AcceptsPlayer(parameters[0].ParameterType) &&
                               IsNumeric(m.ReturnType);
                    });

                // The first of Apply, ApplyAttributes or Refresh that takes one player-like
                // parameter. RefreshSkillMapping calls it last.
                s_applyAttributes = FindMethod(
                    attributeApply,
                    new[] { "Apply", "ApplyAttributes", "Refresh" },
                    flags,
                    m =>
                    {
                        var parameters = m.GetParameters();
                        return parameters.Length == 1 && AcceptsPlayer(parameters[0].ParameterType);
                    });

                s_isAttributeSkill = FindMethod(
                    attributeRegistry,
                    new[] { "IsAttribute", "IsAttributeSkill" },
                    flags,
                    m =>
                    {
                        var parameters = m.GetParameters();
                        return m.ReturnType == typeof(bool) &&
                               parameters.Length == 1 &&
                               parameters[0].ParameterType == typeof(Skills.SkillType);
                    });

                // Reached only when every lookup finished without an exception. If a lookup
                // throws, the bindings set before it stay in place while s_initialized stays
                // false.
                s_srAssembly = assembly;
                s_initialized = true;
                // Clearing the retry time means a later forced re-attempt is not held back by a
                // window left over from earlier.
                s_nextInitializationRetryAt = 0f;

                // BindingStatus is built only when compatibility logging is on and a log exists.
                if (BesRuntime.Settings != null && BesRuntime.Settings.LogCompatibility.Value && BesRuntime.Log != null)
                {
                    BesRuntime.Log.LogInfo(
                        $"[BES/SR] Capability bridge active for SkillsReworked {Version}: {BindingStatus}");
                }

                return true;
            }
            catch (Exception ex)
            {
                // The 60-second window armed above still applies, so the next attempt comes no
                // sooner than a minute later.
                LogBindFailureOnce("SkillsReworked capability discovery failed: " + ex.GetBaseException().Message);
                s_initialized = false;
                return false;
            }
        }

        /// <summary>
        /// Uses the assembly cached by presence resolution when there is one. Otherwise it repeats
        /// the GUID, name-fragment and assembly-name search, now catching errors for each entry. It
        /// returns null if all three fail.
        /// </summary>
        private static Assembly ResolvePluginAssembly()
        {
            EnsurePresenceResolved();
            if (s_srAssembly != null)
                return s_srAssembly;

            try
            {
                // ContainsKey followed by the indexer is wrapped in try, so any error here only
                // moves the search on to the scans below.
                if (Chainloader.PluginInfos.ContainsKey(PluginGuid))
                {
                    PluginInfo info = Chainloader.PluginInfos[PluginGuid];
                    if (info != null && info.Instance != null)
                        return info.Instance.GetType().Assembly;
                }
            }
            catch
            {
                // Try assembly scan next.
            }

            // A matching entry with no instance is skipped, so the loop keeps looking for another
            // entry whose plugin is instantiated.
            foreach (KeyValuePair<string, PluginInfo> kvp in Chainloader.PluginInfos)
            {
                try
                {
                    string key = kvp.Key ?? string.Empty;
                    string name = kvp.Value != null && kvp.Value.Metadata != null
                        ? kvp.Value.Metadata.Name ?? string.Empty
                        : string.Empty;
                    if (key.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    if (kvp.Value != null && kvp.Value.Instance != null)
                        return kvp.Value.Instance.GetType().Assembly;
                }
                catch
                {
                    // ignore
                }
            }

            // An assembly whose name cannot be read is skipped on its own instead of ending the
            // scan.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    string name = assembly.GetName().Name ?? string.Empty;
                    if (name.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) >= 0)
                        return assembly;
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null assembly or name list. An exact name hit returns at once, before
        /// any full type scan.
        /// </summary>
        private static Type FindType(Assembly assembly, string[] names)
        {
            if (assembly == null || names == null)
                return null;

            // Prefer exact type names first, then fallback to suffix matching
            // in case namespaces/package aliases differ slightly.
            for (int i = 0; i < names.Length; i++)
            {
                // throwOnError false makes a missing name return null, so the next candidate is
                // tried.
                Type type = assembly.GetType(names[i], false);
                if (type != null)
                    return type;
            }

            // Types form the outer loop and names the inner loop, so the first type in assembly
            // order that matches any simple name wins. For example, a LevelProgressionService that
            // comes earlier than LevelSkillService is chosen.
            Type[] all = GetLoadableTypes(assembly);
            for (int i = 0; i < all.Length; i++)
            {
                Type type = all[i];
                if (type == null)
                    continue;

                for (int nameIndex = 0; nameIndex < names.Length; nameIndex++)
                {
                    string simpleName = SimpleName(names[nameIndex]);
                    if (string.Equals(type.Name, simpleName, StringComparison.OrdinalIgnoreCase))
                        return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the part after the last dot. "A.B.C" gives "C", a name without a dot comes back
        /// unchanged, and "Foo." comes back whole because nothing follows the dot.
        /// </summary>
        private static string SimpleName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            int dot = value.LastIndexOf('.');
            return dot >= 0 && dot + 1 < value.Length ? value.Substring(dot + 1) : value;
        }

        /// <summary>
        /// On ReflectionTypeLoadException it keeps the types that did load and drops the null
        /// slots, so one type with unresolved references does not hide the rest. Any other failure
        /// gives an empty array.
        /// </summary>
        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null)
                return new Type[0];

            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                List<Type> loaded = new List<Type>();
                Type[] source = ex.Types;
                if (source != null)
                {
                    for (int i = 0; i < source.Length; i++)
                    {
                        if (source[i] != null)
                            loaded.Add(source[i]);
                    }
                }
                return loaded.ToArray();
            }
            catch
            {
                return new Type[0];
            }
        }

        /// <summary>
        /// Names form the outer loop, so an earlier name beats a later one even when both exist.
        /// Overloads with the matching name are checked by shape in GetMethods order. The name test
        /// ignores case, and a null shape accepts any match.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string[] names, BindingFlags flags, Func<MethodInfo, bool> shape)
        {
            if (type == null || names == null)
                return null;

            MethodInfo[] all;
            try
            {
                all = type.GetMethods(flags);
            }
            catch
            {
                return null;
            }

            for (int nameIndex = 0; nameIndex < names.Length; nameIndex++)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    MethodInfo method = all[i];
                    if (method == null || !string.Equals(method.Name, names[nameIndex], StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (shape == null || shape(method))
                        return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same static/non-public flags as the main binder. It returns the first match
        /// from the first type that passes the filter, so the order of types in the assembly
        /// decides between two similar candidates.
        /// </summary>
        private static MethodInfo FindMethodInAssembly(
            Assembly assembly,
            string[] names,
            Func<Type, bool> typeFilter,
            Func<MethodInfo, bool> shape)
        {
            Type[] all = GetLoadableTypes(assembly);
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;
            for (int i = 0; i < all.Length; i++)
            {
                Type type = all[i];
                if (type == null || (typeFilter != null && !typeFilter(type)))
                    continue;

                MethodInfo method = FindMethod(type, names, flags, shape);
                if (method != null)
                    return method;
            }

            return null;
        }

        /// <summary>
        /// The property type must equal returnType exactly. Any exception, such as an ambiguous
        /// match, is swallowed, and the next name is tried.
        /// </summary>
        private static MethodInfo FindPropertyGetter(Type type, string[] names, Type returnType, BindingFlags flags)
        {
            if (type == null)
                return null;

            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    PropertyInfo property = type.GetProperty(names[i], flags);
                    if (property != null && property.PropertyType == returnType)
                        return property.GetGetMethod(true);
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }

        private static bool NoArgs(MethodInfo method)
        {
            return method != null && method.GetParameters().Length == 0;
        }

        private static bool NameContains(Type type, string fragment)
        {
            return type != null && type.Name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checks for exact types only. The code passes a Player to any parameter that passes this
        /// test, and object counts as player-like.
        /// </summary>
        private static bool AcceptsPlayer(Type type)
        {
            return type == typeof(Player) ||
                   type == typeof(Humanoid) ||
                   type == typeof(Character) ||
                   type == typeof(object);
        }

        /// <summary>
        /// object is accepted here too, so an object parameter passes both this test and
        /// AcceptsPlayer. The argument builders decide which instance it gets by the order of their
        /// checks.
        /// </summary>
        private static bool AcceptsSkills(Type type)
        {
            return type == typeof(Skills) || type == typeof(object);
        }

        /// <summary>
        /// Built-in integer and floating types only, so Convert.ToSingle can always turn the boxed
        /// result into a float. decimal and bool returns are rejected.
        /// </summary>
        private static bool IsNumeric(Type type)
        {
            return type == typeof(float) ||
                   type == typeof(double) ||
                   type == typeof(int) ||
                   type == typeof(uint) ||
                   type == typeof(long) ||
                   type == typeof(ulong) ||
                   type == typeof(short) ||
                   type == typeof(ushort) ||
                   type == typeof(byte) ||
                   type == typeof(sbyte);
        }

        /// <summary>
        /// Accepts one or two parameters, at least one of them Skills.SkillType, and the rest
        /// player-like or Skills. For example, (SkillType) and (Player, SkillType) pass, and
        /// (Skills, Player) fails for lack of a SkillType.
        /// </summary>
        private static bool IsSkillLevelShape(MethodInfo method)
        {
            if (method == null || !IsNumeric(method.ReturnType))
                return false;

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length < 1 || parameters.Length > 2)
                return false;

            bool sawSkillType = false;
            for (int i = 0; i < parameters.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;
                if (parameterType == typeof(Skills.SkillType))
                {
                    sawSkillType = true;
                    continue;
                }

                if (!AcceptsPlayer(parameterType) && !AcceptsSkills(parameterType))
                    return false;
            }

            return sawSkillType;
        }

        /// <summary>
        /// Nullable.GetUnderlyingType returns null for a return type that is not Nullable, so only
        /// a SkillType? return passes. That matches the ref SkillType? __result in the Harmony
        /// prefix.
        /// </summary>
        private static bool IsSkillNameResolverShape(MethodInfo method)
        {
            if (method == null)
                return false;

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 1 || parameters[0].ParameterType != typeof(string))
                return false;

            Type result = Nullable.GetUnderlyingType(method.ReturnType);
            return result == typeof(Skills.SkillType);
        }

        /// <summary>
        /// Fills the cache on first use. A null method gives an empty array, so callers' Length
        /// checks simply fail.
        /// </summary>
        private static ParameterInfo[] GetParametersCached(MethodInfo method)
        {
            if (method == null)
                return new ParameterInfo[0];

            if (!s_parameterCache.TryGetValue(method, out ParameterInfo[] parameters))
            {
                parameters = method.GetParameters();
                s_parameterCache[method] = parameters;
            }

            return parameters;
        }

        /// <summary>
        /// Each enum value is boxed once and the same object is reused, so repeat reflection calls
        /// with that value do not box again.
        /// </summary>
        private static object BoxSkillType(Skills.SkillType type)
        {
            if (!s_boxedSkillTypes.TryGetValue(type, out object boxed))
            {
                boxed = type;
                s_boxedSkillTypes[type] = boxed;
            }
            return boxed;
        }

        /// <summary>
        /// Reuses the calling thread's one-slot array. The finally block clears the slot whether
        /// the call returns or throws, so the static array keeps no reference to the argument.
        /// </summary>
        private static object InvokeOne(MethodInfo method, object arg0)
        {
            if (method == null)
                return null;

            object[] args = t_oneArg ?? (t_oneArg = new object[1]);
            args[0] = arg0;
            try
            {
                return method.Invoke(null, args);
            }
            finally
            {
                args[0] = null;
            }
        }

        /// <summary>
        /// Same pattern as InvokeOne with two slots, and both are cleared after the call.
        /// </summary>
        private static object InvokeTwo(MethodInfo method, object arg0, object arg1)
        {
            if (method == null)
                return null;

            object[] args = t_twoArgs ?? (t_twoArgs = new object[2]);
            args[0] = arg0;
            args[1] = arg1;
            try
            {
                return method.Invoke(null, args);
            }
            finally
            {
                args[0] = null;
                args[1] = null;
            }
        }

        /// <summary>
        /// Fills each parameter by its type: the SkillType slot gets the boxed skill, a player-like
        /// slot gets the player, a Skills slot gets skills. Returns false, without invoking, when a
        /// slot cannot be filled. For (Skills, SkillType) the call becomes (skills, boxedType).
        /// </summary>
        private static bool TryInvokeSkillLevel(MethodInfo method, Player player, Skills skills, Skills.SkillType type, out float level)
        {
            level = 0f;
            if (method == null)
                return false;

            ParameterInfo[] parameters = GetParametersCached(method);

            if (parameters.Length == 1)
            {
                Type parameterType = parameters[0].ParameterType;
                // The SkillType check comes first, and AcceptsPlayer comes before AcceptsSkills,
                // so an object parameter receives the Player, not the Skills.
                object arg = parameterType == typeof(Skills.SkillType)
                    ? BoxSkillType(type)
                    : AcceptsPlayer(parameterType) ? (object)player : AcceptsSkills(parameterType) ? (object)skills : null;
                if (arg == null)
                    return false;
                return FinishSkillLevelInvocation(InvokeOne(method, arg), out level);
            }

            if (parameters.Length == 2)
            {
                object first = parameters[0].ParameterType == typeof(Skills.SkillType)
                    ? BoxSkillType(type)
                    : AcceptsPlayer(parameters[0].ParameterType)
                        ? (object)player
                        : AcceptsSkills(parameters[0].ParameterType) ? (object)skills : null;
                object second = parameters[1].ParameterType == typeof(Skills.SkillType)
                    ? BoxSkillType(type)
                    : AcceptsPlayer(parameters[1].ParameterType)
                        ? (object)player
                        : AcceptsSkills(parameters[1].ParameterType) ? (object)skills : null;
                if (first == null || second == null)
                    return false;
                return FinishSkillLevelInvocation(InvokeTwo(method, first, second), out level);
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the call itself completed with a bool result. mapped holds that
        /// result, and attribute holds the by-ref output, which is read only when mapped is true.
        /// </summary>
        private static bool TryQueryMappedAttribute(Skills.SkillType type, out bool mapped, out object attribute)
        {
            mapped = false;
            attribute = null;
            MethodInfo method = s_tryGetAttributeFor;
            if (method == null)
                return false;

            try
            {
                ParameterInfo[] parameters = GetParametersCached(method);
                if (parameters.Length != 2 || !parameters[1].ParameterType.IsByRef)
                    return false;

                // The by-ref parameter's element type is the attribute type. For a value type, a
                // default instance is placed in the slot so Invoke has a correctly typed value to
                // pass by reference.
                Type attributeType = parameters[1].ParameterType.GetElementType();
                object placeholder = attributeType != null && attributeType.IsValueType
                    ? Activator.CreateInstance(attributeType)
                    : null;

                // A fresh array is used here instead of the scratch arrays, because
                // MethodInfo.Invoke writes the by-ref result back into args[1], which is read
                // after the call.
                object[] args = { BoxSkillType(type), placeholder };
                object raw = method.Invoke(null, args);
                if (!(raw is bool))
                    return false;

                mapped = (bool)raw;
                if (mapped)
                    attribute = args[1];
                return true;
            }
            catch (Exception ex)
            {
                LogBindFailureOnce("TryGetAttributeFor query failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        private static MethodInfo FindAttributeLevelMethod(Type type, BindingFlags flags)
        {
            return FindMethod(type, new[] { "GetAttributeLevel" }, flags, m => IsAttributeLevelShape(m));
        }

        /// <summary>
        /// Needs two parameters: one Skills or player-like, the other any enum, in either order.
        /// (Skills, AttributeEnum) and (AttributeEnum, Player) both pass, and a numeric return is
        /// required.
        /// </summary>
        private static bool IsAttributeLevelShape(MethodInfo method)
        {
            if (method == null || !IsNumeric(method.ReturnType))
                return false;

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 2)
                return false;

            bool startsWithSkills = AcceptsSkills(parameters[0].ParameterType) ||
                                    AcceptsPlayer(parameters[0].ParameterType);
            bool secondIsSkills = AcceptsSkills(parameters[1].ParameterType) ||
                                  AcceptsPlayer(parameters[1].ParameterType);

            return (startsWithSkills && parameters[1].ParameterType.IsEnum) ||
                   (secondIsSkills && parameters[0].ParameterType.IsEnum);
        }

        /// <summary>
        /// Tries the bound capabilities in order: the managed-skill check, then the try-mapping
        /// query, then the plain mapping call. Each later step runs only if no earlier one produced
        /// an answer. The result is cached per skill. None and All return false without being
        /// cached.
        /// </summary>
        internal static bool IsManaged(Skills.SkillType type)
        {
            if (!IsActive || type == Skills.SkillType.None ||
                type == Skills.SkillType.All)
                return false;

            // The result is ignored on purpose. With no bindings, every query below is skipped and
            // the conservative fallback decides.
            EnsureInitialized();

            // Cached answers, fallback ones included, last until RefreshSkillMapping or Warmup
            // clears them.
            if (s_managedCache.TryGetValue(type, out bool cached))
                return cached;

            bool managed = false;
            bool queried = false;

            if (s_isManagedSkill != null)
            {
                try
                {
                    // A non-bool result leaves queried false, so the mapping queries below still
                    // get a chance.
                    object raw = InvokeOne(s_isManagedSkill, BoxSkillType(type));
                    if (raw is bool)
                    {
                        managed = (bool)raw;
                        queried = true;
                    }
                }
                catch (Exception ex)
                {
                    LogBindFailureOnce("Managed-skill query failed: " + ex.GetBaseException().Message);
                }
            }

            // TryQueryMappedAttribute returning false means the query itself failed, which leaves
            // queried false. An answer of "not mapped" still counts as an answer.
            if (!queried && s_tryGetAttributeFor != null &&
                TryQueryMappedAttribute(type, out bool mapped, out _))
            {
                managed = mapped;
                queried = true;
            }

            // With only the plain mapping call bound, any non-null attribute means managed and
            // null means not managed.
            if (!queried && s_getAttributeFor != null)
            {
                try
                {
                    object raw = InvokeOne(s_getAttributeFor, BoxSkillType(type));
                    managed = raw != null;
                    queried = true;
                }
                catch
                {
                    // Falls through to the conservative fallback below.
                }
            }

            if (!queried)
            {
                // Without a discoverable mapping capability, regular skills are
                // treated as SR-owned so BES does not expose its own spend
                // controls for them.
                if (!s_loggedSemanticFallback && BesRuntime.Log != null)
                {
                    s_loggedSemanticFallback = true;
                    BesRuntime.Log.LogWarning(
                        "[BES/SR] Mapping capability was not discoverable; using conservative legacy ownership fallback for regular skills. No exact version gate is applied.");
                }
                // Example: with no mapping capability, an ordinary skill that is neither the level
                // skill nor an attribute skill is reported as managed. The level skill gets false
                // here, but OwnsProgression still covers it through IsVirtualSkill.
                managed = !IsVirtualSkill(type);
            }

            s_managedCache[type] = managed;
            return managed;
        }

        /// <summary>
        /// A skill is virtual when it equals SR's level skill type or when the attribute-registry
        /// check returns true. The answer is cached per skill, and None and All return false.
        /// </summary>
        internal static bool IsVirtualSkill(Skills.SkillType type)
        {
            if (!IsActive || type == Skills.SkillType.None ||
                type == Skills.SkillType.All)
                return false;

            EnsureInitialized();

            if (s_virtualCache.TryGetValue(type, out bool cached))
                return cached;

            bool isVirtual = false;

            // The level-skill check runs first. The attribute-registry helper is consulted only
            // for skills that are not the level skill.
            if (TryGetLevelSkillType(out Skills.SkillType levelType) && type == levelType)
            {
                isVirtual = true;
            }
            else if (s_isAttributeSkill != null)
            {
                try
                {
                    object raw = InvokeOne(s_isAttributeSkill, BoxSkillType(type));
                    // A non-bool result or a thrown call leaves isVirtual false, and that false is
                    // cached like any other answer.
                    isVirtual = raw is bool && (bool)raw;
                }
                catch
                {
                    // Optional helper only.
                }
            }

            s_virtualCache[type] = isVirtual;
            return isVirtual;
        }

        /// <summary>
        /// The virtual check comes first, so the level skill and attribute skills never reach
        /// IsManaged's fallback warning path.
        /// </summary>
        internal static bool OwnsProgression(Skills.SkillType type)
        {
            if (!IsActive)
                return false;

            return IsVirtualSkill(type) || IsManaged(type);
        }

        /// <summary>
        /// Shorthand that uses the local player, which may be null, in which case it returns false.
        /// </summary>
        internal static bool TryGetEffectiveSkillLevel(Skills.SkillType type, out float level)
        {
            return TryGetEffectiveSkillLevel(Player.m_localPlayer, type, out level);
        }

        /// <summary>
        /// Three tiers: SR's effective-level call, then the level of the mapped attribute, then the
        /// player's own Skills level. Each tier is reached only when the one before it is unbound,
        /// cannot be filled, or fails. Any finite level counts as success.
        /// </summary>
        internal static bool TryGetEffectiveSkillLevel(Player player, Skills.SkillType type, out float level)
        {
            level = 0f;
            if (!IsActive || player == null || type == Skills.SkillType.None)
                return false;

            Skills skills = player.GetSkills();
            if (skills == null)
                return false;

            EnsureInitialized();

            // Preferred path: SR API returns the effective numeric level directly.
            if (s_getSkillLevel != null)
            {
                try
                {
                    // A false result, from a slot that cannot be filled or from a null or
                    // non-finite value, falls through to the attribute tier without logging.
                    if (TryInvokeSkillLevel(s_getSkillLevel, player, skills, type, out float apiLevel))
                    {
                        level = apiLevel;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogBindFailureOnce("Effective skill-level API lookup failed: " + ex.GetBaseException().Message);
                }
            }

            // Fallback path: for skills SR maps to an attribute, read that
            // attribute's level.
            if ((s_tryGetAttributeFor != null || s_getAttributeFor != null) && s_getAttributeLevel != null)
            {
                try
                {
                    object attribute = null;
                    bool managed = false;
                    if (s_tryGetAttributeFor != null)
                    {
                        // The out writes happen during the call, before && is evaluated. So
                        // managed ends true only when the query succeeded and reported the skill
                        // as mapped.
                        managed = TryQueryMappedAttribute(type, out managed, out attribute) && managed;
                    }
                    else
                    {
                        attribute = InvokeOne(s_getAttributeFor, BoxSkillType(type));
                        managed = attribute != null;
                    }

                    // Reached with an attribute only for mapped skills. If the attribute-level
                    // call cannot be filled, the code falls through to the Skills level below.
                    if (managed && attribute != null &&
                        TryInvokeAttributeLevel(s_getAttributeLevel, player, skills, attribute, out float attributeLevel))
                    {
                        level = attributeLevel;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogBindFailureOnce("Effective skill-level lookup failed: " + ex.GetBaseException().Message);
                }
            }

            // This last tier succeeds for any skill with a finite level, so the method returns
            // true for ordinary skills even when SR answers nothing.
            try
            {
                level = skills.GetSkillLevel(type);
                return !float.IsNaN(level) && !float.IsInfinity(level);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills each of the two slots by checking, in order, for Skills, then player-like, then
        /// the attribute's own type or any enum. An object parameter therefore receives skills, and
        /// the attribute is passed unchanged. The result goes through the same finite-number check
        /// as skill levels.
        /// </summary>
        private static bool TryInvokeAttributeLevel(MethodInfo method, Player player, Skills skills, object attribute, out float level)
        {
            level = 0f;
            if (method == null || attribute == null)
                return false;

            ParameterInfo[] parameters = GetParametersCached(method);
            if (parameters.Length != 2)
                return false;

            object first = AcceptsSkills(parameters[0].ParameterType)
                ? skills
                : AcceptsPlayer(parameters[0].ParameterType)
                    ? player
                    : parameters[0].ParameterType.IsInstanceOfType(attribute) || parameters[0].ParameterType.IsEnum
                        ? attribute
                        : null;

            object second = AcceptsSkills(parameters[1].ParameterType)
                ? skills
                : AcceptsPlayer(parameters[1].ParameterType)
                    ? player
                    : parameters[1].ParameterType.IsInstanceOfType(attribute) || parameters[1].ParameterType.IsEnum
                        ? attribute
                        : null;

            if (first == null || second == null)
                return false;

            return FinishSkillLevelInvocation(InvokeTwo(method, first, second), out level);
        }

        /// <summary>
        /// Convert.ToSingle turns any accepted numeric box into a float. An int 42 becomes 42f,
        /// while a NaN or infinite double gives false with level set to that value.
        /// </summary>
        private static bool FinishSkillLevelInvocation(object raw, out float level)
        {
            level = 0f;
            if (raw == null)
                return false;

            level = Convert.ToSingle(raw);
            return !float.IsNaN(level) && !float.IsInfinity(level);
        }

        internal static bool TryGetCharacterProgress(out float level, out float progress)
        {
            return TryGetCharacterProgress(Player.m_localPlayer, out level, out progress);
        }

        /// <summary>
        /// The level comes from SR's character-level call, or else from the level skill's m_level.
        /// Progress comes from SR's fraction call, or else from the level skill's percentage,
        /// clamped to 0..1. The return value depends only on whether a finite level was found, so
        /// progress can stay 0 on success.
        /// </summary>
        internal static bool TryGetCharacterProgress(Player player, out float level, out float progress)
        {
            level = 0f;
            progress = 0f;

            if (!IsActive || player == null)
                return false;

            EnsureInitialized();

            try
            {
                bool haveLevel = false;

                if (s_getCharacterLevel != null)
                {
                    object raw = InvokeOne(s_getCharacterLevel, player);
                    if (raw != null)
                    {
                        level = Convert.ToSingle(raw);
                        haveLevel = !float.IsNaN(level) && !float.IsInfinity(level);
                    }
                }

                Skills skills = player.GetSkills();
                Skills.Skill skill = null;
                // The level skill is fetched even when the API already gave a level, because the
                // progress fallback below also needs it.
                if (TryGetLevelSkillType(out Skills.SkillType levelType) && skills != null)
                    skill = skills.GetSkill(levelType);

                if (!haveLevel && skill != null)
                {
                    // Fall back to the raw level of SR's character-level skill.
                    level = skill.m_level;
                    haveLevel = !float.IsNaN(level) && !float.IsInfinity(level);
                }

                if (s_getCurrentLevelFraction != null)
                {
                    object raw = InvokeOne(s_getCurrentLevelFraction, player);
                    if (raw != null)
                    {
                        float f = Convert.ToSingle(raw);
                        // A fraction of 1.3 becomes 1 and -0.2 becomes 0. A non-finite value
                        // leaves progress at 0.
                        if (!float.IsNaN(f) && !float.IsInfinity(f))
                            progress = Mathf.Clamp01(f);
                    }
                }
                else if (skill != null)
                {
                    try { progress = Mathf.Clamp01(skill.GetLevelPercentage()); }
                    catch { progress = 0f; }
                }

                return haveLevel;
            }
            catch (Exception ex)
            {
                LogBindFailureOnce("Character-level lookup failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Caches the first non-null answer, None and All included, and returns false for those
        /// two. A None answer is therefore not asked for again until Warmup clears the cache.
        /// </summary>
        internal static bool TryGetLevelSkillType(out Skills.SkillType type)
        {
            type = Skills.SkillType.None;
            if (!IsActive)
                return false;

            EnsureInitialized();
            if (s_getLevelSkillType == null)
                return false;

            if (s_levelSkillTypeCached)
            {
                type = s_cachedLevelSkillType;
                return type != Skills.SkillType.None &&
                       type != Skills.SkillType.All;
            }

            try
            {
                // A null argument array works for both parameterless methods and property getters,
                // which are the two shapes this binding can hold.
                object raw = s_getLevelSkillType.Invoke(null, null);
                if (raw == null)
                    return false;

                type = (Skills.SkillType)raw;
                s_cachedLevelSkillType = type;
                s_levelSkillTypeCached = true;
                return type != Skills.SkillType.None &&
                       type != Skills.SkillType.All;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears this class's ownership caches and the other BES level caches. It then tries the
        /// resolver patch and calls SR's hooks in order: reset the name lookup, invalidate the
        /// mapping cache, rebuild the lookup from the player's Skills, and re-apply attributes. It
        /// returns true if at least one hook was invoked.
        /// </summary>
        internal static bool RefreshSkillMapping(Player player)
        {
            if (!IsActive || player == null)
                return false;

            EnsureInitialized();
            // The caches are cleared before the player's Skills are checked, so they are reset
            // even when the method then returns false.
            s_managedCache.Clear();
            s_virtualCache.Clear();
            SkillRuntime.InvalidateAllLevelCache();
            TotalLevelService.Invalidate();
            ResourceCapacityBonus.Invalidate();
            TryInstallNameResolverPatch();

            Skills skills = player.GetSkills();
            if (skills == null)
                return false;

            bool didSomething = false;
            try
            {
                // The lookup is reset and invalidated before it is rebuilt, so the rebuild does
                // not start from stale entries. The attributes are applied last, against the
                // rebuilt mapping.
                if (s_resetNameLookup != null)
                {
                    s_resetNameLookup.Invoke(null, null);
                    didSomething = true;
                }

                if (s_invalidateMappingCache != null)
                {
                    s_invalidateMappingCache.Invoke(null, null);
                    didSomething = true;
                }

                if (s_buildNameLookup != null)
                {
                    InvokeOne(s_buildNameLookup, skills);
                    didSomething = true;
                }

                if (s_applyAttributes != null)
                {
                    InvokeOne(s_applyAttributes, player);
                    didSomething = true;
                }

                return didSomething;
            }
            catch (Exception ex)
            {
                LogBindFailureOnce("Skill mapping refresh failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the attribute's ToString when mapped. "unassigned" is possible only through the
        /// try-pattern binding. A plain mapping call that returns null gives "n/a", and so does any
        /// failure.
        /// </summary>
        internal static string GetAttributeName(Skills.SkillType type)
        {
            if (!IsActive)
                return "n/a";

            EnsureInitialized();
            if (s_tryGetAttributeFor == null && s_getAttributeFor == null)
                return "n/a";

            try
            {
                object raw = null;
                if (s_tryGetAttributeFor != null)
                {
                    if (!TryQueryMappedAttribute(type, out bool mapped, out raw))
                        return "n/a";
                    if (!mapped)
                        return "unassigned";
                }
                else
                {
                    raw = InvokeOne(s_getAttributeFor, BoxSkillType(type));
                }
                return raw != null ? raw.ToString() : "n/a";
            }
            catch
            {
                return "n/a";
            }
        }

        // ------------------------------------------------------------------
        // Diagnostics.
        // ------------------------------------------------------------------

        internal static string BindingStatus
        {
            // One line of true/false flags per binding for the startup log, plus whether the
            // resolver patch is installed.
            get
            {
                return
                    "assembly=" + (s_srAssembly != null) +
                    ", apiLevel=" + (s_getCharacterLevel != null) +
                    ", effectiveSkill=" + (s_getSkillLevel != null) +
                    ", levelSkill=" + (s_getLevelSkillType != null) +
                    ", managed=" + (s_isManagedSkill != null) +
                    ", mapping=" + (s_getAttributeFor != null) +
                    ", tryMapping=" + (s_tryGetAttributeFor != null) +
                    ", attributeLevel=" + (s_getAttributeLevel != null) +
                    ", progress=" + (s_getCurrentLevelFraction != null) +
                    ", rebuild=" + (s_buildNameLookup != null) +
                    ", apply=" + (s_applyAttributes != null) +
                    ", attributes=" + (s_isAttributeSkill != null) +
                    ", aliasResolver=" + s_nameResolverPatched;
            }
        }

        /// <summary>
        /// Resets the retry gate, the ownership and level-skill caches and the other BES level
        /// caches, then forces presence to be resolved again. When SR is present it binds and
        /// installs the alias patch.
        /// </summary>
        internal static void Warmup()
        {
            // Clearing the attempt flag lets the next EnsureInitialized scan at once, even inside
            // a pending 60-second window. s_initialized is left alone, so bindings that already
            // succeeded are reused without rescanning.
            s_initializationAttempted = false;
            s_nextInitializationRetryAt = 0f;
            s_managedCache.Clear();
            s_virtualCache.Clear();
            s_levelSkillTypeCached = false;
            s_cachedLevelSkillType = Skills.SkillType.None;

            SkillRuntime.InvalidateAllLevelCache();
            TotalLevelService.Invalidate();
            ResourceCapacityBonus.Invalidate();
            EnsurePresenceResolved(force: true);

            if (!s_isActive)
                return;

            if (EnsureInitialized())
                TryInstallNameResolverPatch();
        }

        /// <summary>
        /// Runs only when the resolver is bound, a Harmony instance exists and no patch is in place
        /// yet. A failure is logged once and leaves the flag false, so later refreshes try again.
        /// </summary>
        private static void TryInstallNameResolverPatch()
        {
            if (s_nameResolverPatched || s_tryResolveSkillName == null || BesRuntime.HarmonyInstance == null)
                return;

            try
            {
                // AccessTools.Method finds the private static prefix by name on this class.
                MethodInfo prefix = AccessTools.Method(typeof(SkillsReworkedCompat), nameof(SkillsReworkedNameResolverPrefix));
                if (prefix == null)
                    return;

                BesRuntime.HarmonyInstance.Patch(s_tryResolveSkillName, prefix: new HarmonyMethod(prefix));
                s_nameResolverPatched = true;

                if (BesRuntime.Settings != null && BesRuntime.Settings.LogCompatibility.Value && BesRuntime.Log != null)
                    BesRuntime.Log.LogInfo("[BES/SR] Installed BES config-name aliases on SkillsReworked skill resolver.");
            }
            catch (Exception ex)
            {
                LogBindFailureOnce("Could not install BES aliases on SkillsReworked resolver: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Harmony passes the original's first argument as __0 and its return value as __result.
        /// Returning false skips SR's resolver and uses the alias; returning true lets the resolver
        /// run unchanged.
        /// </summary>
        private static bool SkillsReworkedNameResolverPrefix(string __0, ref Skills.SkillType? __result)
        {
            if (!TryResolveBesConfigAlias(__0, out Skills.SkillType type))
                return true;

            __result = type;
            return false;
        }

        /// <summary>
        /// Normalizes the input and compares it with each enabled registered BES skill's English
        /// name and internal key, with and without a "bes" prefix, and with "besskill" plus the
        /// enum number. For example, "BES Skill-900" becomes "besskill900" and matches the skill
        /// whose enum value is 900. The first match in enumeration order wins.
        /// </summary>
        private static bool TryResolveBesConfigAlias(string value, out Skills.SkillType type)
        {
            type = Skills.SkillType.None;
            if (string.IsNullOrEmpty(value))
                return false;

            string normalized = NormalizeAlias(value);
            if (string.IsNullOrEmpty(normalized))
                return false;

            foreach (KeyValuePair<Skills.SkillType, BaseSkill> kvp in BrivovelSkillSystem.Registered)
            {
                BaseSkill skill = kvp.Value;
                // Disabled or null skills are skipped, so their aliases fall through to SR's own
                // resolver.
                if (skill == null || !BrivovelSkillSystem.IsSkillEnabled(kvp.Key))
                    continue;

                string english = NormalizeAlias(skill.SkillNameEnglish);
                string internalKey = NormalizeAlias(skill.InternalKey);
                string skillIndex = ((int)kvp.Key).ToString();
                // For this key, only the prefixed and numbered forms match, and the bare English
                // name and internal key do not.
                bool isLegacyUnarmed = kvp.Key == (Skills.SkillType)15003;

                // No plain "Unarmed" alias: Valheim's live Skills enum owns that
                // canonical name. BES adds only explicit BES-prefixed aliases.
                if (normalized == "bes" + english ||
                    normalized == "bes" + internalKey ||
                    normalized == "besskill" + skillIndex ||
                    (!isLegacyUnarmed && (normalized == english || normalized == internalKey)))
                {
                    type = kvp.Key;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture. "Foo Bar-2"
        /// becomes "foobar2", and input made only of punctuation becomes empty, which callers
        /// reject.
        /// </summary>
        private static string NormalizeAlias(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            char[] buffer = new char[value.Length];
            int length = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!char.IsLetterOrDigit(c))
                    continue;
                buffer[length++] = char.ToLowerInvariant(c);
            }

            return length == 0 ? string.Empty : new string(buffer, 0, length);
        }

        /// <summary>
        /// The flag is set even when no log is available, so a message lost for lack of a log is
        /// still never repeated.
        /// </summary>
        private static void LogBindFailureOnce(string message)
        {
            if (s_loggedBindFailure)
                return;

            s_loggedBindFailure = true;
            if (BesRuntime.Log != null)
                BesRuntime.Log.LogWarning("[BES/SR] " + message);
        }
    }
}
