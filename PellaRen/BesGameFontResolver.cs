/*
 * Finds a TextMeshPro font asset that the game has already loaded, preferring one whose name is a
 * variant of "norse bold", and rebinds TMP texts under a given object to it. Resolve returns the
 * cached font while it still has a material and atlas texture. Otherwise it searches the HUD's
 * texts, then every loaded TMP_FontAsset, then takes the first usable HUD font, caching whatever
 * it finds. ApplyToHierarchy calls Resolve and reports false when nothing is found, so callers can
 * retry it later. Two flags make the success and failure messages appear at most once each.
 */
using System;
using TMPro;
using UnityEngine;

namespace PellaRen;

internal static class BesGameFontResolver
{
    /// <summary>
    /// Cached result of Resolve. A destroyed Unity object compares equal to null, so IsUsable
    /// rejects a stale cache and the search runs again.
    /// </summary>
    private static TMP_FontAsset? s_norseBold;
    /// <summary>
    /// Log-once flags; nothing here resets them, so each message appears at most once per process.
    /// </summary>
    private static bool s_loggedSuccess;
    private static bool s_loggedFailure;

    internal static TMP_FontAsset? Resolve()
    {
        if (IsUsable(s_norseBold))
            return s_norseBold;

        // The first two stages accept only a font with a positive Score, meaning its name contains
        // "norse". Only the last HUD stage accepts any usable font.
        if (Hud.instance != null)
        {
            TMP_Text[] hudTexts = Hud.instance.GetComponentsInChildren<TMP_Text>(true);
            TMP_FontAsset? hudFont = FindBestNorseBold(hudTexts);
            if (IsUsable(hudFont))
            {
                Cache(hudFont!);
                return s_norseBold;
            }
        }

        // FindObjectsOfTypeAll also returns assets that are not attached to any active scene
        // object.
        TMP_FontAsset[] allFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        TMP_FontAsset? loadedFont = FindBestNorseBold(allFonts);
        if (IsUsable(loadedFont))
        {
            Cache(loadedFont!);
            return s_norseBold;
        }

        // Fallback: take any usable TMP font from the HUD.
        if (Hud.instance != null)
        {
            TMP_Text[] anyTexts = Hud.instance.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < anyTexts.Length; i++)
            {
                TMP_FontAsset? font = anyTexts[i] != null ? anyTexts[i].font : null;
                if (!IsUsable(font))
                    continue;

                Cache(font!);
                return s_norseBold;
            }
        }

        // Resolve returns null on every failed call, but the warning is written only on the first
        // one.
        if (!s_loggedFailure)
        {
            s_loggedFailure = true;
            BesRuntime.Log?.LogWarning("[BES HUD] Could not resolve a usable Valheim TMP font yet. HUD font binding will retry.");
        }

        return null;
    }

    internal static bool ApplyToHierarchy(GameObject root)
    {
        if (root == null)
            return false;

        // When no font is available, no text is touched and false is returned so the caller can
        // try again.
        TMP_FontAsset? font = Resolve();
        if (!IsUsable(font))
            return false;

        TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text? text = texts[i];
            if (text == null)
                continue;

            // Each text is bound inside its own try, so one failing text does not stop the others.
            try
            {
                bool changed = false;
                if (text.font != font)
                {
                    text.font = font;
                    changed = true;
                }

                // The font's own material is also assigned so the text does not keep a shared
                // material left over from its previous font.
                if (font!.material != null && text.fontSharedMaterial != font.material)
                {
                    text.fontSharedMaterial = font.material;
                    changed = true;
                }

                // Bound texts should not block raycasts.
                if (text.raycastTarget)
                    text.raycastTarget = false;

                // SetAllDirty makes TMP rebuild the text. It is called only when something
                // changed, so repeated calls on already-bound texts cost little.
                if (changed)
                    text.SetAllDirty();
            }
            catch (Exception exception)
            {
                BesRuntime.Log?.LogWarning("[BES HUD] Failed to bind game font to '" + text.name + "': " + exception.Message);
            }
        }

        // True means a font was available. This holds even when the hierarchy contained no texts.
        return true;
    }

    /// <summary>
    /// Uses strict greater-than, so among equal scores the first one found wins. A best score of 0
    /// or -1 yields null.
    /// </summary>
    private static TMP_FontAsset? FindBestNorseBold(TMP_Text[]? texts)
    {
        if (texts == null || texts.Length == 0)
            return null;

        TMP_FontAsset? best = null;
        int bestScore = -1;
        for (int i = 0; i < texts.Length; i++)
        {
            // This uses UnityEngine.Object's bool conversion, which is false for both null and
            // destroyed components.
            TMP_FontAsset? candidate = texts[i] ? texts[i].font : null;
            int score = Score(candidate);
            if (score <= bestScore)
                continue;

            bestScore = score;
            best = candidate;
        }

        return bestScore > 0 ? best : null;
    }

    private static TMP_FontAsset? FindBestNorseBold(TMP_FontAsset[]? fonts)
    {
        if (fonts == null || fonts.Length == 0)
            return null;

        TMP_FontAsset? best = null;
        int bestScore = -1;
        for (int i = 0; i < fonts.Length; i++)
        {
            int score = Score(fonts[i]);
            if (score <= bestScore)
                continue;

            bestScore = score;
            best = fonts[i];
        }

        return bestScore > 0 ? best : null;
    }

    /// <summary>
    /// Scores a normalized name. For example, "Norse_Bold SDF" becomes "norseboldsdf" (100),
    /// "NorseBold Outline" becomes "norseboldoutline" (90), and "Norse-Regular" becomes
    /// "norseregular" (60). An unusable font scores -1 and other names score 0.
    /// </summary>
    private static int Score(TMP_FontAsset? font)
    {
        if (!IsUsable(font))
            return -1;

        string name = (font!.name ?? string.Empty)
            .Replace(" ", string.Empty)
            .Replace("_", string.Empty)
            .Replace("-", string.Empty)
            .ToLowerInvariant();

        if (name == "norsebold" || name == "norseboldsdf")
            return 100;

        if (name.Contains("norsebold"))
            return 90;

        if (name.Contains("norse") && name.Contains("bold"))
            return 80;

        if (name.Contains("norse"))
            return 60;

        return 0;
    }

    private static bool IsUsable(TMP_FontAsset? font)
    {
        if (font == null)
            return false;

        // Reading properties of a broken asset can throw, and that is treated as unusable.
        try
        {
            return font.material != null && font.atlasTexture != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites any earlier cache. The name is logged only for the first font cached.
    /// </summary>
    private static void Cache(TMP_FontAsset font)
    {
        s_norseBold = font;
        if (!s_loggedSuccess)
        {
            s_loggedSuccess = true;
            BesRuntime.Log?.LogInfo("[BES HUD] Runtime TMP font resolved from Valheim: " + font.name);
        }
    }
}
