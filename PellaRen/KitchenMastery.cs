/*
 * Changes cooking-station timings by the Cooking skill of the last local player to use each
 * station. The Interact postfix stores that player's skill factor in a weak table keyed by
 * station, so the entry goes away when the station is collected. Before each UpdateCooking call
 * the prefix scales float fields on the station, and on conversion objects reached through its
 * collections, recording each original value. It hands the record to the postfix and finalizer
 * through Harmony's __state, and both of these write the originals back. Field selection is done
 * by reflection on field and type names and cached per runtime type.
 */
namespace PellaRen;

/// <summary>
///     BES-native cooking proficiency for Valheim's CookingStation family.
///
///     The interacting local player's cooking factor is captured per station
///     when the station is used, then applied as a scoped multiplier to
///     cook-time and burn-time fields during that station's UpdateCooking
///     Prefix/Postfix transaction.
///
///     Conversion collections are walked recursively. Original values are
///     restored after normal execution and through a Finalizer if
///     UpdateCooking throws.
/// </summary>
internal static class KitchenMastery
{
    /// <summary>
    /// Holds one station's factor plus a RestoreState that is reused for each update instead of
    /// being allocated anew.
    /// </summary>
    private sealed class StationRuntime
    {
        internal float SkillFactor;
        internal readonly RestoreState Restore = new();
    }

    private sealed class RestoreState
    {
        /// <summary>
        /// Set by the first Restore call, so the postfix and finalizer, which both run on a normal
        /// return, restore only once.
        /// </summary>
        internal bool Restored;
        internal readonly List<RestoreEntry> Entries = new(8);
    }

    private enum FloatFieldKind : byte
    {
        CookTime,
        BurnTime
    }

    private struct FloatFieldPlan
    {
        internal FieldInfo Field;
        internal FloatFieldKind Kind;
    }

    private struct RestoreEntry
    {
        internal object Target;
        internal FieldInfo Field;
        internal float Value;
    }

    private sealed class TypePlan
    {
        internal readonly FloatFieldPlan[] Floats;
        internal readonly FieldInfo[] ConversionCollections;

        internal TypePlan(FloatFieldPlan[] floats, FieldInfo[] conversionCollections)
        {
            Floats = floats;
            ConversionCollections = conversionCollections;
        }
    }

    /// <summary>
    /// Weak keys keep station entries from outliving their stations.
    /// </summary>
    private static readonly ConditionalWeakTable<CookingStation, StationRuntime> StationState = new();
    /// <summary>
    /// Filled lazily by GetPlan, one entry per runtime type, and never cleared.
    /// </summary>
    private static readonly Dictionary<Type, TypePlan> TypePlans = new();

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Interact))]
    private static class InteractPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CookingStation __instance, Humanoid __0)
        {
            ExtraSkillsConfig? config = BesRuntime.Settings;
            // Only the local player's interactions set the factor; other players' uses leave the
            // stored value as it was.
            if (__instance is null || config is null || !config.KitchenMasteryEnabled.Value
                || __0 is not Player actor || actor != Player.m_localPlayer)
                return;

            if (!StationState.TryGetValue(__instance, out StationRuntime? state))
            {
                state = new StationRuntime();
                StationState.Add(__instance, state);
            }

            // The stored factor applies to every later update of this station until the local
            // player interacts again.
            state.SkillFactor = SkillRuntime.SignedFactor(actor, Skills.SkillType.Cooking);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    private static class UpdateCookingPatch
    {
        [HarmonyPrefix]
        private static void Prefix(CookingStation __instance, out RestoreState? __state)
        {
            // A null state makes the postfix and finalizer do nothing, which is the case on every
            // early return below.
            __state = null;
            ExtraSkillsConfig? config = BesRuntime.Settings;
            if (__instance is null || config is null || !config.KitchenMasteryEnabled.Value)
                return;

            // Stations the local player never used, or whose factor is about zero, keep their
            // original timings.
            if (!StationState.TryGetValue(__instance, out StationRuntime? stationState)
                || Mathf.Approximately(stationState.SkillFactor, 0f))
                return;

            // For example SpeedAt100 0.3 with factor 1 gives 0.3, so cook time becomes 0.7 of the
            // original; the clamp keeps it between 0.5 and 1.5 of the original.
            float speed = Mathf.Clamp(
                config.KitchenMasterySpeedAt100.Value * stationState.SkillFactor, -0.5f, 0.5f);
            // For example BurnGraceAt100 0.5 with factor 1 gives 0.5, so burn time becomes 1.5 of
            // the original; with factor -0.5 it gives -0.25 and 0.75 of the original.
            float burnGrace = Mathf.Clamp(
                config.KitchenMasteryBurnGraceAt100.Value * stationState.SkillFactor, -0.9f, 2f);

            if (Mathf.Approximately(speed, 0f) && Mathf.Approximately(burnGrace, 0f))
                return;

            RestoreState state = stationState.Restore;
            // Clears entries left from the previous update before recording new originals.
            state.Entries.Clear();
            state.Restored = false;

            ApplyRecursive(__instance, speed, burnGrace, state);
            // Passed on only when at least one field was actually changed.
            if (state.Entries.Count > 0)
                __state = state;
        }

        [HarmonyPostfix]
        private static void Postfix(RestoreState? __state) => Restore(__state);

        /// <summary>
        /// Runs whether or not UpdateCooking threw; returning the exception unchanged lets it
        /// propagate.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception? Finalizer(RestoreState? __state, Exception? __exception)
        {
            Restore(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Scales this object's cook-time and burn-time fields, then recurses into each object whose
    /// type name contains "Conversion", found in its conversion collections.
    /// </summary>
    private static void ApplyRecursive(object? root, float speed, float grace, RestoreState state)
    {
        if (root is null || state is null)
            return;

        TypePlan plan = GetPlan(root.GetType());
        foreach (FloatFieldPlan field in plan.Floats)
        {
            float original;
            try
            {
                // A field that cannot be read is skipped, leaving it unchanged and unrecorded.
                original = (float)field.Field.GetValue(root)!;
            }
            catch
            {
                continue;
            }

            // Cook times shrink as speed rises and burn times grow with grace, both with a floor
            // of 0.1 of the original.
            float factor = field.Kind == FloatFieldKind.CookTime
                ? Mathf.Max(0.1f, 1f - speed)
                : Mathf.Max(0.1f, 1f + grace);
            float assigned = original * factor;
            // Unchanged values, such as zero times, are not recorded, so Restore does not touch
            // them.
            if (Mathf.Approximately(assigned, original))
                continue;

            // The original is recorded before the write, and the entry is dropped again if the
            // write throws, so only fields actually changed are listed.
            state.Entries.Add(new RestoreEntry
            {
                Target = root,
                Field = field.Field,
                Value = original
            });

            try
            {
                field.Field.SetValue(root, assigned);
            }
            catch
            {
                state.Entries.RemoveAt(state.Entries.Count - 1);
            }
        }

        FieldInfo[] conversionCollections = plan.ConversionCollections;
        foreach (FieldInfo field in conversionCollections)
        {
            object? holder;
            try
            {
                holder = field.GetValue(root);
            }
            catch
            {
                continue;
            }

            if (holder is not IEnumerable collection)
                continue;

            foreach (object? item in collection)
            {
                if (item is null)
                    continue;

                Type itemType = item.GetType();
                // Items whose runtime type name lacks "Conversion" are not descended into, even
                // inside a matching collection.
                if (itemType.Name.IndexOf("Conversion", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                ApplyRecursive(item, speed, grace, state);
            }
        }
    }

    /// <summary>
    /// A null type gets an empty plan that is not cached.
    /// </summary>
    private static TypePlan GetPlan(Type? type)
    {
        if (type is null)
            return new TypePlan(Array.Empty<FloatFieldPlan>(), Array.Empty<FieldInfo>());

        if (TypePlans.TryGetValue(type, out TypePlan plan))
            return plan;

        FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        List<FloatFieldPlan> floats = new();
        List<FieldInfo> conversions = new();
        foreach (FieldInfo field in fields)
        {
            if (field.FieldType == typeof(float))
            {
                string name = field.Name.ToLowerInvariant();
                // Float names are matched in lowercase: any name containing "cooktime" is a cook
                // time, and otherwise a name with "burn" or "overcook" together with "time" is a
                // burn time.
                if (name.Contains("cooktime"))
                    floats.Add(new FloatFieldPlan { Field = field, Kind = FloatFieldKind.CookTime });
                else if ((name.Contains("burn") || name.Contains("overcook")) && name.Contains("time"))
                    floats.Add(new FloatFieldPlan { Field = field, Kind = FloatFieldKind.BurnTime });
                continue;
            }

            // Strings are excluded although they are IEnumerable; only other enumerable fields can
            // hold conversions.
            if (field.FieldType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(field.FieldType))
                continue;

            if (!CouldContainConversion(field))
                continue;

            conversions.Add(field);
        }

        plan = new TypePlan(floats.ToArray(), conversions.ToArray());
        TypePlans[type] = plan;
        return plan;
    }

    /// <summary>
    /// A field qualifies when its name contains "conversion", its array element type's name does,
    /// or any generic argument's name does, all ignoring case; for example a List of an
    /// item-conversion type qualifies by its generic argument.
    /// </summary>
    private static bool CouldContainConversion(FieldInfo field)
    {
        if (field is null)
            return false;

        string name = field.Name ?? string.Empty;
        if (name.IndexOf("conversion", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        Type type = field.FieldType;
        if (type.IsArray)
        {
            Type? element = type.GetElementType();
            return element is not null &&
                   element.Name.IndexOf("Conversion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        if (type.IsGenericType)
        {
            Type[] arguments = type.GetGenericArguments();
            for (int index = 0; index < arguments.Length; index++)
            {
                if (arguments[index].Name.IndexOf("Conversion", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes originals back from last to first, so if one field was recorded twice the earliest
    /// original is written last and wins.
    /// </summary>
    private static void Restore(RestoreState? state)
    {
        if (state is null || state.Restored)
            return;

        state.Restored = true;
        List<RestoreEntry> entries = state.Entries;
        for (int index = entries.Count - 1; index >= 0; index--)
        {
            RestoreEntry entry = entries[index];
            try
            {
                // A failing write is ignored so the remaining entries are still restored.
                entry.Field.SetValue(entry.Target, entry.Value);
            }
            catch
            {
            }
        }

        entries.Clear();
    }
}
