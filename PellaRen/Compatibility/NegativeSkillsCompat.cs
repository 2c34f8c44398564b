/*
 * Reports whether a NegativeSkills plugin is loaded by rescanning the BepInEx plugin table on
 * every read. A plugin matches when its GUID, display name or the simple name of its instance's
 * assembly contains "NegativeSkills", ignoring case.
 */
namespace PellaRen.Compatibility;

/// <summary>
///     Presence detection for the NegativeSkills mod, matched by plugin GUID,
///     plugin name or assembly name.
/// </summary>
internal static class NegativeSkillsCompat
{
    internal static bool IsActive
    {
        get
        {
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                string key = kv.Key ?? string.Empty;
                string meta = kv.Value?.Metadata?.Name ?? string.Empty;
                string asm = string.Empty;
                // Assembly lookup failures are swallowed and leave the assembly name empty, so
                // only the GUID and display name are tested for that plugin.
                try
                {
                    if (kv.Value is not null && kv.Value.Instance != null)
                        asm = kv.Value.Instance.GetType().Assembly.GetName().Name ?? string.Empty;
                }
                catch
                {
                }

                if (key.IndexOf("NegativeSkills", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    meta.IndexOf("NegativeSkills", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    asm.IndexOf("NegativeSkills", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }
    }
}
