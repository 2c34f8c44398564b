/*
 * Harmony prefixes hand the mod's prefabs and items to ZNetScene and ObjectDB before those methods
 * do their own setup. On the first ZNetScene.Awake that is not on a dedicated server, they also
 * call ShaderReplacment.runMaterialFix once. Every exception is logged and swallowed, so the
 * game's own method still runs.
 */
namespace PellaRen;

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneAssetRegistrationPatch
{
    private static bool s_ranShaderFix;

    private static void Prefix(ZNetScene __instance)
    {
        try
        {
            ModResourceLoader loader = BesRuntime.ModResourceLoader;
            if (__instance == null || loader == null) return;

            loader.AddPrefabsToZnetScene(__instance);

            // The flag is set only after runMaterialFix returns, so a throw there leaves it clear
            // and a later Awake calls it again; a null ZNet.instance does not block the call.
            if (s_ranShaderFix) return;
            ZNet znet = ZNet.instance;
            if (znet != null && znet.IsDedicated()) return;

            ShaderReplacment.runMaterialFix();
            s_ranShaderFix = true;
        }
        catch (Exception ex)
        {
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
    // Items are added to the source database before its contents are copied, so the copy receives
    // them too.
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
