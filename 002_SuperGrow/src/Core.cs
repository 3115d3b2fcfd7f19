/*
 * Registers the mod with MelonLoader, reads and clamps user preferences, and creates the
 * "supergrow" item once the game's item registry holds the vanilla additives. Core's per-frame
 * update drives the setup. It waits for the Registry singleton, throttles attempts to one per 250
 * ms using a tick deadline, and asks SuperGrowWorldState whether the pgr, speedgrow or fertilizer
 * definitions exist. It then calls the item creator and the chemistry-station prefab setup.
 * Loading the Menu scene clears the initialized flag and resets the station patches so setup runs
 * again for the next game. SuperGrowAssets decodes embedded PNG resources into a cached sprite and
 * label texture, calling ImageConversion.LoadImage through reflection.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using SuperGrow.Patches;
using SuperGrow.Utils;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: MelonInfo(typeof(SuperGrow.Core), Constants.MOD_NAME, Constants.MOD_VERSION, Constants.MOD_AUTHOR)]
[assembly: MelonGame(Constants.Game.GAME_STUDIO, Constants.Game.GAME_NAME)]

namespace SuperGrow
{
    /// <summary>
    /// Every property stays null until Initialize has run, so readers must call it first; Core does
    /// so in OnInitializeMelon.
    /// </summary>
    internal static class SuperGrowSettings
    {
        /// <summary>
        /// Guards Initialize so a second call does not create the category and its entries again.
        /// </summary>
        private static bool _initialized;
        private static MelonPreferences_Category _prefsCategory;

        public static MelonPreferences_Entry<int> PgrRequired { get; private set; }
        public static MelonPreferences_Entry<int> SpeedGrowRequired { get; private set; }
        public static MelonPreferences_Entry<int> FertilizerRequired { get; private set; }
        public static MelonPreferences_Entry<int> OutputQuantity { get; private set; }
        public static MelonPreferences_Entry<int> CookTimeMinutes { get; private set; }
        public static MelonPreferences_Entry<float> YieldMultiplier { get; private set; }
        public static MelonPreferences_Entry<float> InstantGrowth { get; private set; }
        public static MelonPreferences_Entry<float> QualityChange { get; private set; }

        /// <summary>
        /// Creates the category, then each entry with its default; an entry may come back holding a
        /// value stored by MelonPreferences rather than the default, which is why the clamps
        /// follow.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized) return;

            _prefsCategory = MelonPreferences.CreateCategory("SuperGrow", "SuperGrow Settings");

            PgrRequired = _prefsCategory.CreateEntry(
                "PgrRequired",
                1,
                "PGR Required",
                "Amount of PGR needed per craft"
            );

            SpeedGrowRequired = _prefsCategory.CreateEntry(
                "SpeedGrowRequired",
                1,
                "Speed Grow Required",
                "Amount of Speed Grow needed per craft"
            );

            FertilizerRequired = _prefsCategory.CreateEntry(
                "FertilizerRequired",
                1,
                "Fertilizer Required",
                "Amount of Fertilizer needed per craft"
            );

            OutputQuantity = _prefsCategory.CreateEntry(
                "OutputQuantity",
                3,
                "Output Quantity",
                "Amount of SuperGrow produced per craft"
            );

            CookTimeMinutes = _prefsCategory.CreateEntry(
                "CookTimeMinutes",
                30,
                "Cook Time (Minutes)",
                "Chemistry Station cook time in in-game minutes"
            );

            // Float defaults come from Constants.DefaultEffects and pass through the same clamps
            // as values edited by hand.
            YieldMultiplier = _prefsCategory.CreateEntry(
                "YieldMultiplier",
                Constants.DefaultEffects.YIELD_MULTIPLIER,
                "Yield Multiplier",
                "Yield multiplier applied to plants (1.5 = 50% more yield)"
            );

            InstantGrowth = _prefsCategory.CreateEntry(
                "InstantGrowth",
                Constants.DefaultEffects.INSTANT_GROWTH,
                "Instant Growth",
                "Instant growth progress (0.5 = 50% instant growth)"
            );

            QualityChange = _prefsCategory.CreateEntry(
                "QualityChange",
                Constants.DefaultEffects.QUALITY_CHANGE,
                "Quality Change",
                "Quality modifier applied to plants"
            );

            // Clamp to sane ranges.
            Clamp(PgrRequired, 1, 10);
            Clamp(SpeedGrowRequired, 1, 10);
            Clamp(FertilizerRequired, 1, 10);
            Clamp(OutputQuantity, 1, 10);
            // Cook time is limited to 1..240 in-game minutes, so a stored 0 becomes 1 and 500
            // becomes 240.
            Clamp(CookTimeMinutes, 1, 240);
            Clamp(YieldMultiplier, 0.1f, 10f);
            // Instant growth is a fraction of full progress held to 0..1, e.g. a stored 1.5
            // becomes 1.0; QualityChange may be negative, so -0.3 stays as it is.
            Clamp(InstantGrowth, 0.0f, 1.0f);
            Clamp(QualityChange, -1.0f, 1.0f);

            // Set only after every entry exists and is clamped.
            _initialized = true;
        }

        /// <summary>
        /// Writes back through entry.Value, so the clamped number replaces the entry's value; e.g.
        /// PgrRequired stored as 0 becomes 1, and 25 becomes 10.
        /// </summary>
        private static void Clamp(MelonPreferences_Entry<int> entry, int min, int max)
        {
            if (entry.Value < min) entry.Value = min;
            if (entry.Value > max) entry.Value = max;
        }

        private static void Clamp(MelonPreferences_Entry<float> entry, float min, float max)
        {
            if (entry.Value < min) entry.Value = min;
            if (entry.Value > max) entry.Value = max;
        }
    }

    /// <summary>
    /// MelonLoader entry point; Instance exposes the live mod object to other code.
    /// </summary>
    public class Core : MelonMod
    {
        public static Core Instance { get; private set; }
        /// <summary>
        /// True once "supergrow" is found in the Registry and the station prefabs have been
        /// ensured.
        /// </summary>
        private bool _itemsInitialized;
        /// <summary>
        /// The Environment.TickCount value before which no new creation attempt runs; 0 means an
        /// attempt may run at once.
        /// </summary>
        private int _nextInitAttemptTick;
        private const int InitAttemptIntervalMs = 250;
        private const bool IsIl2CppBuild = true;
        private bool _disabled;
        /// <summary>
        /// Limits update-failure logging to the first exception, so a fault that repeats every
        /// frame does not flood the log.
        /// </summary>
        private bool _loggedUpdateException;

        public override void OnInitializeMelon()
        {
            Instance = this;
            // On a non-Il2Cpp runtime the mod marks itself disabled and returns before any
            // settings exist; every later callback checks _disabled first.
            if (!MelonUtils.IsGameIl2Cpp())
            {
                _disabled = true;
                var expected = MelonUtils.IsGameIl2Cpp() ? "SuperGrow_Il2Cpp.dll" : "SuperGrow_Mono.dll";
                MelonLogger.Error("Wrong SuperGrow build for this game runtime. Remove this DLL and install " + expected + " instead. SuperGrow is disabled.");
                return;
            }
            SuperGrowSettings.Initialize();
            MelonLogger.Msg("[SuperGrow v1.3.5] Initialized.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (_disabled) return;
            // Returning to the Menu clears the init state so the next loaded game runs setup
            // again; zeroing the deadline lets the first attempt run on the next frame instead of
            // waiting out an old interval.
            if (sceneName == "Menu")
            {
                _itemsInitialized = false;
                _nextInitAttemptTick = 0;
                ChemistryStationPatches.Reset();
            }
        }

        public override void OnUpdate()
        {
            if (_disabled) return;
            // Exceptions are caught here so a failed attempt is retried on later frames instead of
            // escaping OnUpdate.
            try
            {
                UpdateItemInitialization();
            }
            catch (Exception ex)
            {
                if (!_loggedUpdateException)
                {
                    _loggedUpdateException = true;
                    MelonLogger.Error("SuperGrow update failed: " + ex.GetType().Name + ": " + ex.Message);
                    MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
                }
            }
        }
        /// <summary>
        /// NoInlining keeps this body a separate call, so anything it throws surfaces inside
        /// OnUpdate's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateItemInitialization()
        {
            // Nothing runs until the Registry singleton exists.
            if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.InstanceExists)
            {
                return;
            }
            // Fast path: once initialized, and while the item is still registered, each frame ends
            // here after a single lookup.
            if (_itemsInitialized && Il2CppScheduleOne.Registry.GetItem("supergrow") != null)
            {
                return;
            }
            // If the item is already registered while the flag is false, for instance after a Menu
            // reset, only the station prefabs are ensured and no second item is created.
            if (Il2CppScheduleOne.Registry.GetItem("supergrow") != null)
            {
                SuperGrow.Patches.ChemistryStationPatches.EnsureAdditiveStationItemPrefabs();
                _itemsInitialized = true;
                return;
            }

            // Between throttled attempts the method returns here.
            if (!ShouldAttemptInitNow())
            {
                return;
            }
            _itemsInitialized = false;
            if (!SuperGrowWorldState.IsRegistryReady())
            {
                return;
            }
            SuperGrow.Features.SuperGrowCreator.CreateSuperGrowItem();
            SuperGrow.Patches.ChemistryStationPatches.EnsureAdditiveStationItemPrefabs();
            // Marked initialized only if creation actually registered the item; otherwise the next
            // attempt comes after the 250 ms interval.
            _itemsInitialized = Il2CppScheduleOne.Registry.GetItem("supergrow") != null;
        }

        /// <summary>
        /// TickCount is a signed millisecond counter that wraps, so the deadline is compared by
        /// unchecked subtraction. For example, with a deadline of int.MaxValue - 100 and now
        /// wrapped to int.MinValue + 50, now - deadline is 151, which is not negative, so the
        /// attempt proceeds. On success, the next deadline is now + 250.
        /// </summary>
        private bool ShouldAttemptInitNow()
        {
            var now = Environment.TickCount;
            if (_nextInitAttemptTick != 0 && unchecked(now - _nextInitAttemptTick) < 0)
            {
                return false;
            }
            _nextInitAttemptTick = unchecked(now + InitAttemptIntervalMs);
            return true;
        }
    }

    /// <summary>
    /// Loads the embedded PNGs on first request and caches the results; a failed load caches
    /// nothing, so the next call tries again, while each kind of error is logged at most once.
    /// </summary>
    internal static class SuperGrowAssets
    {
        private const string IconResourceName = "SuperGrow.Assets.SuperGrow_Icon.png";
        private const string LabelResourceName = "SuperGrow.Assets.SuperGrow_Label.png";

        private static Sprite _icon;
        private static Texture2D _labelTexture;
        private static bool _loggedIconLoadException;
        private static bool _loggedLabelLoadException;
        private static bool _loggedImageLoadException;

        public static Sprite GetIconSprite()
        {
            if (_icon != null) return _icon;
            try
            {
                var bytes = LoadEmbeddedResourceBytes(IconResourceName);
                if (bytes == null) return null;

                // LoadImage resizes the texture to the decoded image, so the initial 2x2 size is
                // not kept.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!TryLoadImage(tex, bytes))
                {
                    MelonLogger.Warning("Failed to decode " + IconResourceName);
                    return null;
                }
                tex.name = "SuperGrow_Icon";
                // The sprite covers the whole texture, with a centered pivot and 100 pixels per
                // unit.
                _icon = Sprite.Create(
                    tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    100f
                );
                return _icon;
            }
            catch (Exception ex)
            {
                if (!_loggedIconLoadException)
                {
                    _loggedIconLoadException = true;
                    MelonLogger.Warning("Failed to load icon: " + ex.Message);
                    MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
                return null;
            }
        }

        public static Texture2D GetLabelTexture()
        {
            if (_labelTexture != null) return _labelTexture;
            try
            {
                var bytes = LoadEmbeddedResourceBytes(LabelResourceName);
                if (bytes == null) return null;

                // The cache field is assigned before decoding, so each failure path clears it back
                // to null.
                _labelTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!TryLoadImage(_labelTexture, bytes))
                {
                    MelonLogger.Warning("Failed to decode " + LabelResourceName);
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
                    MelonLogger.Error("Failed to load SuperGrow label texture: " + ex.Message);
                    MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
                }
                _labelTexture = null;
                return null;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the resource is missing; both streams are disposed
        /// when the method exits.
        /// </summary>
        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                MelonLogger.Warning("Could not find embedded resource: " + resourceName);
                return null;
            }
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Finds ImageConversion by its assembly-qualified name, falling back to the Texture2D
        /// assembly. It then scans the public static LoadImage overloads for one taking a Texture2D
        /// and either a managed byte[] or an Il2CppStructArray. The first overload that matches is
        /// invoked and its result is returned, so no later overload is tried.
        /// </summary>
        private static bool TryLoadImage(Texture2D texture, byte[] bytes)
        {
            try
            {
                var imageConversionType =
                    Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule") ??
                    typeof(Texture2D).Assembly.GetType("UnityEngine.ImageConversion");

                if (imageConversionType == null) return false;

                foreach (var method in imageConversionType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (method.Name != "LoadImage") continue;

                    var parameters = method.GetParameters();
                    if (parameters.Length != 2 && parameters.Length != 3) continue;
                    if (parameters[0].ParameterType != typeof(Texture2D)) continue;

                    var destType = parameters[1].ParameterType;
                    object dest;
                    if (destType == typeof(byte[]))
                    {
                        dest = bytes;
                    }
                    else if (destType.IsGenericType && destType.GetGenericTypeDefinition() == typeof(Il2CppStructArray<>))
                    {
                        // The Il2Cpp overload needs the bytes copied one by one into a
                        // native-backed array.
                        var arr = new Il2CppStructArray<byte>(bytes.LongLength);
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            arr[i] = bytes[i];
                        }
                        dest = arr;
                    }
                    else
                    {
                        continue;
                    }

                    object result;
                    if (parameters.Length == 3)
                    {
                        // The three-parameter form takes a markNonReadable flag; false keeps the
                        // pixel data readable.
                        result = method.Invoke(null, new object[] { texture, dest, false });
                    }
                    else
                    {
                        result = method.Invoke(null, new object[] { texture, dest });
                    }

                    // A null or non-bool result counts as failure.
                    return result is bool ok && ok;
                }

                return false;
            }
            catch (Exception ex)
            {
                if (!_loggedImageLoadException)
                {
                    _loggedImageLoadException = true;
                    MelonLogger.Warning("Failed to decode embedded image bytes via ImageConversion.LoadImage: " + ex.Message);
                    MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
                return false;
            }
        }
    }

    /// <summary>
    /// _ready is never cleared here, so after the first success every call returns true without
    /// further lookups.
    /// </summary>
    internal static class SuperGrowWorldState
    {
        private static bool _loggedReady;
        private static bool _ready;
        private static bool _loggedRegistryReadyException;

        public static bool IsRegistryReady()
        {
            try
            {
                if (_ready) return true;
                var pgrItem = Il2CppScheduleOne.Registry.GetItem("pgr");
                var speedGrowItem = Il2CppScheduleOne.Registry.GetItem("speedgrow");
                var fertilizerItem = Il2CppScheduleOne.Registry.GetItem("fertilizer");

                // TryCast gives null when an item exists but is not an AdditiveDefinition, so such
                // items do not count toward readiness.
                var pgr = pgrItem?.TryCast<Il2CppScheduleOne.ItemFramework.AdditiveDefinition>();
                var speedGrow = speedGrowItem?.TryCast<Il2CppScheduleOne.ItemFramework.AdditiveDefinition>();
                var fertilizer = fertilizerItem?.TryCast<Il2CppScheduleOne.ItemFramework.AdditiveDefinition>();

                // Any one of the three definitions is enough to report ready.
                if (pgr == null && speedGrow == null && fertilizer == null)
                {
                    return false;
                }

                _ready = true;
                if (!_loggedReady)
                {
                    _loggedReady = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!_loggedRegistryReadyException)
                {
                    _loggedRegistryReadyException = true;
                    MelonLogger.Warning("Registry readiness check failed: " + ex.Message);
                    MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
                return false;
            }
        }
    }
}
