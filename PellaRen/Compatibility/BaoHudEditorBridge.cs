// Registers the ExtraSkillsXP HUD root with BAO's external HUD layout
// registry through runtime reflection. No BAO assembly is referenced; when
// BAO is absent nothing is registered.
namespace PellaRen.Compatibility;

internal static class BaoHudEditorBridge
{
    private const string BaoGuid = "brivovel.beldevio.BrivovelAbsoluteOverhaul";
    private const string RegistryName =
        "Brivovel.Features.Interface.ExternalHudLayoutRegistry";

    /// <summary>
    /// The root currently registered; null means nothing is registered, and IsRegistered reads only
    /// this field.
    /// </summary>
    private static RectTransform? s_registeredRoot;
    private static MethodInfo? s_register;
    private static MethodInfo? s_unregister;
    /// <summary>
    /// Set once the plugin entry and its instance were found, so discovery runs only once; the
    /// result is then served from the cached methods.
    /// </summary>
    private static bool s_probed;
    /// <summary>
    /// Shared by discovery and registration failures, so at most one of these warnings is logged
    /// for the whole session.
    /// </summary>
    private static bool s_warned;
    internal static bool IsRegistered => s_registeredRoot != null;

    internal static void Published(RectTransform root)
    {
        // Publishing the root that is already registered is a no-op, so this can be called
        // repeatedly for the same root.
        if (root == null || s_registeredRoot == root)
            return;
        // A different root replaces the old one: the old one is unregistered first, so at most one
        // root is registered at a time.
        if (s_registeredRoot != null)
            Withdrawn(s_registeredRoot);
        // If the API cannot be bound, the call returns with nothing registered, even when an old
        // root was just withdrawn.
        if (!TryBind())
            return;

        try
        {
            s_register!.Invoke(null, new object[] { root });
            // Set only after Invoke returns, so a throwing register call leaves the bridge
            // reporting nothing registered.
            s_registeredRoot = root;
            BesRuntime.Log?.LogInfo(
                "[BES BAO HUD] Published ExtraSkillsXP RectTransform in BAO layout registry.");
        }
        catch (Exception ex)
        {
            if (!s_warned)
            {
                s_warned = true;
                BesRuntime.Log?.LogWarning("[BES BAO HUD] Registration failed: " + ex.Message);
            }
        }
    }

    internal static void Withdrawn(RectTransform root)
    {
        if (s_registeredRoot == null)
        {
            s_registeredRoot = null;
            return;
        }
        // A null root withdraws whatever is registered; a non-null root that differs from the
        // registered one is ignored.
        if (root != null && root != s_registeredRoot)
            return;

        try
        {
            s_unregister?.Invoke(null, new object[] { s_registeredRoot });
        }
        catch (Exception ex)
        {
            BesRuntime.Log?.LogWarning("[BES BAO HUD] Unregistration failed: " + ex.Message);
        }
        finally
        {
            // Cleared even when unregistering throws, so a later Published call registers afresh
            // instead of being skipped as a duplicate.
            s_registeredRoot = null;
        }
    }

    private static bool TryBind()
    {
        if (s_probed)
            return s_register is not null && s_unregister is not null;
        // Returns false without setting the probed flag while the plugin or its instance is not
        // loaded yet, so a later call can still bind.
        if (Chainloader.PluginInfos is null
            || !Chainloader.PluginInfos.TryGetValue(BaoGuid, out PluginInfo info)
            || info is null || info.Instance == null)
            return false;
        s_probed = true;

        try
        {
            // Looks up the registry type by name in the plugin's own assembly; passing false makes
            // a missing type return null instead of throwing.
            Type? registry = info.Instance.GetType().Assembly.GetType(RegistryName, false);
            if (registry is not null)
            {
                // Both methods must be public static and take exactly one RectTransform parameter,
                // or GetMethod returns null.
                s_register = registry.GetMethod("RegisterExtraSkillsXp",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(RectTransform) }, null);
                s_unregister = registry.GetMethod("UnregisterExtraSkillsXp",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(RectTransform) }, null);
            }
        }
        catch (Exception ex)
        {
            if (!s_warned)
            {
                s_warned = true;
                BesRuntime.Log?.LogWarning("[BES BAO HUD] API discovery failed: " + ex.Message);
            }
        }

        if ((s_register is null || s_unregister is null) && !s_warned)
        {
            s_warned = true;
            BesRuntime.Log?.LogWarning(
                "[BES BAO HUD] BAO detected, but the 2.0.3 external HUD API is not available.");
        }
        return s_register is not null && s_unregister is not null;
    }
}
