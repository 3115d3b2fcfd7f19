namespace SuperGrow.Utils
{
    public static class Constants
    {
        // Mod Info
        public const string MOD_NAME = "SuperGrow";
        /// <summary>
        /// Read by the MelonInfo attribute in Core, which tells the loader the mod's version.
        /// </summary>
        public const string MOD_VERSION = "1.3.5";
        public const string MOD_AUTHOR = "BriteLio";

        // Preference Keys
        public const string PREFERENCES_CATEGORY = "SuperGrow";

        // Game Info
        public static class Game
        {
            public const string GAME_STUDIO = "TVGS";
            public const string GAME_NAME = "Schedule I";
        }

        // Item IDs
        public static class ItemIds
        {
            // Its ID matches the vanilla additives' casing convention.
            public const string SUPER_GROW = "supergrow";
        }

        // ID strings of vanilla additives.
        public static class Additives
        {
            /// <summary>
            /// These must equal the vanilla IDs exactly; a mismatch would let that additive through
            /// the SuperGrow exclusivity check.
            /// </summary>
            public const string PGR = "pgr";
            public const string SPEED_GROW = "speedgrow";
            public const string FERTILIZER = "fertilizer";
        }

        // Default Effect Values
        public static class DefaultEffects
        {
            /// <summary>
            /// These are defaults only; creation reads the live values from SuperGrowSettings.
            /// </summary>
            public const float YIELD_MULTIPLIER = 1.5f;
            public const float INSTANT_GROWTH = 0.5f;
            public const float QUALITY_CHANGE = 1.0f;
        }
    }
}
