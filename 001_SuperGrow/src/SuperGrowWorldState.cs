/*
 * Reports whether the game's item registry already holds the base additives. It caches the first
 * positive answer so later calls skip the lookups.
 */
using System;
using ScheduleOne;
using ScheduleOne.ItemFramework;

namespace SuperGrow
{
    /// <summary>
    /// World-state gating for when game contents are actually loaded into the active world.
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
                // Once set, _ready is never reset, not even when the game returns to the menu.
                if (_ready)
                    return true;
                // Check if actual game contents are loaded
                var pgr = Registry.GetItem("pgr") as AdditiveDefinition;
                var speedGrow = Registry.GetItem("speedgrow") as AdditiveDefinition;
                var fertilizer = Registry.GetItem("fertilizer") as AdditiveDefinition;

                // One of the three additives is enough. The result is false only when all three
                // lookups return null or something that is not an AdditiveDefinition.
                if (pgr == null && speedGrow == null && fertilizer == null)
                    return false;

                _ready = true;
                if (!_loggedReady)
                {
                    _loggedReady = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                // An exception is logged once and treated as not ready, so the caller simply tries
                // again on a later attempt.
                if (!_loggedRegistryReadyException)
                {
                    _loggedRegistryReadyException = true;
                    MelonLoader.MelonLogger.Warning($"Registry readiness check failed: {ex.Message}");
                    MelonLoader.MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
                return false;
            }
        }
    }
}
