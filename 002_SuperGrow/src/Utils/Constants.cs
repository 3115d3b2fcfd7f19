/*
 * Shared string and number constants for the mod: its identity, the item ID of SuperGrow, the IDs
 * of the three base additives, default effect values and the preferences category.
 */
namespace SuperGrow.Utils;

public static class Constants
{
    public const string MOD_NAME = "SuperGrow";
    public const string MOD_VERSION = "1.3.5";
    public const string MOD_AUTHOR = "BriteLio";

    // Game Info
    public static class Game
    {
        public const string GAME_STUDIO = "TVGS";
        public const string GAME_NAME = "Schedule I";
    }

    public static class ItemIds
    {
        /// <summary>
        /// Same value as the supergrow literals used in the creator and patches; lookups only match
        /// while every copy stays identical.
        /// </summary>
        public const string SUPER_GROW = "supergrow";
    }

    public static class DefaultEffects
    {
        public const float YIELD_MULTIPLIER = 1.5f;
        public const float INSTANT_GROWTH = 0.5f;
        public const float QUALITY_CHANGE = 1.0f;
    }

    // Item IDs
    public static class Additives
    {
        public const string PGR = "pgr";
        public const string SPEED_GROW = "speedgrow";
        public const string FERTILIZER = "fertilizer";
    }

    // Preferences
    public const string PREFERENCES_CATEGORY = "SuperGrow";
}
