/*
 * Applies the assembly's Harmony patch classes one at a time, so a class that fails to patch is
 * logged and skipped while the others still apply. PatchAssembly picks candidates through
 * IsPatchClass, hands each to a Harmony class processor, and finally logs how many classes were
 * applied and how many were skipped.
 */
using System.Linq;
using BepInEx.Logging;

namespace PellaRen;

internal static class HarmonyCompat
{
    private static readonly string[] ConventionalPatchMethods =
    {
        "Prefix",
        "Postfix",
        "Transpiler",
        "Finalizer"
    };

    internal static void PatchAssembly(Harmony harmony, Assembly assembly, ManualLogSource log)
    {
        if (harmony == null) throw new ArgumentNullException(nameof(harmony));
        if (assembly == null) throw new ArgumentNullException(nameof(assembly));

        int patched = 0;
        int failed = 0;
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load come back as null entries in ex.Types; the remaining types
            // are still scanned.
            types = ex.Types.Where(t => t != null).ToArray();
            log?.LogWarning("Harmony compatibility scan encountered type-load warnings: " + ex.Message);
        }

        foreach (Type type in types)
        {
            if (!IsPatchClass(type))
            {
                continue;
            }

            try
            {
                // Harmony throws when a patch cannot be applied, for instance when its target
                // method is not found; that class is counted as failed and the loop continues.
                harmony.CreateClassProcessor(type).Patch();
                patched++;
            }
            catch (Exception ex)
            {
                failed++;
                log?.LogError("Skipped incompatible Harmony patch class " + type.FullName + ". Remaining patches continue. " + ex);
            }
        }

        if (log != null)
        {
            if (failed == 0) log.LogInfo("Harmony compatibility registration completed: " + patched + " patch classes.");
            else log.LogWarning("Harmony compatibility registration completed: " + patched + " patch classes, " + failed + " skipped.");
        }
    }

    private static bool IsPatchClass(Type type)
    {
        if (type == null) return false;
        bool hasDirectAttribute = type.GetCustomAttributes(typeof(HarmonyPatch), false).Length != 0;
        // GetTypes also returns nested types, so private nested patch classes are found;
        // DeclaredOnly keeps inherited methods out of the check.
        MethodInfo[] methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        for (int i = 0; i < methods.Length; i++)
        {
            MethodInfo method = methods[i];
            bool methodAttribute = method.GetCustomAttributes(typeof(HarmonyPatch), false).Length != 0;
            bool conventionalMethod = ConventionalPatchMethods.Contains(method.Name)
                || method.GetCustomAttributes(typeof(HarmonyPrefix), false).Length != 0
                || method.GetCustomAttributes(typeof(HarmonyPostfix), false).Length != 0
                || method.GetCustomAttributes(typeof(HarmonyTranspiler), false).Length != 0
                || method.GetCustomAttributes(typeof(HarmonyFinalizer), false).Length != 0;
            // A class needs one method that is a patch by name or by attribute, plus HarmonyPatch
            // on that method or on the class. ObjectDbAwakeAssetRegistrationPatch qualifies
            // through its class attribute and a method named Prefix.
            if (conventionalMethod && (methodAttribute || hasDirectAttribute))
            {
                return true;
            }
        }

        return false;
    }
}
