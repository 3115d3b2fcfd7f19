/*
 * Loads two PNG images embedded in the mod assembly and turns them into Unity objects: an icon
 * sprite and a label texture. Each is cached after its first successful decode. Both getters
 * follow the same path: read the manifest resource into a byte array, create a placeholder
 * texture, then decode through ImageConversion.LoadImage, which is found by reflection. Failures
 * return null without caching, so later calls retry, and each kind of failure is logged only the
 * first time.
 */
using System;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace SuperGrow
{
    internal static class SuperGrowAssets
    {
        private const string IconResourceName = "SuperGrow.Assets.SuperGrow_Icon.png";
        private const string LabelResourceName = "SuperGrow.Assets.SuperGrow_Label.png";

        /// <summary>
        /// While these caches are null, every getter call redoes the whole load and decode.
        /// </summary>
        private static Sprite? _icon;
        private static Texture2D? _labelTexture;
        /// <summary>
        /// One-shot flags stop repeated failures from flooding the log; each is set on its first
        /// logged exception and never cleared.
        /// </summary>
        private static bool _loggedIconLoadException;
        private static bool _loggedLabelLoadException;
        private static bool _loggedImageLoadException;

        public static Sprite? GetIconSprite()
        {
            if (_icon != null)
                return _icon;

            try
            {
                var bytes = LoadEmbeddedResourceBytes(IconResourceName);

                if (bytes == null)
                    return null;

                // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
                // image's real dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!TryLoadImage(texture, bytes))
                {
                    MelonLogger.Warning($"Failed to decode {IconResourceName}");
                    return null;
                }

                texture.name = "SuperGrow_Icon";
                // The sprite spans the whole texture, pivots at its centre and uses 100 pixels per
                // unit, so a 256-pixel-wide image is 2.56 units wide.
                _icon = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);

                return _icon;
            }
            catch (Exception ex)
            {
                if (!_loggedIconLoadException)
                {
                    _loggedIconLoadException = true;
                    MelonLogger.Warning($"Failed to load icon: {ex.Message}");
                    MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
                return null;
            }
        }

        public static Texture2D? GetLabelTexture()
        {
            if (_labelTexture != null)
                return _labelTexture;

            try
            {
                byte[]? bytes = LoadEmbeddedResourceBytes(LabelResourceName);
                if (bytes == null)
                    return null;

                // The field is assigned before decoding, so every failure path below resets it to
                // null; otherwise a blank placeholder texture would be served from the cache.
                _labelTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!TryLoadImage(_labelTexture, bytes))
                {
                    MelonLogger.Warning($"Failed to decode {LabelResourceName}");
                    _labelTexture = null;
                    return null;
                }

                _labelTexture.name = "SuperGrow_Label";
                return _labelTexture;
            }
            catch (Exception ex)
            {
                if (!_loggedLabelLoadException)
                {
                    _loggedLabelLoadException = true;
                    MelonLogger.Error($"Failed to load SuperGrow label texture: {ex.Message}");
                    MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
                }
                _labelTexture = null;
                return null;
            }
        }

        private static byte[]? LoadEmbeddedResourceBytes(string resourceName)
        {
            // Resources are read from the assembly this code is compiled into, and a missing name
            // yields a null stream and a warning rather than an exception.
            var assembly = Assembly.GetExecutingAssembly();
            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                MelonLogger.Warning($"Could not find embedded resource: {resourceName}");
                return null;
            }

            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        private static bool TryLoadImage(Texture2D texture, byte[] bytes)
        {
            try
            {
                // The type is looked up by its module-qualified name first, then inside
                // Texture2D's own assembly. If neither lookup finds it, the throw is caught below
                // and the method returns false.
                Type conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?? typeof(Texture2D).Assembly.GetType("UnityEngine.ImageConversion")
                    ?? throw new TypeLoadException("UnityEngine.ImageConversion");

                foreach (MethodInfo method in conversion.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (method.Name != "LoadImage")
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    // Only overloads that start with (Texture2D, byte[]) and have two or three
                    // parameters are accepted. The third parameter, markNonReadable, is passed
                    // false so the decoded pixels stay readable from script.
                    if ((parameters.Length != 2 && parameters.Length != 3) ||
                        parameters[0].ParameterType != typeof(Texture2D) ||
                        parameters[1].ParameterType != typeof(byte[]))
                    {
                        continue;
                    }

                    object?[] args = parameters.Length == 3
                        ? new object?[] { texture, bytes, false }
                        : new object?[] { texture, bytes };

                    // The method is static, so the target is null, and a non-bool or false result
                    // counts as a failed decode.
                    object? result = method.Invoke(null, args);
                    return result is bool loaded && loaded;
                }

                throw new MissingMethodException("UnityEngine.ImageConversion", "LoadImage");
            }
            catch (Exception ex)
            {
                if (!_loggedImageLoadException)
                {
                    _loggedImageLoadException = true;
                    MelonLogger.Warning($"Failed to decode embedded image bytes via ImageConversion.LoadImage: {ex.Message}");
                    MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
                return false;
            }
        }
    }
}
