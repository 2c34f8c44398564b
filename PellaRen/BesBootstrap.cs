/*
 * Starts and stops the plug-in, with BesRuntime as the shared state between the two. Start fills
 * BesRuntime's statics step by step and logs progress. Each risky step is wrapped so that a
 * failure is logged and the later steps still run. Stop removes this plug-in's Harmony patches by
 * GUID, then resets each skill's and helper's static state, and empties BesRuntime last.
 */
using BepInEx.Logging;
using PellaRen.Compatibility;
using ServerSync;

namespace PellaRen
{
    /// <summary>
    /// The plug-in's start and stop. It starts in this order: Harmony, settings, translations,
    /// patches, assets, the eight skills, their assets, then the compatibility warm-ups.
    /// </summary>
    internal static class BesBootstrap
    {
        internal static void Start(Launch plugin, ManualLogSource log)
        {
            // Log is stored first so that code run by later steps can write through
            // BesRuntime.Log.
            BesRuntime.Instance = plugin;
            BesRuntime.Log = log;

            log.LogInfo("[BES bootstrap 1/8] Launch.Awake entered.");

            log.LogInfo("[BES bootstrap 2/8] Initializing Harmony.");
            // The plugin GUID is the Harmony id, and Stop passes the same GUID to UnpatchAll, so
            // only this plug-in's patches are removed.
            Harmony harmony = new Harmony(Launch.PluginGUID);
            BesRuntime.HarmonyInstance = harmony;

            log.LogInfo("[BES bootstrap 3/8] Initializing ServerSync and configuration.");
            // MinimumRequiredVersion equals CurrentVersion, so ServerSync only accepts peers
            // running exactly this plugin version.
            ConfigSync configSync = new ConfigSync(Launch.PluginGUID)
            {
                DisplayName = Launch.PluginName,
                CurrentVersion = Launch.PluginVersion,
                MinimumRequiredVersion = Launch.PluginVersion
            };
            BesRuntime.ConfigSync = configSync;
            // Settings exist before patches and skills run; ArcanaSkill's reads fall back to its
            // default constants only while Settings is null.
            BesRuntime.Settings = new ExtraSkillsConfig(plugin, configSync);
            // The lock entry comes from the settings, so it is registered after them.
            configSync.AddLockingConfigEntry(BesRuntime.Settings.LockConfiguration);

            log.LogInfo("[BES bootstrap 4/8] Loading translation data.");
            BesRuntime.JsonLoader = new JsonLoader();
            try { BesRuntime.JsonLoader.loadJson(); }
            catch (Exception ex) { log.LogError("PellaRen: Failed to load json data. " + ex); }

            log.LogInfo("[BES bootstrap 5/8] Applying Harmony patches for the current Deep North API.");
            // Patches are applied before assets load, so the ZNetScene and ObjectDB prefixes are
            // in place before those game objects wake.
            BesRuntime.ModResourceLoader = new ModResourceLoader();
            // The loader is created before patching because the asset-registration prefixes return
            // early while BesRuntime.ModResourceLoader is null.
            HarmonyCompat.PatchAssembly(harmony, typeof(Launch).Assembly, log);
            PatchDiagnostics.Report(log);

            log.LogInfo("[BES bootstrap 6/8] Loading embedded assets.");
            // Assets load before any skill is constructed, because the BaseSkill constructor looks
            // up its icon in ModResourceLoader.skillIcons only once; a skill built earlier keeps
            // the placeholder until SetIcon.
            try { BesRuntime.ModResourceLoader.loadAssets(); }
            catch (Exception ex) { log.LogError("PellaRen: Failed to load assets. " + ex); }

            log.LogInfo("[BES bootstrap 7/8] Registering custom skills.");
            // Each skill is attempted on its own, so one failing getter does not stop the rest.
            TryRegisterSkill(log, () => VitalitySkill.Instance, "VitalitySkill");
            TryRegisterSkill(log, () => ArcanaSkill.Instance, "ArcanaSkill");
            TryRegisterSkill(log, () => FortitudeSkill.Instance, "FortitudeSkill");
            TryRegisterSkill(log, () => EnduranceSkill.Instance, "EnduranceSkill");
            TryRegisterSkill(log, () => HaulingSkill.Instance, "HaulingSkill");
            TryRegisterSkill(log, () => ExplorationSkill.Instance, "ExplorationSkill");
            TryRegisterSkill(log, () => SailingSkill.Instance, "SailingSkill");
            TryRegisterSkill(log, () => TamingSkill.Instance, "TamingSkill");

            log.LogInfo("[BES bootstrap 8/8] Refreshing skill assets and definitions.");
            try { BrivovelSkillSystem.NotifyAssetsReady(); }
            catch (Exception ex) { log.LogError("PellaRen: Failed during NotifyAssetsReady. " + ex); }

            // The three warm-ups share one try, so if one throws, the ones after it are skipped.
            try
            {
                SkillsReworkedCompat.Warmup();
                OdinHorseCompat.Warmup();
                MonsterMayhemTamingCompat.Warmup();
            }
            catch (Exception ex) { log.LogWarning("PellaRen: Compatibility warm-up failed. " + ex); }

            log.LogInfo("PellaRen " + Launch.PluginVersion + " loaded with ServerSync.");
        }

        private static void TryRegisterSkill(ManualLogSource log, Func<BaseSkill> getter, string skillName)
        {
            try
            {
                // Reading Instance constructs the skill, and its constructor registers it.
                BaseSkill instance = getter();
                // BaseSkill logs a failed registration and still finishes construction, so
                // SkillType staying None is how that failure shows up here.
                if (instance == null)
                    log.LogWarning($"PellaRen: Skill instance for {skillName} is null.");
                else if (instance.SkillType == Skills.SkillType.None)
                    log.LogWarning($"PellaRen: Skill {skillName} has SkillType.None after initialization. Check FixedSkillId / registration.");
            }
            catch (Exception ex)
            {
                log.LogError($"PellaRen: Failed to initialize skill {skillName}. " + ex);
            }
        }

        internal static void Stop()
        {
            try
            {
                // HarmonyInstance is null if Start never reached step 2, and then nothing is
                // unpatched.
                BesRuntime.HarmonyInstance?.UnpatchAll(Launch.PluginGUID);
            }
            finally
            {
                // Statics are cleared even if unpatching throws.
                VitalitySkill.ResetRuntimeState();
                // ArcanaSkill's reset is empty, so its Instance survives Stop, and a later Start
                // reuses it without constructing or registering it again.
                ArcanaSkill.ResetRuntimeState();
                FortitudeSkill.ResetRuntimeState();
                EnduranceSkill.ResetRuntimeState();
                HaulingSkill.ResetRuntimeState();
                ExplorationSkill.ResetRuntimeState();
                SailingSkill.ResetRuntimeState();
                TamingSkill.ResetRuntimeState();
                ResourceRegenerationBonus.ResetRuntimeState();
                SneakSpeedBonus.ResetRuntimeState();
                TotalLevelHud.Release();
                SkillRuntime.InvalidateAllLevelCache();
                TotalLevelService.Invalidate();
                ResourceCapacityBonus.Invalidate();
                // Clear runs last, after every reset above, and leaves Settings null, so any
                // remaining reads fall back to defaults.
                BesRuntime.Clear();
            }
        }
    }
}
