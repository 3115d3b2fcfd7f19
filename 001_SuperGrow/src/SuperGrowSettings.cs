/*
 * Registers the SuperGrow preferences category with MelonLoader and exposes its eight entries:
 * ingredient counts, output amount, cook time and plant effects. Initialize must run before any
 * entry is read. After creating the entries it clamps each one, so values loaded from the
 * preferences file that fall outside the allowed ranges are corrected.
 */
using MelonLoader;
using SuperGrow.Utils;

namespace SuperGrow
{
    internal static class SuperGrowSettings
    {
        /// <summary>
        /// Makes Initialize idempotent, so a second call neither recreates the category nor clamps
        /// again.
        /// </summary>
        private static bool _initialized;
        private static MelonPreferences_Category? _prefsCategory;


        /// <summary>
        /// These stay null until Initialize assigns them, so reading Value earlier throws a
        /// NullReferenceException.
        /// </summary>
        public static MelonPreferences_Entry<int> PgrRequired { get; private set; } = null!;
        public static MelonPreferences_Entry<int> SpeedGrowRequired { get; private set; } = null!;
        public static MelonPreferences_Entry<int> FertilizerRequired { get; private set; } = null!;
        public static MelonPreferences_Entry<int> OutputQuantity { get; private set; } = null!;
        public static MelonPreferences_Entry<int> CookTimeMinutes { get; private set; } = null!;
        public static MelonPreferences_Entry<float> YieldMultiplier { get; private set; } = null!;
        public static MelonPreferences_Entry<float> InstantGrowth { get; private set; } = null!;
        public static MelonPreferences_Entry<float> QualityChange { get; private set; } = null!;

        public static void Initialize()
        {
            if (_initialized)
                return;

            // Category and entry identifiers are the keys stored in the preferences file, so
            // renaming one loses any value the player saved under the old key.
            _prefsCategory = MelonPreferences.CreateCategory("SuperGrow", "SuperGrow Settings");

            PgrRequired = _prefsCategory.CreateEntry(
                identifier: "PgrRequired",
                default_value: 1,
                display_name: "PGR Required",
                description: "Amount of PGR needed per craft");

            SpeedGrowRequired = _prefsCategory.CreateEntry(
                identifier: "SpeedGrowRequired",
                default_value: 1,
                display_name: "Speed Grow Required",
                description: "Amount of Speed Grow needed per craft");

            FertilizerRequired = _prefsCategory.CreateEntry(
                identifier: "FertilizerRequired",
                default_value: 1,
                display_name: "Fertilizer Required",
                description: "Amount of Fertilizer needed per craft");

            OutputQuantity = _prefsCategory.CreateEntry(
                identifier: "OutputQuantity",
                default_value: 3,
                display_name: "Output Quantity",
                description: "Amount of SuperGrow produced per craft");

            CookTimeMinutes = _prefsCategory.CreateEntry(
                identifier: "CookTimeMinutes",
                default_value: 30,
                display_name: "Cook Time (Minutes)",
                description: "Chemistry Station cook time in in-game minutes");

            YieldMultiplier = _prefsCategory.CreateEntry(
                identifier: "YieldMultiplier",
                default_value: Constants.DefaultEffects.YIELD_MULTIPLIER,
                display_name: "Yield Multiplier",
                description: "Yield multiplier applied to plants (1.5 = 50% more yield)");

            InstantGrowth = _prefsCategory.CreateEntry(
                identifier: "InstantGrowth",
                default_value: Constants.DefaultEffects.INSTANT_GROWTH,
                display_name: "Instant Growth",
                description: "Instant growth progress (0.5 = 50% instant growth)");

            QualityChange = _prefsCategory.CreateEntry(
                identifier: "QualityChange",
                default_value: Constants.DefaultEffects.QUALITY_CHANGE,
                display_name: "Quality Change",
                description: "Quality modifier applied to plants");

        
            // Clamping runs only after every entry exists and writes back through Value. For
            // example, a saved CookTimeMinutes of 500 becomes 240 and an OutputQuantity of 0
            // becomes 1. Counts are held to 1–10, cook time to 1–240 minutes, yield to 0.1–10,
            // instant growth to 0–1 and quality change to -1–1.
            Clamp(PgrRequired, 1, 10);
            Clamp(SpeedGrowRequired, 1, 10);
            Clamp(FertilizerRequired, 1, 10);
            Clamp(OutputQuantity, 1, 10);
            Clamp(CookTimeMinutes, 1, 240);
            Clamp(YieldMultiplier, 0.1f, 10.0f);
            Clamp(InstantGrowth, 0.0f, 1.0f);
            Clamp(QualityChange, -1f, 1f);

            _initialized = true;
        }


        /// <summary>
        /// The lower bound is checked before the upper one, and a value already inside [min, max]
        /// is never written back.
        /// </summary>
        private static void Clamp(MelonPreferences_Entry<int> entry, int min, int max)
        {
            if (entry.Value < min)
                entry.Value = min;
            if (entry.Value > max)
                entry.Value = max;
        }

        /// <summary>
        /// Same order for floats, so an InstantGrowth of 1.5 becomes 1.0 and a QualityChange of -2
        /// becomes -1.
        /// </summary>
        private static void Clamp(MelonPreferences_Entry<float> entry, float min, float max)
        {
            if (entry.Value < min)
                entry.Value = min;
            if (entry.Value > max)
                entry.Value = max;
        }
    }
}
