/*
 * Bootstraps the plugin and hooks game start-up so its content is present. Awake builds the
 * Harmony instance and the ServerSync-backed settings, loads translation data, applies the
 * patches, loads embedded assets, touches each skill singleton and then tells the skill system
 * that assets are ready. The nested prefixes inject mod prefabs into ZNetScene and mod items into
 * ObjectDB. On non-dedicated hosts they also run a one-time material fix. The static fields let
 * other code reach the running plugin until OnDestroy unpatches and clears them.
 */
using BepInEx;
using HarmonyLib;
using ServerSync;
using System;
using System.Reflection;
using UnityEngine;

namespace PellaRen;

/// <summary>
/// PluginGUID also serves as the Harmony id and the ConfigSync name, so changing it changes which
/// patches UnpatchSelf removes and how peers match the synced config.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public sealed class Launch : BaseUnityPlugin
{
    public const string PluginGUID = "brivovel.beldevio.PellaRen";
    public const string PluginName = "PellaRen";
    public const string PluginVersion = "0.2.0";

    public const bool Enabled = true;
    public const bool DebugLog = false;

    /// <summary>
    /// Created during type initialization and shared by Awake and the static patch prefixes, which
    /// still null-check them before use.
    /// </summary>
    public static readonly ModResourceLoader modResourceLoader = new ModResourceLoader();
    public static readonly JsonLoader jsonLoader = new JsonLoader();
    public static readonly string projectName = "[PellaRen]";

    private Harmony harmony;

    /// <summary>
    /// Assigned at the very start of Awake and reset to null in OnDestroy, so readers must tolerate
    /// null after the plugin is destroyed.
    /// </summary>
    internal static Launch Instance;
    internal static Harmony HarmonyInstance;
    internal static ConfigSync ConfigSyncInstance;
    internal static ExtraSkillsConfig Settings;

    private void Awake()
    {
        // Set before the try block, so Instance is available even if a later startup step throws.
        Instance = this;

        try
        {
            Logger.LogInfo("[BES bootstrap 1/8] Launch.Awake entered.");

            Logger.LogInfo("[BES bootstrap 2/8] Initializing Harmony.");
            harmony = new Harmony(PluginGUID);
            HarmonyInstance = harmony;

            Logger.LogInfo("[BES bootstrap 3/8] Initializing ServerSync and configuration.");
            // MinimumRequiredVersion equals CurrentVersion, so ServerSync expects peers to run at
            // least this exact plugin version.
            ConfigSyncInstance = new ConfigSync(PluginGUID)
            {
                DisplayName = PluginName,
                CurrentVersion = PluginVersion,
                MinimumRequiredVersion = PluginVersion
            };
            Settings = new ExtraSkillsConfig(this, ConfigSyncInstance);
            // Must follow the ExtraSkillsConfig construction, because the lock entry is read from
            // Settings.
            ConfigSyncInstance.AddLockingConfigEntry(Settings.LockConfiguration);

            Logger.LogInfo("[BES bootstrap 4/8] Loading translation data.");
            // Each optional step has its own try block, so a failed translation or asset load is
            // logged and start-up continues with the next step.
            try
            {
                if (jsonLoader != null)
                    jsonLoader.loadJson();
                else
                    Logger.LogWarning("PellaRen: jsonLoader is null.");
            }
            catch (Exception ex)
            {
                Logger.LogError("PellaRen: Failed to load json data. " + ex);
            }

            Logger.LogInfo("[BES bootstrap 5/8] Applying Harmony patches for the current Deep North API.");
            // Patch results are reported right after patching, before assets load, so the
            // diagnostics reflect only the patch step.
            HarmonyCompat.PatchAssembly(harmony, typeof(Launch).Assembly, Logger);
            PatchDiagnostics.Report(Logger);

            Logger.LogInfo("[BES bootstrap 6/8] Loading embedded assets.");
            try
            {
                if (modResourceLoader != null)
                    modResourceLoader.loadAssets();
                else
                    Logger.LogWarning("PellaRen: modResourceLoader is null.");
            }
            catch (Exception ex)
            {
                Logger.LogError("PellaRen: Failed to load assets. " + ex);
            }

            Logger.LogInfo("[BES bootstrap 7/8] Registering custom skills.");
            RegisterSkillsSafe();

            Logger.LogInfo("[BES bootstrap 8/8] Refreshing skill assets and definitions.");
            try
            {
                // Runs after skill registration so the skill system refreshes its definitions
                // against the assets just loaded.
                BrivovelSkillSystem.NotifyAssetsReady();
            }
            catch (Exception ex)
            {
                Logger.LogError("PellaRen: Failed during NotifyAssetsReady. " + ex);
            }

            Logger.LogInfo("PellaRen 0.2.0 loaded with ServerSync.");
        }
        catch (Exception ex)
        {
            Logger.LogError("[BES bootstrap FATAL] Startup failed after Launch was instantiated. Full exception follows:\n" + ex);
            // The failure is logged with the full exception, then rethrown so the plugin loader
            // still sees that start-up failed.
            throw;
        }
    }

    private void OnDestroy()
    {
        // The finally block clears the statics even when UnpatchSelf throws.
        try
        {
            if (harmony != null)
                harmony.UnpatchSelf();
        }
        catch (Exception ex)
        {
            Logger.LogError("PellaRen: Failed during OnDestroy unpatch. " + ex);
        }
        finally
        {
            Settings              = null;
            ConfigSyncInstance    = null;
            HarmonyInstance       = null;
            harmony               = null;
            Instance              = null;
        }
    }

    private void RegisterSkillsSafe()
    {
        TryRegisterSkill(() => VitalitySkill.Instance, "VitalitySkill");
        TryRegisterSkill(() => ArcanaSkill.Instance, "ArcanaSkill");
        TryRegisterSkill(() => FortitudeSkill.Instance, "FortitudeSkill");
        TryRegisterSkill(() => EnduranceSkill.Instance, "EnduranceSkill");
        TryRegisterSkill(() => HaulingSkill.Instance, "HaulingSkill");
        TryRegisterSkill(() => ExplorationSkill.Instance, "ExplorationSkill");
    }

    /// <summary>
    /// Calling the getter reads the skill's Instance property. A null getter, a null instance or
    /// SkillType.None only produces a warning, and the remaining skills still register.
    /// </summary>
    private void TryRegisterSkill(Func<BaseSkill> getter, string skillName)
    {
        try
        {
            if (getter == null)
            {
                Logger.LogWarning($"PellaRen: Skill getter for {skillName} is null.");
                return;
            }

            var instance = getter();
            if (instance == null)
            {
                Logger.LogWarning($"PellaRen: Skill instance for {skillName} is null.");
                return;
            }

            if (instance.SkillType == Skills.SkillType.None)
            {
                Logger.LogWarning($"PellaRen: Skill {skillName} has SkillType.None after initialization. Check FixedSkillId / registration.");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"PellaRen: Failed to initialize skill {skillName}. " + ex);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetScene_Awake_Path
    {
        /// <summary>
        /// Static flag, so the material fix runs at most once per process even though
        /// ZNetScene.Awake can run again.
        /// </summary>
        private static bool ranFix = false;
        private static void Prefix(ZNetScene __instance)
        {
            try
            {
                if (__instance == null) return;
                if (modResourceLoader == null) return;

                // Prefabs are added on every ZNetScene.Awake, before the one-time guard, because
                // each new scene needs them.
                modResourceLoader.AddPrefabsToZnetScene(__instance);

                if (ranFix) return;

                ZNet zNet = UnityEngine.Object.FindObjectOfType<ZNet>();
                // On a dedicated server the method returns without setting ranFix. If no ZNet
                // object is found, the fix still runs.
                if (zNet != null && zNet.IsDedicated()) return;

                ShaderReplacment.runMaterialFix();
                ranFix = true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[{PluginName}] ZNetScene_Awake_Path failed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDB_Awake_Path
    {
        private static void Prefix(ObjectDB __instance)
        {
            try
            {
                if (__instance == null || modResourceLoader == null) return;
                modResourceLoader.AddItemsToObjectDB(__instance);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[{PluginName}] ObjectDB_Awake_Path failed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB", typeof(ObjectDB))]
    private static class Object_CopyOtherDB_Path
    {
        /// <summary>
        /// Adding items to the source database before CopyOtherDB runs means the copy made from it
        /// includes the mod items.
        /// </summary>
        private static void Prefix(ObjectDB other)
        {
            try
            {
                if (other == null || modResourceLoader == null) return;
                modResourceLoader.AddItemsToObjectDB(other);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[{PluginName}] Object_CopyOtherDB_Path failed: {ex}");
            }
        }
    }

    public static bool IsObjectDBValid()
    {
        try
        {
            // Counts as valid only when the instance exists, its item list is non-empty and the
            // "Amber" prefab resolves. Any exception yields false.
            return ObjectDB.instance != null &&
                   ObjectDB.instance.m_items != null &&
                   ObjectDB.instance.m_items.Count > 0 &&
                   ObjectDB.instance.GetItemPrefab("Amber") != null;
        }
        catch
        {
            return false;
        }
    }
}
