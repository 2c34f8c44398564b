/*
 * Loads the mod's translation table into the game's Localization. This runs after the main menu
 * GUI is set up, after SetupLanguage and after LoadCSV, each time for the language in question.
 * GetTranslations asks BrivovelTranslator for a merged table and returns null, with a warning,
 * when none is available. AddTranslations then adds each entry with AddWord.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PellaRen;

[HarmonyPatch]
internal static class TranslationPatches
{
    internal static void RefreshCurrentLanguage()
    {
        // Failures are logged rather than thrown, so a bad table cannot break the menu setup that
        // calls this.
        try
        {
            Localization? localization = Localization.instance;
            if (localization is null)
                return;
            string language = localization.GetSelectedLanguage();
            AddTranslations(GetTranslations(language), localization);
        }
        catch (Exception exception)
        {
            BesRuntime.Log?.LogWarning("[BES localization] Failed to refresh current language: " + exception.Message);
        }
    }

    private static Dictionary<string, string>? GetTranslations(string language)
    {
        Dictionary<string, string>? translation = BrivovelTranslator.GetMergedLanguage(language);
        if (translation is null)
        {
            Debug.LogWarning("PellaRen: No usable translation table found. Ensure English.json exists in the translation folder.");
            return null;
        }

        // This only writes a log message, and the merged table is still returned and applied.
        if (!string.Equals(language, "English", StringComparison.OrdinalIgnoreCase) && BrivovelTranslator.getLanguage(language) is null)
        {
            Debug.Log("PellaRen: Did not find translation file for '" + language + "', using English");
        }

        return translation;
    }

    private static void AddTranslations(Dictionary<string, string>? translations, Localization? localizationInstance = null)
    {
        if (translations is null)
            return;

        // Patches pass the instance being set up, and Localization.instance is only the fallback.
        Localization? localization = localizationInstance ?? Localization.instance;
        if (localization is null)
            return;

        foreach (KeyValuePair<string, string> translation in translations)
            localization.AddWord(translation.Key, translation.Value);
    }

    /// <summary>
    /// Runs when the main menu GUI is built, using whatever language is then selected.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupGui))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void FejdStartup_SetupGUI_Postfix()
    {
        RefreshCurrentLanguage();
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Translation_SetupLanguage_Postfix(Localization __instance, string language)
    {
        AddTranslations(GetTranslations(language), __instance);
    }

    /// <summary>
    /// Priority.Last runs this after other LoadCSV postfixes, with the same language that was just
    /// loaded.
    /// </summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.LoadCSV))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Translation_LoadCSV_Postfix(Localization __instance, string language)
    {
        AddTranslations(GetTranslations(language), __instance);
    }
}
