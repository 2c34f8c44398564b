/*
 * Entry point that the BepInEx loader instantiates: Awake hands start-up to BesBootstrap.Start
 * with this plugin and its logger, and OnDestroy calls BesBootstrap.Stop. Both calls go through
 * separate non-inlined methods inside try blocks, so any start-up or shutdown exception is logged
 * instead of escaping Unity's callbacks.
 */
using BepInEx.Logging;

namespace PellaRen;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency("ExampleAuthorOne.SkillsReworked", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PellaRen.Compatibility.DualMasteryCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ExampleAuthorTwo.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("brivovel.beldevio.BrivovelNegativeSkills", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("exampleauthorthree.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("exampleauthorfour.bowanimations", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Launch : BaseUnityPlugin
{
    /// <summary>
    /// Harmony patches must be registered under this id for PatchDiagnostics to count them as
    /// owned.
    /// </summary>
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
    /// NoInlining keeps the reference to BesBootstrap out of Awake, so a type-load failure surfaces
    /// when this method is compiled on its call, inside Awake's try block, rather than before Awake
    /// runs.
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StopBootstrap()
    {
        BesBootstrap.Stop();
    }
}
