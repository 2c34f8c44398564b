/*
 * Checks after start-up that key gameplay methods were patched by this plugin and logs the result.
 * Report resolves each target by reflection, and Check counts it as missing when the method cannot
 * be found or when Harmony's patch info does not list Launch.PluginGUID among its owners. The two
 * counters are threaded through every Check by ref, and one summary line follows the per-target
 * warnings.
 */
using BepInEx.Logging;

namespace PellaRen;

internal static class PatchDiagnostics
{
    internal static void Report(ManualLogSource log)
    {
        if (log == null) return;

        int checkedCount = 0;
        int missingCount = 0;
        // Overloaded targets are resolved by exact parameter types, so a signature change in the
        // game makes the lookup return null and the target counts as missing.
        Check(log, "Arcana: Player.RPC_UseEitr(long,float)", AccessTools.Method(typeof(Player), "RPC_UseEitr", new[] { typeof(long), typeof(float) }), ref checkedCount, ref missingCount);
        Check(log, "Hauling: Player.UpdateStats(float)", AccessTools.Method(typeof(Player), "UpdateStats", new[] { typeof(float) }), ref checkedCount, ref missingCount);
        Check(log, "Exploration: Minimap.Explore(Vector3,float)", AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) }), ref checkedCount, ref missingCount);
        Check(log, "Exploration: Minimap.Explore(int,int)", AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) }), ref checkedCount, ref missingCount);
        // Non-overloaded targets are found by name only, among methods declared on that exact
        // type.
        Check(log, "Exploration: Player.AddKnownBiome", FindDeclaredMethod(typeof(Player), "AddKnownBiome"), ref checkedCount, ref missingCount);
        Check(log, "Exploration: Player.AddKnownLocationName", FindDeclaredMethod(typeof(Player), "AddKnownLocationName"), ref checkedCount, ref missingCount);
        Check(log, "Fortitude: Character.ApplyDamage", FindDeclaredMethod(typeof(Character), "ApplyDamage"), ref checkedCount, ref missingCount);
        Check(log, "Fortitude: Player.GetBodyArmor", FindDeclaredMethod(typeof(Player), "GetBodyArmor"), ref checkedCount, ref missingCount);
        Check(log, "Woodcutting: TreeBase.RPC_Damage", FindDeclaredMethod(typeof(TreeBase), "RPC_Damage"), ref checkedCount, ref missingCount);

        // With nothing missing the summary reads checked/checked, e.g. "9/9".
        if (missingCount == 0) log.LogInfo("[BES diagnostics] Critical gameplay patches active: " + checkedCount + "/" + checkedCount + ".");
        else log.LogWarning("[BES diagnostics] Missing critical gameplay patches: " + missingCount + " of " + checkedCount + ". See warnings above.");
    }

    private static MethodBase FindDeclaredMethod(Type type, string name)
    {
        // Returns the first declared method with that name in reflection order, or null; inherited
        // methods are not searched.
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
        // A target patched only by other plugins counts as missing, since only this plugin's id is
        // looked for.
        bool owned = info != null && info.Owners != null && info.Owners.Contains(Launch.PluginGUID);
        if (!owned)
        {
            missingCount++;
            log.LogWarning("[BES diagnostics] Patch owner not present on target: " + label);
        }
    }
}
