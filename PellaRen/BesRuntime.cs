using BepInEx.Logging;
using ServerSync;

namespace PellaRen
{
    /// <summary>
    /// What the start creates and the rest of the plug-in reads: the plug-in instance, its log,
    /// settings, Harmony instance, ServerSync and the loaders. BesBootstrap fills and clears it.
    /// </summary>
    internal static class BesRuntime
    {
        internal static Launch Instance;
        internal static ManualLogSource Log;
        internal static ExtraSkillsConfig Settings;
        internal static Harmony HarmonyInstance;
        internal static ConfigSync ConfigSync;
        internal static ModResourceLoader ModResourceLoader;
        internal static JsonLoader JsonLoader;

        internal static void Clear()
        {
            Instance = null;
            Log = null;
            Settings = null;
            HarmonyInstance = null;
            ConfigSync = null;
            ModResourceLoader = null;
            JsonLoader = null;
        }
    }
}
