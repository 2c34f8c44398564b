using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LitJson;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace PellaRen;

internal static class HarmonyCompat
{
    private static readonly string[] ConventionalPatchMethods =
    {
        "Prefix",
        "Postfix",
        "Transpiler",
        "Finalizer"
    };

    internal static void PatchAssembly(Harmony harmony, Assembly assembly, ManualLogSource log)
    {
        if (harmony == null) throw new ArgumentNullException(nameof(harmony));
        if (assembly == null) throw new ArgumentNullException(nameof(assembly));

        int patched = 0;
        int failed = 0;
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load come back as null entries. The remaining types are still
            // scanned.
            types = ex.Types.Where(t => t != null).ToArray();
            log?.LogWarning("Harmony compatibility scan encountered type-load warnings: " + ex.Message);
        }

        foreach (Type type in types)
        {
            if (!IsPatchClass(type))
            {
                continue;
            }

            // Each class is patched in its own try, so one incompatible class is counted and
            // skipped while the rest still apply.
            try
            {
                harmony.CreateClassProcessor(type).Patch();
                patched++;
            }
            catch (Exception ex)
            {
                failed++;
                log?.LogError("Skipped incompatible Harmony patch class " + type.FullName + ". Remaining patches continue. " + ex);
            }
        }

        if (log != null)
        {
            if (failed == 0) log.LogInfo("Harmony compatibility registration completed: " + patched + " patch classes.");
            else log.LogWarning("Harmony compatibility registration completed: " + patched + " patch classes, " + failed + " skipped.");
        }
    }

    private static bool IsPatchClass(Type type)
    {
        if (type == null) return false;
        bool hasDirectAttribute = type.GetCustomAttributes(typeof(HarmonyPatch), false).Length != 0;
        MethodInfo[] methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        for (int i = 0; i < methods.Length; i++)
        {
            MethodInfo method = methods[i];
            bool methodAttribute = method.GetCustomAttributes(typeof(HarmonyPatch), false).Length != 0;
            bool conventionalMethod = ConventionalPatchMethods.Contains(method.Name)
                || method.GetCustomAttributes(typeof(HarmonyPrefix), false).Length != 0
                || method.GetCustomAttributes(typeof(HarmonyPostfix), false).Length != 0
                || method.GetCustomAttributes(typeof(HarmonyTranspiler), false).Length != 0
                || method.GetCustomAttributes(typeof(HarmonyFinalizer), false).Length != 0;
            // A class qualifies only when some method is a patch method, by name or attribute, and
            // HarmonyPatch sits on that method or on the class.
            if (conventionalMethod && (methodAttribute || hasDirectAttribute))
            {
                return true;
            }
        }

        return false;
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneAssetRegistrationPatch
{
    /// <summary>
    /// Static, so the material fix runs at most once per process. It is set only after
    /// runMaterialFix returns, so a throw leaves it false and the next Awake retries.
    /// </summary>
    private static bool s_ranShaderFix;

    private static void Prefix(ZNetScene __instance)
    {
        try
        {
            ModResourceLoader loader = BesRuntime.ModResourceLoader;
            if (__instance == null || loader == null) return;

            // Prefabs are added on every Awake, before the once-only and dedicated-server checks.
            loader.AddPrefabsToZnetScene(__instance);

            if (s_ranShaderFix) return;
            ZNet znet = ZNet.instance;
            // Dedicated servers skip the material fix without setting the flag, so this check
            // repeats on each Awake.
            if (znet != null && znet.IsDedicated()) return;

            ShaderReplacment.runMaterialFix();
            s_ranShaderFix = true;
        }
        catch (Exception ex)
        {
            // Caught so a failure here does not propagate out of the prefix into ZNetScene.Awake.
            UnityEngine.Debug.LogError("[PellaRen] ZNetScene asset registration failed: " + ex);
        }
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDbAwakeAssetRegistrationPatch
{
    private static void Prefix(ObjectDB __instance)
    {
        try
        {
            ModResourceLoader loader = BesRuntime.ModResourceLoader;
            if (__instance == null || loader == null) return;
            loader.AddItemsToObjectDB(__instance);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[PellaRen] ObjectDB.Awake asset registration failed: " + ex);
        }
    }
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB", new[] { typeof(ObjectDB) })]
internal static class ObjectDbCopyAssetRegistrationPatch
{
    // Items go into the source database before the original copy runs.
    private static void Prefix(ObjectDB other)
    {
        try
        {
            ModResourceLoader loader = BesRuntime.ModResourceLoader;
            if (other == null || loader == null) return;
            loader.AddItemsToObjectDB(other);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[PellaRen] ObjectDB.CopyOtherDB asset registration failed: " + ex);
        }
    }
}

public class JsonLoader
{
    public string defaultPath = string.Empty;

    /// <summary>
    /// Translations load first; the path is set afterwards without touching the folder.
    /// </summary>
    public void loadJson()
    {
        LoadTranslations();
        justDefaultPath();
    }

    public void justDefaultPath()
    {
        this.defaultPath = Path.Combine(Paths.ConfigPath, "PellaRen-translation");
    }  

    public void createDefaultPath()
    {
         // Define the folder path for saving translation files
        string folderPath = Path.Combine(Paths.ConfigPath, "PellaRen-translation");

        // Check if the folder already exists
        if (!Directory.Exists(folderPath))
        {
            CreateFolder(folderPath);
        }
        else
        {
            Debug.Log($"PellaRen: Folder already exists: {folderPath}");
        }

        // Set the default path for translation files
        this.defaultPath = folderPath;
        
    }    
    
    private string[] jsonFilePath(string folderName, string extension)
    {
        string folderPath = Path.Combine(Paths.ConfigPath, "PellaRen-translation");
        // Create folder if it doesn't exist
        if (!Directory.Exists(folderPath))
        {
            CreateFolder(folderPath);
        }
        else
        {
            Debug.Log($"PellaRen: Folder already exists: {folderPath}");
        }

        string[] files = Directory.GetFiles(folderPath, extension, SearchOption.TopDirectoryOnly);
        // Sorted for a stable load order across file systems.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        Debug.Log($"PellaRen:{folderName} Json Files Found: {files.Length}");

        return files;
    }

    /// <summary>
    /// Errors are logged, not rethrown.
    /// </summary>
    private static void CreateFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Debug.Log("PellaRen: Folder created successfully.");
        }
        catch (Exception ex)
        {
            Debug.LogError($"PellaRen: Error creating folder: {ex.Message}");
        }
    }

    private void LoadTranslations()
    {
        // Cleared first, so a reload replaces every language rather than merging. A file that
        // fails to parse leaves its language absent.
        BrivovelTranslator.translations.Clear();
        int loadedFiles = 0;

        foreach (string file in jsonFilePath("Translation", "*.json"))
        {
            try
            {
                // The language key is the file name, e.g. "English.json" becomes "English", the
                // key ValidateRequiredSkillKeys looks up.
                string language = Path.GetFileNameWithoutExtension(file);
                string json = File.ReadAllText(file);
                Dictionary<string, string> table = ParseStringTable(json);
                // Null means the top level is not a JSON object. Malformed JSON throws instead and
                // is logged below.
                if (table == null)
                {
                    Debug.LogError("PellaRen: Loading FAILED file: " + file);
                    continue;
                }

                // A later file with the same language key replaces the earlier table.
                BrivovelTranslator.translations[language] = table;
                Debug.Log($"PellaRen: Json Files Language: {language} Entries: {table.Count}");
                loadedFiles++;
            }
            catch (Exception ex)
            {
                Debug.LogError("PellaRen: Invalid translation file " + file + ": " + ex.Message);
            }
        }

        // Validation runs before SeedSkillsReworkedAliases, so missing skill_1500x keys are
        // reported as they stand in English.json, even though seeding may add them from the tag
        // keys afterwards.
        ValidateRequiredSkillKeys();
        SeedSkillsReworkedAliases();
        Debug.Log("PellaRen: Translation JsonFiles Loaded: " + loadedFiles);
    }

    private static void ValidateRequiredSkillKeys()
    {
        Dictionary<string, string> english = BrivovelTranslator.getLanguage("English");
        if (english == null)
        {
            Debug.LogWarning("PellaRen: English.json is missing. $tag_* tokens will remain visible until an English translation file is installed.");
            return;
        }

        string[] requiredKeys =
        {
            "skill_15001", "skill_15002", "skill_15003", "skill_15004", "skill_15005", "skill_15006", "skill_15007", "skill_15008",
            "tag_skill_vitalityskill_bal", "tag_skill_vitalityskill_bal_description",
            "tag_skill_arcanaskill_bal", "tag_skill_arcanaskill_bal_description",
            "tag_skill_enduranceskill_bal", "tag_skill_enduranceskill_bal_description",
            "tag_skill_explorationskill_bal", "tag_skill_explorationskill_bal_description",
            "tag_skill_fortitudeskill_bal", "tag_skill_fortitudeskill_bal_description",
            "tag_skill_haulingskill_bal", "tag_skill_haulingskill_bal_description",
            "tag_skill_sailingskill_bal", "tag_skill_sailingskill_bal_description",
            "tag_skill_tamingskill_bal", "tag_skill_tamingskill_bal_description",
            "tag_bes_skill_bonus_swords", "tag_bes_skill_bonus_clubs", "tag_bes_skill_bonus_axes",
            "tag_bes_skill_bonus_knives", "tag_bes_skill_bonus_polearms", "tag_bes_skill_bonus_fists",
            "tag_bes_skill_bonus_spears", "tag_bes_skill_bonus_blocking", "tag_bes_skill_bonus_crossbows",
            "tag_bes_skill_bonus_bows", "tag_bes_skill_bonus_pickaxes", "tag_bes_skill_bonus_sneak",
            "tag_bes_skill_bonus_woodcutting", "tag_bes_skill_bonus_farming", "tag_bes_skill_bonus_crafting", "tag_bes_skill_bonus_cooking"
        };

        for (int i = 0; i < requiredKeys.Length; i++)
        {
            string value;
            if (!english.TryGetValue(requiredKeys[i], out value) || string.IsNullOrWhiteSpace(value))
            {
                Debug.LogWarning("PellaRen: English.json missing/empty localization key: " + requiredKeys[i]);
            }
        }
    }

    private static void SeedSkillsReworkedAliases()
    {
        // Only the inner tables are written, so enumerating the outer dictionary stays valid.
        foreach (KeyValuePair<string, Dictionary<string, string>> entry in BrivovelTranslator.translations)
        {
            Dictionary<string, string> table = entry.Value;
            if (table == null)
            {
                continue;
            }

            // These ids match FixedSkillId values, e.g. ArcanaSkill is 15002 with key
            // "arcanaskill".
            AddSkillsReworkedAlias(table, "skill_15001", "tag_skill_vitalityskill_bal");
            AddSkillsReworkedAlias(table, "skill_15002", "tag_skill_arcanaskill_bal");
            AddSkillsReworkedAlias(table, "skill_15003", "tag_skill_enduranceskill_bal");
            AddSkillsReworkedAlias(table, "skill_15004", "tag_skill_explorationskill_bal");
            AddSkillsReworkedAlias(table, "skill_15005", "tag_skill_fortitudeskill_bal");
            AddSkillsReworkedAlias(table, "skill_15006", "tag_skill_haulingskill_bal");
            AddSkillsReworkedAlias(table, "skill_15007", "tag_skill_sailingskill_bal");
            AddSkillsReworkedAlias(table, "skill_15008", "tag_skill_tamingskill_bal");

            AddSkillsReworkedAlias(table, "skill_17876", "tag_skill_vitalityskill_bal");
            AddSkillsReworkedAlias(table, "skill_32776", "tag_skill_arcanaskill_bal");
            AddSkillsReworkedAlias(table, "skill_39004", "tag_skill_fortitudeskill_bal");
            AddSkillsReworkedAlias(table, "skill_39487", "tag_skill_enduranceskill_bal");
            AddSkillsReworkedAlias(table, "skill_35846", "tag_skill_haulingskill_bal");
            // The fixed English text is used for every language, and only when the file has no
            // entry of its own.
            if (PellaRen.Compatibility.DualMasteryCompat.IsActive && !table.ContainsKey("skill_874298")) table["skill_874298"] = "Dual Mastery";
        }
    }

    private static void AddSkillsReworkedAlias(Dictionary<string, string> table, string aliasKey, string sourceKey)
    {
        // A key already present in the file is never overwritten. The alias is added only when the
        // source text is non-empty.
        if (table == null || table.ContainsKey(aliasKey)) return;
        string value;
        if (table.TryGetValue(sourceKey, out value) && !string.IsNullOrEmpty(value)) table[aliasKey] = value;
    }

    private static Dictionary<string, string> ParseStringTable(string json)
    {
        JsonData root = JsonMapper.ToObject(json);
        if (root == null || !root.IsObject) return null;

        // Ordinal comparer: keys are case-sensitive.
        Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string key in root.Keys)
        {
            JsonData value = root[key];
            // JSON nulls are skipped. Other non-null values are stored as their ToString text.
            if (value != null) table[key] = value.ToString();
        }

        return table;
    }
}

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency("ExampleAuthorOne.SkillsReworked", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("brivovel.beldevio.BrivovelDualMastery", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ExampleAuthorTwo.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("brivovel.beldevio.BrivovelNegativeSkills", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("exampleauthorthree.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("exampleauthorfour.bowanimations", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Launch : BaseUnityPlugin
{
    public const string PluginGUID = "brivovel.beldevio.PellaRen";
    public const string PluginName = "PellaRen";
    public const string PluginVersion = "0.4.6";
    public const bool Enabled = true;
    public const bool DebugLog = false;
    public static readonly string projectName = "[PellaRen]"; 

    private void Awake()
    {
        Logger.LogInfo("[BES bootstrap 0/8] Launch component instantiated.");
        try
        {
            // Keep all PellaRen method bodies behind this boundary.
            StartBootstrap(Logger);
        }
        catch (Exception ex)
        {
            Logger.LogError("[BES bootstrap FATAL] Startup failed after Launch was instantiated. Full exception follows:\n" + ex);
        }
    }

    /// <summary>
    /// NoInlining keeps StartBootstrap a separate method, so BesBootstrap is JIT-compiled only when
    /// this call runs, inside the try in Awake. A type-load failure there is then caught and logged
    /// instead of escaping while Awake itself is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartBootstrap(ManualLogSource logger)
    {
        BesBootstrap.Start(this, logger);
    }

    private void OnDestroy()
    {
        try { StopBootstrap(); }
        catch (Exception ex) { Logger.LogError("PellaRen: Failed during shutdown. " + ex); }
    }

    /// <summary>
    /// NoInlining keeps BesBootstrap out of OnDestroy's own compilation, so a load failure surfaces
    /// inside its try block.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StopBootstrap()
    {
        BesBootstrap.Stop();
    }
}

internal static class PatchDiagnostics
{
    internal static void Report(ManualLogSource log)
    {
        if (log == null) return;

        int checkedCount = 0;
        int missingCount = 0;
        Check(log, "Arcana: Player.RPC_UseEitr(long,float)", AccessTools.Method(typeof(Player), "RPC_UseEitr", new[] { typeof(long), typeof(float) }), ref checkedCount, ref missingCount);
        Check(log, "Hauling: Player.UpdateStats(float)", AccessTools.Method(typeof(Player), "UpdateStats", new[] { typeof(float) }), ref checkedCount, ref missingCount);
        Check(log, "Exploration: Minimap.Explore(Vector3,float)", AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) }), ref checkedCount, ref missingCount);
        Check(log, "Exploration: Minimap.Explore(int,int)", AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) }), ref checkedCount, ref missingCount);
        // First declared method with this name, whatever its overload signature.
        Check(log, "Exploration: Player.AddKnownBiome", FindDeclaredMethod(typeof(Player), "AddKnownBiome"), ref checkedCount, ref missingCount);
        Check(log, "Exploration: Player.AddKnownLocationName", FindDeclaredMethod(typeof(Player), "AddKnownLocationName"), ref checkedCount, ref missingCount);
        Check(log, "Fortitude: Character.ApplyDamage", FindDeclaredMethod(typeof(Character), "ApplyDamage"), ref checkedCount, ref missingCount);
        Check(log, "Fortitude: Player.GetBodyArmor", FindDeclaredMethod(typeof(Player), "GetBodyArmor"), ref checkedCount, ref missingCount);
        Check(log, "Woodcutting: TreeBase.RPC_Damage", FindDeclaredMethod(typeof(TreeBase), "RPC_Damage"), ref checkedCount, ref missingCount);

        // With nothing missing, this prints e.g. "9/9".
        if (missingCount == 0) log.LogInfo("[BES diagnostics] Critical gameplay patches active: " + checkedCount + "/" + checkedCount + ".");
        else log.LogWarning("[BES diagnostics] Missing critical gameplay patches: " + missingCount + " of " + checkedCount + ". See warnings above.");
    }

    private static MethodBase FindDeclaredMethod(Type type, string name)
    {
        List<MethodInfo> methods = AccessTools.GetDeclaredMethods(type);
        if (methods == null) return null;
        for (int i = 0; i < methods.Count; i++)
        {
            MethodInfo method = methods[i];
            if (method != null && method.Name == name) return method;
        }
        return null;
    }

    private static void Check(ManualLogSource log, string label, MethodBase method, ref int checkedCount, ref int missingCount)
    {
        checkedCount++;
        if (method == null)
        {
            missingCount++;
            log.LogWarning("[BES diagnostics] Target not found: " + label);
            return;
        }

        Patches info = Harmony.GetPatchInfo(method);
        // A target counts as patched only when a Harmony instance whose id equals PluginGUID owns
        // a patch on it. Patches from other plugins do not count.
        bool owned = info != null && info.Owners != null && info.Owners.Contains(Launch.PluginGUID);
        if (!owned)
        {
            missingCount++;
            log.LogWarning("[BES diagnostics] Patch owner not present on target: " + label);
        }
    }
}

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
                // A zero or negative cost is left as is. Only the local player's pickaxe attacks
                // are changed.
                if (__instance == null || __result <= 0f) return;
                Player player = __instance.m_character as Player;
                if (player == null || player != Player.m_localPlayer) return;
                ItemDrop.ItemData item = __instance.m_weapon;
                if (item == null || item.m_shared == null || item.m_shared.m_skillType != Skills.SkillType.Pickaxes) return;

                float multiplier = GetPickaxeAttackCostMultiplier(player);
                // Max guards against a negative multiplier from out-of-range settings.
                __result = Mathf.Max(0f, __result * multiplier);
            }
        }
    }

    /// <summary>
    /// Worked example with the defaults (scale 1, max 0.25, floor 0.20): level 60 gives factor 0.6
    /// and multiplier 1 - 0.6 * 0.25 = 0.85. Level -100 gives factor -1 and multiplier 1.25.
    /// </summary>
    private static float GetPickaxeAttackCostMultiplier(Player player)
    {
        if (player == null) return 1f;
        ExtraSkillsConfig settings = BesRuntime.Settings;
        // Null settings count as enabled and use the built-in defaults below.
        if (settings != null && !settings.PickaxeStaminaReductionEnabled.Value) return 1f;

        float level = SkillRuntime.GetLevel(player, Skills.SkillType.Pickaxes, true);
        // Levels beyond ±100 clamp, so the reduction stops growing at 100.
        float signedFactor = Mathf.Clamp(level / 100f, -1f, 1f);
        float effectScale = settings != null ? settings.PickaxeStaminaReductionMultiplier.Value : 1f;
        float maxReductionAt100 = settings != null ? settings.PickaxeMaxReductionAt100.Value : 0.25f;
        float minCost = settings != null ? settings.PickaxeMinCostMultiplier.Value : 0.20f;

        float multiplier = 1f - (signedFactor * Mathf.Clamp01(maxReductionAt100) * Mathf.Max(0f, effectScale));
        // Positive levels never go below minCost (clamped to 0..1). Negative levels raise the cost
        // but never past double.
        return signedFactor >= 0f ? Mathf.Max(Mathf.Clamp01(minCost), multiplier) : Mathf.Min(2f, multiplier);
    }
}

internal static class SkillHitUtil
{
    internal static float GetPlayerSkillLevel(HitData hit, Skills.SkillType expectedSkill)
    {
        if (hit == null) return 0f;

        float hitLevel = hit.m_skillLevel;
        // A recorded level of zero, NaN or infinity, or one for another skill, is treated as
        // absent. It falls back to the attacker's current level, and a non-player attacker yields
        // 0.
        if (hit.m_skill == expectedSkill && !float.IsNaN(hitLevel) && !float.IsInfinity(hitLevel) && !Mathf.Approximately(hitLevel, 0f))
        {
            return Mathf.Clamp(hitLevel, -100f, 100f);
        }

        Character attacker = hit.GetAttacker();
        Player player = attacker as Player;
        if (player == null) return 0f;
        return SkillRuntime.GetLevel(player, expectedSkill, true);
    }
}

public sealed class ArcanaSkill : BaseSkill
{
    private static ArcanaSkill _instance;
    /// <summary>
    /// First access constructs the instance, which also registers the skill through the BaseSkill
    /// constructor.
    /// </summary>
    public static ArcanaSkill Instance => _instance ??= new ArcanaSkill();
    private ArcanaSkill() : base(15002, "arcanaskill", "arcana") { }

    internal static void ResetRuntimeState()
    {
    }

    /// <summary>
    /// Returns 0 for a null player or a disabled skill. Otherwise the default full bonus of 10 is
    /// scaled by the signed skill factor and the effect multiplier.
    /// </summary>
    internal static float GetBonusEitr(Player p)
    {
        if (p == null || !BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return 0f;
        ExtraSkillsConfig settings = BesRuntime.Settings;
        float maxBonus = settings != null ? settings.ArcanaEitrBonusAt100.Value : 10f;
        return SkillRuntime.SignedFactor(p, Instance.SkillType) * maxBonus * BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
    private static class EatPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only successful eats by the local player of food with positive eitr give XP.
            if (!__result || !SkillRuntime.IsLocal(__instance) || item == null || item.m_shared == null || item.m_shared.m_foodEitr <= 0f) return;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            // Example with defaults: food eitr 40 * 0.02 = 0.8 XP. Any food eitr above 100 hits
            // the 2 XP cap.
            float raw = item.m_shared.m_foodEitr * (settings != null ? settings.ArcanaFoodXpPerEitr.Value : 0.02f);
            raw = Mathf.Min(raw, settings != null ? settings.ArcanaMaxFoodXpPerEat.Value : 2f);
            SkillXpRouter.Raise(__instance, ArcanaSkill.Instance.SkillType, raw, "Arcana food");
        }
    }

    [HarmonyPatch(typeof(Player), "RPC_UseEitr", new[]{typeof(long), typeof(float)})]
    private static class SpendPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, float v, out float __state)
        {
            // -1 marks a non-local player so the postfix skips. Otherwise this is eitr before the
            // original RPC runs.
            __state = SkillRuntime.IsLocal(__instance) ? __instance.GetEitr() : -1f;
        }
        [HarmonyPostfix]
        private static void Postfix(Player __instance, float v, float __state)
        {
            if (__state < 0f || !SkillRuntime.IsLocal(__instance)) return;
            // Spent is the drop across the RPC, and rises count as zero. Example: 50 to 30 gives
            // 20 * 0.02 = 0.4 XP, capped at 2 per event.
            float spent = Mathf.Max(0f, __state - __instance.GetEitr());
            if (spent <= 0f) return;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            float raw = spent * (settings != null ? settings.ArcanaXpPerEitrSpent.Value : 0.02f);
            raw = Mathf.Min(raw, settings != null ? settings.ArcanaMaxXpPerSpendEvent.Value : 2f);
            SkillXpRouter.Raise(__instance, ArcanaSkill.Instance.SkillType, raw, "Arcana spend");
        }
    }
}

public abstract class BaseSkill
{
    public readonly int FixedSkillId;
    public readonly string InternalKey;

    /// <summary>
    /// Stays None until assigned from inside the assembly.
    /// </summary>
    public Skills.SkillType SkillType { get; internal set; } = Skills.SkillType.None;

    private Sprite _icon;
    private readonly string _iconAssetName;

    protected BaseSkill(int fixedSkillId, string internalKey, string iconAssetName)
    {
        // Ids must be positive; 0 and below throw before registration.
        if (fixedSkillId <= 0) throw new ArgumentOutOfRangeException(nameof(fixedSkillId), "Skill ID must be greater than 0.");
        FixedSkillId = fixedSkillId;
        InternalKey = internalKey ?? throw new ArgumentNullException(nameof(internalKey));
        _iconAssetName = iconAssetName ?? "";

        if (!string.IsNullOrEmpty(_iconAssetName))
        {
            // The icon is looked up once here. If skillIcons lacks it, Icon serves the placeholder
            // until SetIcon supplies one.
            _icon = ModResourceLoader.skillIcons.Find(x => x.name == _iconAssetName);
        }

        // A registration failure is logged and construction still completes.
        try { BrivovelSkillSystem.RegisterSkill(this); }
        catch (Exception ex) { Debug.LogWarning($"[PellaRen] Failed to auto-register skill '{InternalKey}': {ex}"); }
    }

    /// <summary>
    /// Null is ignored, so an icon once set is kept.
    /// </summary>
    public void SetIcon(Sprite icon) { if (icon != null) _icon = icon; }

    public Sprite Icon => _icon != null ? _icon : BrivovelIconUtil.Placeholder;

    public string IconAssetName => _iconAssetName;

    /// <summary>
    /// For "arcanaskill" this gives "$tag_skill_arcanaskill_bal", the same key
    /// ValidateRequiredSkillKeys checks without the "$".
    /// </summary>
    public string NameToken => "$tag_skill_" + InternalKey + "_bal";
    public string DescToken => "$tag_skill_" + InternalKey + "_bal_description";
    public string SkillNameEnglish => BesLocalization.English(NameToken, InternalKey);
    public string DescriptionEnglish => BesLocalization.English(DescToken, string.Empty);
    public string LocalizedName => BesLocalization.Text(NameToken);
    public string LocalizedDescription => BesLocalization.Text(DescToken);
}
