/*
 * Answers whether certain other plugins are loaded by scanning the BepInEx Chainloader plugin
 * table on every property read, with no caching. Each check passes one or more fragments to Has,
 * which reports true as soon as any fragment appears, case-insensitively, inside any loaded
 * plugin's GUID or display name. The OdinHorse check is delegated to its own compat class.
 */
namespace PellaRen.Compatibility;

/// <summary>
///     Conservative presence checks used by BES for role-specific compatibility.
/// </summary>
internal static class ModPresenceCompat
{
    internal static bool IsBaoActive => Has("BrivovelAbsoluteOverhaul", "AbsoluteOverhaul");

    internal static bool IsMonsterMayhemActive => Has("BrivovelMonsterMayhem", "MonsterMayhem");

    internal static bool IsDualMasteryActive => Has(DualMasteryCompat.PluginGuid, "BrivovelDualMastery");

    internal static bool IsBetterArcheryActive => Has("archerymodder.mods.betterarchery", "Better Archery");

    internal static bool IsOdinHorseActive => OdinHorseCompat.IsActive;

    internal static bool IsWindstrideBowAnimationsActive => Has("windstride.bowanimations", "Windstride");

    /// <summary>
    /// Matches substrings rather than whole values, so a fragment like "MonsterMayhem" also matches
    /// any GUID that merely contains it.
    /// </summary>
    private static bool Has(params string[] needles)
    {
        foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
        {
            string guid = kv.Key ?? string.Empty;
            // Missing metadata yields an empty name, which can only match an empty fragment.
            string name = kv.Value?.Metadata?.Name ?? string.Empty;
            for (int i = 0; i < needles.Length; i++)
            {
                string needle = needles[i] ?? string.Empty;
                if (guid.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }

        return false;
    }
}
