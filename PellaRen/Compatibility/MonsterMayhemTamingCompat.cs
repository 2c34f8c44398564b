/*
 * Finds a bridge type inside the Monster Mayhem plugin's assembly by reflection, checks its
 * integration API version, and reads whether that plugin claims ownership of the taming runtime.
 * Each read of OwnsTamingRuntime or Status first tries to resolve the bridge and then rereads its
 * state, so ownership changes on the bridge side are seen at once. Resolution attempts that find
 * no usable bridge are throttled to one per retry interval, while Warmup clears all state and
 * forces an immediate attempt. Every reflective step swallows its exceptions and falls back to
 * "not owner".
 */
namespace PellaRen.Compatibility;

/// <summary>
///     BES-side reader for the narrow Monster Mayhem taming handoff.  The bridge
///     is discovered reflectively so BES keeps no hard Monster Mayhem reference.
///     Resolution is read-only and retried at most every two seconds.
/// </summary>
internal static class MonsterMayhemTamingCompat
{
    internal const int RequiredApiVersion = 1;
    internal const string BridgeTypeName = "BrivovelMonsterMayhem.Integrations.ExtraSkillsTamingBridge";

    /// <summary>
    /// DateTime ticks are 100 ns, so 20,000,000 ticks make the two-second retry interval.
    /// </summary>
    private const long RetryTicks = 20000000L; // 2 seconds.
    private static Type? s_bridgeType;
    private static long s_nextRetryUtcTicks;
    /// <summary>
    /// Human-readable state string; each path through resolution and refresh overwrites it.
    /// </summary>
    private static string s_status = "not-resolved";
    private static bool s_ownsRuntime;

    internal static bool OwnsTamingRuntime
    {
        get
        {
            EnsureResolved();
            RefreshBridgeState();
            return s_ownsRuntime;
        }
    }

    internal static string Status
    {
        get
        {
            EnsureResolved();
            RefreshBridgeState();
            return s_status;
        }
    }

    internal static void Warmup()
    {
        s_bridgeType = null;
        s_nextRetryUtcTicks = 0L;
        s_ownsRuntime = false;
        s_status = "not-resolved";
        EnsureResolved(force: true);
    }

    private static void EnsureResolved(bool force = false)
    {
        // Once a bridge type is cached, resolution is skipped and only RefreshBridgeState runs on
        // later reads.
        if (s_bridgeType is not null)
            return;

        long now = DateTime.UtcNow.Ticks;
        if (!force && now < s_nextRetryUtcTicks)
            return;
        // The next retry time is pushed forward before the scan, so a failed scan waits the full
        // interval before trying again.
        s_nextRetryUtcTicks = now + RetryTicks;

        bool sawMonsterMayhem = false;
        foreach (KeyValuePair<string, PluginInfo> entry in Chainloader.PluginInfos)
        {
            PluginInfo info = entry.Value;
            string guid = entry.Key ?? string.Empty;
            string name = info?.Metadata?.Name ?? string.Empty;
            if (guid.IndexOf("MonsterMayhem", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("MonsterMayhem", StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            sawMonsterMayhem = true;
            Assembly? assembly = null;
            try
            {
                // Plugins whose instance is not loaded are skipped and the scan moves on to the
                // next match.
                assembly = info != null && info.Instance != null ? info.Instance.GetType().Assembly : null;
            }
            catch
            {
            }
            if (assembly is null)
                continue;

            Type? type = null;
            try
            {
                type = assembly.GetType(BridgeTypeName, throwOnError: false);
            }
            catch
            {
            }
            if (type is null)
                continue;

            // A missing or unreadable version member reads as 0, which fails the check and gives
            // the status "MM-bridge-api-0-unsupported".
            int api = ReadStaticInt(type, "IntegrationApiVersion");
            if (api < RequiredApiVersion)
            {
                s_status = "MM-bridge-api-" + api + "-unsupported";
                s_ownsRuntime = false;
                // The scan stops at the first bridge found, even if its version is too old.
                return;
            }

            s_bridgeType = type;
            RefreshBridgeState();
            return;
        }

        s_ownsRuntime = false;
        // Reached when no matching plugin had the bridge type; the status separates "plugin
        // present without bridge" from "plugin absent".
        s_status = sawMonsterMayhem ? "MM-present-no-bridge" : "MM-not-present";
    }

    /// <summary>
    /// Rereads the version and the ownership flag on every call instead of caching them.
    /// </summary>
    private static void RefreshBridgeState()
    {
        Type? type = s_bridgeType;
        if (type is null)
        {
            s_ownsRuntime = false;
            return;
        }

        int api = ReadStaticInt(type, "IntegrationApiVersion");
        if (api < RequiredApiVersion)
        {
            // A version that drops below the requirement discards the cached bridge and postpones
            // the next scan by the retry interval.
            s_bridgeType = null;
            s_ownsRuntime = false;
            s_status = "MM-bridge-api-" + api + "-unsupported";
            s_nextRetryUtcTicks = DateTime.UtcNow.Ticks + RetryTicks;
            return;
        }

        bool owns = ReadStaticBool(type, "OwnsTamingRuntime");
        s_ownsRuntime = owns;
        // Ownership false means the bridge exists but BES keeps running taming itself.
        s_status = owns ? "MM-runtime-owner" : "MM-bridge-present-BES-owner";
    }

    /// <summary>
    /// Tries a static property first, then a static field, public or not; any exception or a
    /// missing member yields 0, and a null value also converts to 0.
    /// </summary>
    private static int ReadStaticInt(Type type, string name)
    {
        try
        {
            PropertyInfo? prop = type.GetProperty(name,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop is not null)
                return Convert.ToInt32(prop.GetValue(null, null));
            FieldInfo? field = type.GetField(name,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field is not null)
                return Convert.ToInt32(field.GetValue(null));
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// Same lookup order as ReadStaticInt; absence, a null value or a conversion error yields
    /// false.
    /// </summary>
    private static bool ReadStaticBool(Type type, string name)
    {
        try
        {
            PropertyInfo? prop = type.GetProperty(name,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop is not null)
                return Convert.ToBoolean(prop.GetValue(null, null));
            FieldInfo? field = type.GetField(name,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field is not null)
                return Convert.ToBoolean(field.GetValue(null));
        }
        catch
        {
        }

        return false;
    }
}
