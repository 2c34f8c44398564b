/*
 * Builds a 1x1 fully transparent sprite once, on first access, for skill code that has no real
 * icon. The Placeholder getter creates the texture and hands it to CreateSpriteCompat, which
 * chooses a Sprite.Create overload at run time rather than binding to one signature. Creation is
 * tried only on the first read. If it throws, a warning is logged through BesRuntime.Log when that
 * log exists, and later reads return null.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace PellaRen
{
    /// <summary>
    /// Provides a transparent fallback sprite for skill icons.
    /// </summary>
    internal static class BrivovelIconUtil
    {
        private static Sprite _placeholder;
        private static bool _attempted;

        internal static Sprite Placeholder
        {
            get
            {
                if (_placeholder != null || _attempted) return _placeholder;
                // Set before the try, so an exception or a null sprite still uses up the single
                // attempt and creation is not retried.
                _attempted = true;
                try
                {
                    Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    tex.name = "PellaRen_PlaceholderTexture";
                    tex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
                    // Apply(false, true) uploads the pixel without mipmaps and marks the texture
                    // no longer readable, dropping its CPU-side copy.
                    tex.Apply(false, true);

                    _placeholder = CreateSpriteCompat(tex);
                    if (_placeholder != null) _placeholder.name = "PellaRen_PlaceholderIcon";
                }
                catch (Exception ex)
                {
                    if (BesRuntime.Log != null) BesRuntime.Log.LogWarning("[BES] Could not create placeholder skill icon: " + ex.Message);
                }

                return _placeholder;
            }
        }

        /// <summary>
        /// Finds a Sprite.Create overload by reflection and fills any extra parameters with defaults.
        /// </summary>
        private static Sprite CreateSpriteCompat(Texture2D texture)
        {
            if (texture == null) return null;

            MethodInfo[] methods = typeof(Sprite).GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (!string.Equals(method.Name, "Create", StringComparison.Ordinal)) continue;

                ParameterInfo[] parameters = method.GetParameters();
                // Only overloads whose first three parameters are Texture2D, Rect and Vector2
                // qualify. They are scanned in reflection order, and the first one that can be
                // filled and invoked without throwing is used.
                if (parameters.Length < 3) continue;
                if (parameters[0].ParameterType != typeof(Texture2D)) continue;
                if (parameters[1].ParameterType != typeof(Rect)) continue;
                if (parameters[2].ParameterType != typeof(Vector2)) continue;

                object[] args = new object[parameters.Length];
                args[0] = texture;
                // The rect spans the whole texture, 0,0 to 1x1 here, and the pivot 0.5,0.5 centres
                // the sprite.
                args[1] = new Rect(0f, 0f, texture.width, texture.height);
                args[2] = new Vector2(0.5f, 0.5f);
                bool fill = true;

                // Each parameter after the third uses its declared default first, then a fixed
                // value for its type.
                for (int p = 3; p < parameters.Length; p++)
                {
                    ParameterInfo pi = parameters[p];
                    if (pi.HasDefaultValue)
                    {
                        args[p] = pi.DefaultValue;
                    }
                    else if (pi.ParameterType == typeof(float))
                    {
                        args[p] = 100f;
                    }
                    else if (pi.ParameterType == typeof(uint))
                    {
                        args[p] = 0u;
                    }
                    else if (pi.ParameterType == typeof(int))
                    {
                        args[p] = 0;
                    }
                    else if (pi.ParameterType == typeof(bool))
                    {
                        args[p] = false;
                    }
                    else if (pi.ParameterType.IsEnum)
                    {
                        // Enums and other structs get their zero value from
                        // Activator.CreateInstance.
                        args[p] = Activator.CreateInstance(pi.ParameterType);
                    }
                    else if (pi.ParameterType.IsValueType)
                    {
                        args[p] = Activator.CreateInstance(pi.ParameterType);
                    }
                    else
                    {
                        // Any reference-type parameter without a default means the overload cannot
                        // be filled, so it is skipped.
                        fill = false;
                        break;
                    }
                }

                if (!fill) continue;
                // An overload that throws when invoked is ignored and the scan goes on; if none
                // succeeds the method returns null.
                try { return method.Invoke(null, args) as Sprite; }
                catch { }
            }

            return null;
        }
    }
}
