/*
 * Adds a SuperGrow recipe to the chemistry station and gives the pgr, speedgrow, fertilizer and
 * supergrow additives their own station-item and trash prefabs with bottle visuals. Harmony
 * patches drive the flow: the Registry.Start postfix creates the item and clones the station
 * items, the TrashManager.Start postfix appends cloned trash prefabs to the manager, the
 * interface's Awake prefix adds the recipe, and its Start prefix retries the station-item setup.
 * The CreateTrash prefix queues which additive each mixer item's trash belongs to, and the
 * TrashItem.Initialize postfix uses that queue to reskin trash as it spawns. All state is static,
 * and Reset clears the readiness and log flags but keeps the prefab caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Trash;
using MelonLoader;
using SuperGrow.Utils;
using UnityEngine;

namespace SuperGrow.Patches
{
    [HarmonyPatch]
    static partial class ChemistryStationPatches
    {
        // In the wrong game runtime nothing is patched, so the disabled mod registers nothing.
        static bool Prepare() => MelonUtils.IsGameIl2Cpp();
        /// <summary>
        /// Built once by CreateSuperGrowRecipe and shared by every chemistry interface. It stays
        /// null until the three base additives and the supergrow item are all found in the
        /// Registry.
        /// </summary>
        static StationRecipe _superGrowRecipe;
        /// <summary>
        /// Set only after EnsureAdditiveStationItemPrefabs returns true, so
        /// SetupAdditiveStationItems keeps retrying until a station-item template exists.
        /// </summary>
        static bool _additivesPatched = false;
        static bool _loggedMissingStationItemTemplate = false;
        /// <summary>
        /// Despite the logging name, this flag makes the whole Registry_Start_Postfix body run at
        /// most once until Reset.
        /// </summary>
        static bool _loggedRegistryStart = false;
        static bool _loggedRecipeNotReady = false;
        /// <summary>
        /// Environment.TickCount deadline, 10 000 ms after a supergrow BeginTask. The BeginTask
        /// postfix returns early once TickExpired reports it has passed.
        /// </summary>
        static int _superGrowBeginAuditUntilTick = 0;
        /// <summary>
        /// Incremented on each supergrow BeginTask. _superGrowBeginStationSeq records which
        /// increment stored _superGrowBeginStation, so the postfix only falls back to a station
        /// saved by the current begin.
        /// </summary>
        static int _superGrowBeginAuditSeq = 0;
        static ChemistryStation? _superGrowBeginStation = null;
        static int _superGrowBeginStationSeq = 0;
        /// <summary>
        /// These fields are filled by the SetSelectedRecipe prefix. The BeginTask prefix falls back
        /// to the product id when reflection cannot find the selected entry.
        /// </summary>
        static string? _lastSelectedRecipeProductId;
        static string? _lastSelectedRecipeTitle;
        static string? _lastSelectedRecipeId;
        static int _lastSelectedAtTick;
        /// <summary>
        /// One cloned StationItem per additive id. The clones are parented under the persistent
        /// cache root and reused on later calls instead of being cloned again. Keys use the default
        /// case-sensitive comparer.
        /// </summary>
        static readonly Dictionary<string, StationItem> _stationItemPrefabByAdditiveId = new Dictionary<string, StationItem>();
        /// <summary>
        /// One cloned TrashItem prefab per additive id. Keys are compared case-insensitively, so
        /// "PGR" and "pgr" share one clone.
        /// </summary>
        static readonly Dictionary<string, TrashItem> _il2cppBottleTrashPrefabByAdditiveId = new Dictionary<string, TrashItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pairs the trash id that a mixer item will drop with the additive whose bottle look must
        /// be applied to the spawned trash.
        /// </summary>
        private readonly struct PendingTrashReskin
        {
            public PendingTrashReskin(string trashId, string additiveId)
            {
                TrashId = trashId;
                AdditiveId = additiveId;
            }

            public string TrashId { get; }
            public string AdditiveId { get; }
        }
        /// <summary>
        /// Filled by the CreateTrash prefix and drained one entry per matching spawned TrashItem in
        /// the Initialize postfix.
        /// </summary>
        static readonly List<PendingTrashReskin> _pendingStationTrashReskins = new List<PendingTrashReskin>();
        /// <summary>
        /// These ids are registered in the TrashManager by EnsureIl2CppBottleTrashPrefabsInjected.
        /// TryGetBottleTrashId maps only the first three of them.
        /// </summary>
        const string PgrBottleTrashId = "supergrow_pgr_bottle";
        const string SpeedGrowBottleTrashId = "supergrow_speedgrow_bottle";
        const string FertilizerBottleTrashId = "supergrow_fertilizer_bottle";
        const string SuperGrowBottleTrashId = "supergrow_bottle";
        /// <summary>
        /// Inactive, persistent parent for every cloned prefab. It is created lazily by
        /// GetOrCreatePrefabCacheRoot.
        /// </summary>
        static UnityEngine.GameObject? _prefabCacheRoot;
        /// <summary>
        /// Guards only the three base additives. The supergrow station item is re-ensured on every
        /// EnsureAdditiveStationItemPrefabs call.
        /// </summary>
        static bool _baseStationItemPrefabsEnsured;
        /// <summary>
        /// Instance ID of the TrashManager whose TrashPrefabs already include the injected bottles.
        /// A value of 0 means no manager has been handled yet, and Reset sets it back to 0 to force
        /// a recheck.
        /// </summary>
        static int _il2cppTrashPrefabsEnsuredForManagerId;
        static bool _loggedIl2CppTrashPrefabInjectionException;
        static bool _loggedIl2CppTrashPrefabEnsureException;
        /// <summary>
        /// A value of 0 means the pending queue has no deadline. Otherwise it holds a TickCount
        /// value, compared with wrap-safe subtraction.
        /// </summary>
        static int _pendingStationTrashReskinExpireTick = 0;
        /// <summary>
        /// Holds only prefabs that Resources.Load actually found. A path that fails is loaded
        /// again, and warned about again, on every CachePourablePrefab call.
        /// </summary>
        static readonly Dictionary<string, UnityEngine.GameObject> _pourablePrefabs = new Dictionary<string, UnityEngine.GameObject>();
        // Color used to tint the station item liquid per additive
        static readonly Dictionary<string, UnityEngine.Color> _additiveColors = new Dictionary<string, UnityEngine.Color>
        {
            { "pgr",       new UnityEngine.Color(1.0f, 0.506f, 0.506f, 1f) },
            { "speedgrow", new UnityEngine.Color(0.506f, 0.812f, 1.0f, 1f) },
            { "fertilizer",new UnityEngine.Color(0.639f, 1.0f, 0.506f, 1f) },
            { "supergrow", SuperGrowVisuals.PourColor },
        };
        /// <summary>
        /// Multiplies both the liquid volume's localScale and MaxLevel, for example MaxLevel 1.0
        /// becomes 0.65. Because it multiplies the current values, it must hit each clone only
        /// once.
        /// </summary>
        const float LiquidScale = 0.65f;

        /// <summary>
        /// Clears the recipe and the readiness flags so the next Registry or interface start
        /// rebuilds them. Prefab caches and the cache root survive, so the rebuild reassigns the
        /// existing clones rather than making new ones. The one-shot IL2CPP exception log flags are
        /// not cleared.
        /// </summary>
        public static void Reset()
        {
            _superGrowRecipe = null;
            _additivesPatched = false;
            _loggedMissingStationItemTemplate = false;
            _loggedRegistryStart = false;
            _loggedRecipeNotReady = false;
            _baseStationItemPrefabsEnsured = false;
            _il2cppTrashPrefabsEnsuredForManagerId = 0;
        }

        /// <summary>
        /// Clones parented here are inactive in the hierarchy even when they are SetActive(true)
        /// themselves, because the root is inactive. They therefore stay dormant templates while
        /// surviving scene loads.
        /// </summary>
        static Transform GetOrCreatePrefabCacheRoot()
        {
            if (_prefabCacheRoot != null)
                return _prefabCacheRoot.transform;
            _prefabCacheRoot = new UnityEngine.GameObject("SuperGrow_PrefabCache");
            UnityEngine.Object.DontDestroyOnLoad(_prefabCacheRoot);
            _prefabCacheRoot.SetActive(false);
            return _prefabCacheRoot.transform;
        }

        /// <summary>
        /// Case-insensitive map from the three base additives to their injected trash id.
        /// "supergrow" and any other id return false, so TryAssignIl2CppBottleTrashPrefab never
        /// sets trash for them.
        /// </summary>
        static bool TryGetBottleTrashId(string additiveId, out string trashId)
        {
            trashId = null;
            if (string.Equals(additiveId, "pgr", StringComparison.OrdinalIgnoreCase))
            {
                trashId = PgrBottleTrashId;
                return true;
            }
            if (string.Equals(additiveId, "speedgrow", StringComparison.OrdinalIgnoreCase))
            {
                trashId = SpeedGrowBottleTrashId;
                return true;
            }
            if (string.Equals(additiveId, "fertilizer", StringComparison.OrdinalIgnoreCase))
            {
                trashId = FertilizerBottleTrashId;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A manager is skipped only when its nonzero instance ID matches the one stored after a
        /// successful pass. A different manager, or one seen after Reset, triggers a new pass.
        /// </summary>
        static void EnsureIl2CppBottleTrashPrefabsInjected(TrashManager manager)
        {
            if (manager == null)
                return;
            var id = manager.GetInstanceID();
            if (id != 0 && id == _il2cppTrashPrefabsEnsuredForManagerId)
                return;

            try
            {
                // The pourable prefabs must be cached first, because SwapTrashItemVisualsById
                // reads them while styling each new trash clone.
                CachePourablePrefab("pgr",       "growing/pgr/PGR_Pourable");
                CachePourablePrefab("speedgrow", "growing/speedgrow/SpeedGrow_Pourable");
                CachePourablePrefab("fertilizer","growing/fertilizer/Fertilizer_Pourable");

                // The acid trash is the base template; SuperGrow uses the PGR trash when available.
                var baseTrash = manager.GetTrashPrefab("acid");
                var pgrTrash  = manager.GetTrashPrefab("pgr");
                // Without the acid template nothing is injected and the manager is not marked as
                // done, so the next call tries again.
                if (baseTrash == null || baseTrash.gameObject == null)
                    return;

                var additions = new List<TrashItem>();

                // Resolves each id in order: an entry already in the manager is left alone, then a
                // cached clone from an earlier manager is re-registered, and only then is a new
                // clone made. A failure here is logged once overall and does not stop the
                // remaining ids.
                void Ensure(string additiveId, string newId)
                {
                    try
                    {
                        // Already present (vanilla id or previously injected)?
                        if (manager.GetTrashPrefab(newId) != null)
                            return;

                        if (_il2cppBottleTrashPrefabByAdditiveId.TryGetValue(additiveId, out var cached)
                            && cached != null)
                        {
                            cached.Id = newId;
                            additions.Add(cached);
                            return;
                        }

                        var root = GetOrCreatePrefabCacheRoot();
                        // The supergrow trash is cloned from the PGR trash when the manager has
                        // one, and otherwise from the acid trash, like the others.
                        var templatePrefab = (string.Equals(additiveId, "supergrow", StringComparison.OrdinalIgnoreCase)
                                              && pgrTrash != null && pgrTrash.gameObject != null)
                            ? pgrTrash.gameObject
                            : baseTrash.gameObject;

                        var newGo = UnityEngine.Object.Instantiate(templatePrefab);
                        newGo.name = "SuperGrow_" + additiveId + "_TrashPrefab";
                        // The clone keeps the template's own active state, but it still sits under
                        // the inactive cache root.
                        newGo.SetActive(templatePrefab.activeSelf);
                        newGo.transform.SetParent(root, false);
                        UnityEngine.Object.DontDestroyOnLoad(newGo);

                        var cloned = newGo.GetComponent<TrashItem>();
                        // Without a TrashItem component the clone is useless as a prefab, so it is
                        // destroyed and nothing is cached for this id.
                        if (cloned == null)
                        {
                            UnityEngine.Object.Destroy(newGo);
                            return;
                        }

                        cloned.Id = newId;
                        // Styling the prefab itself means every trash instance spawned from it
                        // already has the bottle meshes, plus the SuperGrow materials for
                        // "supergrow".
                        SwapTrashItemVisualsById(additiveId, cloned);
                        _il2cppBottleTrashPrefabByAdditiveId[additiveId] = cloned;
                        additions.Add(cloned);
                    }
                    catch (Exception ex)
                    {
                        if (!_loggedIl2CppTrashPrefabEnsureException)
                        {
                            _loggedIl2CppTrashPrefabEnsureException = true;
                            MelonLoader.MelonLogger.Warning($"Failed to create SuperGrow trash prefab for '{additiveId}' (IL2CPP): {ex.Message}");
                            MelonLoader.MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                        }
                    }
                }

                Ensure("pgr", PgrBottleTrashId);
                Ensure("speedgrow", SpeedGrowBottleTrashId);
                Ensure("fertilizer", FertilizerBottleTrashId);
                Ensure("supergrow", SuperGrowBottleTrashId);

                // Every id was already registered or every clone failed, so the array is left
                // untouched and the manager is still marked as handled.
                if (additions.Count == 0)
                {
                    _il2cppTrashPrefabsEnsuredForManagerId = id;
                    return;
                }

                // The array is rebuilt rather than extended in place. Vanilla entries keep their
                // order and the new ones go at the end, for example 20 existing plus 4 new gives
                // 24 with the additions at indexes 20 to 23. A null array counts as length 0.
                var currentPrefabs = manager.TrashPrefabs;
                var currentCount = currentPrefabs?.Length ?? 0;
                var newPrefabs = new TrashItem[currentCount + additions.Count];
                for (var i = 0; i < currentCount; i++)
                    newPrefabs[i] = currentPrefabs[i];
                for (var i = 0; i < additions.Count; i++)
                    newPrefabs[currentCount + i] = additions[i];

                manager.TrashPrefabs = new Il2CppReferenceArray<TrashItem>(newPrefabs);
                // Marked only after the new array has been written, so an exception above leaves
                // the manager eligible for another attempt.
                _il2cppTrashPrefabsEnsuredForManagerId = id;
            }
            catch (Exception ex)
            {
                if (!_loggedIl2CppTrashPrefabInjectionException)
                {
                    _loggedIl2CppTrashPrefabInjectionException = true;
                    MelonLoader.MelonLogger.Warning($"Failed to inject SuperGrow trash prefabs (IL2CPP): {ex.Message}");
                    MelonLoader.MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
            }
        }

        /// <summary>
        /// Sets the station item's TrashPrefab only for the three mapped additives. It prefers the
        /// cached clone over a lookup by id. With no TrashManager in the scene it does nothing, and
        /// the TrashManager.Start postfix fills the value in later.
        /// </summary>
        static void TryAssignIl2CppBottleTrashPrefab(string additiveId, StationItem stationItem)
        {
            if (stationItem == null)
                return;
            if (!TryGetBottleTrashId(additiveId, out var wanted))
                return;

            try
            {
                var manager = UnityEngine.Object.FindObjectOfType<TrashManager>();
                if (manager == null)
                    return;

                EnsureIl2CppBottleTrashPrefabsInjected(manager);
                if (_il2cppBottleTrashPrefabByAdditiveId.TryGetValue(additiveId, out var cached) && cached != null)
                {
                    stationItem.TrashPrefab = cached;
                    return;
                }

                var found = manager.GetTrashPrefab(wanted);
                if (found != null)
                    stationItem.TrashPrefab = found;
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// Goes back over station items cloned while no TrashManager could be found and points them
        /// at the now-injected bottle trash. Errors are swallowed.
        /// </summary>
        static void ApplyIl2CppBottleTrashPrefabsToCachedStationItems(TrashManager manager)
        {
            if (manager == null)
                return;

            try
            {
                EnsureIl2CppBottleTrashPrefabsInjected(manager);

                // "supergrow" is left out because TryGetBottleTrashId has no trash id for it.
                var additiveIds = new[] { "pgr", "speedgrow", "fertilizer" };
                foreach (var additiveId in additiveIds)
                {
                    if (!_stationItemPrefabByAdditiveId.TryGetValue(additiveId, out var sharedItem) || sharedItem == null)
                        continue;

                    TryAssignIl2CppBottleTrashPrefab(additiveId, sharedItem);
                }
            }
            catch
            {
                // Ignore: startup ordering can vary.
            }
        }

        // Pre-builds station item prefabs and trash prefabs. Safe to call repeatedly.
        public static bool EnsureAdditiveStationItemPrefabs()
        {
            // Returning false here lets SetupAdditiveStationItems leave _additivesPatched unset
            // and retry on a later interface Start.
            if (!TryGetStationItemTemplate(out var templateStationItem))
                return false;

            CachePourablePrefab("pgr",       "growing/pgr/PGR_Pourable");
            CachePourablePrefab("speedgrow", "growing/speedgrow/SpeedGrow_Pourable");
            CachePourablePrefab("fertilizer","growing/fertilizer/Fertilizer_Pourable");

            var manager = UnityEngine.Object.FindObjectOfType<TrashManager>();
            if (manager != null)
                EnsureIl2CppBottleTrashPrefabsInjected(manager);

            // The base three are built once per Reset. The supergrow call repeats each time, but
            // after the first clone it only reassigns the cached prefab.
            if (!_baseStationItemPrefabsEnsured)
            {
                _baseStationItemPrefabsEnsured = true;
                EnsureStationItemPrefabForAdditive("pgr", templateStationItem, overrideIfPresent: true);
                EnsureStationItemPrefabForAdditive("speedgrow", templateStationItem, overrideIfPresent: true);
                EnsureStationItemPrefabForAdditive("fertilizer", templateStationItem, overrideIfPresent: true);
            }
            EnsureStationItemPrefabForAdditive("supergrow", templateStationItem, overrideIfPresent: true);
            return true;
        }

        // Builds + caches the StationItem prefab for this additive and assigns it to the item definition.
        // override=true replaces the vanilla StationItem prefab with our own clone.
        static void EnsureStationItemPrefabForAdditive(string additiveId, StationItem templateStationItem, bool overrideIfPresent)
        {
            // A definition that is missing or is not a StorableItemDefinition is skipped silently.
            var item = Registry.GetItem(additiveId)?.TryCast<StorableItemDefinition>();
            if (item == null)
                return;
            // Every caller in this class passes true, so this early return is not taken by them.
            if (!overrideIfPresent && item.StationItem != null)
                return;

            // The cached clone is reassigned to the definition, for example after Reset or a new
            // Registry, and its trash prefab is refreshed. Visuals are not swapped again, which
            // keeps LiquidScale from compounding.
            if (_stationItemPrefabByAdditiveId.TryGetValue(additiveId, out var cachedStationItem) && cachedStationItem != null)
            {
                item.StationItem = cachedStationItem;
                TryAssignIl2CppBottleTrashPrefab(additiveId, cachedStationItem);
                return;
            }

            var root = GetOrCreatePrefabCacheRoot();
            var newStationItemGo = UnityEngine.Object.Instantiate(templateStationItem.gameObject);
            newStationItemGo.name = "SuperGrow_StationItemPrefab_" + additiveId;
            // The clone is activated on itself, but it stays inactive in the hierarchy under the
            // cache root.
            newStationItemGo.SetActive(true);
            newStationItemGo.transform.SetParent(root, false);
            UnityEngine.Object.DontDestroyOnLoad(newStationItemGo);

            var newStationItem = newStationItemGo.GetComponent<StationItem>();
            if (newStationItem == null)
            {
                UnityEngine.Object.Destroy(newStationItemGo);
                return;
            }

            // The trash is assigned and the clone cached before the visuals are swapped. The swap
            // runs only for new clones, so each clone is scaled once.
            TryAssignIl2CppBottleTrashPrefab(additiveId, newStationItem);
            _stationItemPrefabByAdditiveId[additiveId] = newStationItem;
            item.StationItem = newStationItem;
            SwapStationItemVisualsById(additiveId, newStationItem);
        }

        /// <summary>
        /// When a TrashManager starts, the bottle trash is injected first, and then the station
        /// items already cloned are pointed at it.
        /// </summary>
        [HarmonyPatch(typeof(TrashManager), "Start")]
        [HarmonyPostfix]
        static void TrashManager_Start_Postfix_Il2Cpp(TrashManager __instance)
        {
            EnsureIl2CppBottleTrashPrefabsInjected(__instance);
            ApplyIl2CppBottleTrashPrefabsToCachedStationItems(__instance);
        }

        /// <summary>
        /// Runs before Awake's own body, so the recipe is already in Recipes by then. The same
        /// recipe object is shared by every interface, and the Contains check stops it being added
        /// twice to one list.
        /// </summary>
        [HarmonyPatch(typeof(ChemistryStationInterface), "Awake")]
        [HarmonyPrefix]
        static void ChemistryStationInterface_Awake_Prefix(ChemistryStationInterface __instance)
        {
            try
            {
                if (__instance == null)
                    return;

                // Always invoke the item creator here too.
                SuperGrow.Features.SuperGrowCreator.CreateSuperGrowItem();

                // _loggedRecipeNotReady is shared by both warnings below, so only the first of
                // them is ever printed until Reset.
                if (_superGrowRecipe == null)
                    CreateSuperGrowRecipe();

                if (_superGrowRecipe == null)
                {
                    if (!_loggedRecipeNotReady)
                    {
                        _loggedRecipeNotReady = true;
                        MelonLogger.Warning("SuperGrow recipe is null; cannot add to chemistry station yet");
                    }
                    return;
                }

                var recipes = __instance.Recipes;
                if (recipes == null)
                {
                    if (!_loggedRecipeNotReady)
                    {
                        _loggedRecipeNotReady = true;
                        MelonLogger.Warning("ChemistryStationInterface.Recipes is null; cannot add SuperGrow recipe");
                    }
                    return;
                }
                if (recipes.Contains(_superGrowRecipe))
                    return;

                recipes.Add(_superGrowRecipe);
            }
            catch (Exception e)
            {
                MelonLogger.Error("Failed to add SuperGrow recipe: " + e.Message);
                MelonLogger.Error(e.StackTrace ?? "<no stack trace>");
            }
        }

        [HarmonyPatch(typeof(ChemistryStationInterface), "Awake")]
        [HarmonyPostfix]
        static void ChemistryStationInterface_Awake_Postfix(ChemistryStationInterface __instance)
        {
        }

        /// <summary>
        /// Patches the closed generic base Start. The exact-type check ignores any subclass of
        /// ChemistryStationInterface.
        /// </summary>
        [HarmonyPatch(typeof(StationInterface<ChemistryStationInterface>), "Start")]
        [HarmonyPrefix]
        static void ChemistryStationInterface_Start_Prefix(ChemistryStationInterface __instance)
        {
            try
            {
                if (__instance == null)
                    return;

                if (__instance.GetType() != typeof(ChemistryStationInterface))
                    return;

                // Returns at once after the first successful setup. Until then, each Start retries
                // building the prefabs.
                SetupAdditiveStationItems();
            }
            catch (Exception e)
            {
                MelonLogger.Error("Failed to add SuperGrow recipe: " + e.Message);
                MelonLogger.Error(e.StackTrace ?? "<no stack trace>");
            }
        }

        [HarmonyPatch(typeof(StationInterface<ChemistryStationInterface>), "Start")]
        [HarmonyPostfix]
        static void ChemistryStationInterface_Start_Postfix(ChemistryStationInterface __instance)
        {
            if (__instance == null)
                return;

            if (__instance.GetType() != typeof(ChemistryStationInterface))
                return;
        }

        [HarmonyPatch(typeof(ChemistryStationInterface), "Open")]
        [HarmonyPrefix]
        static void ChemistryStationInterface_Open_PrefixAudit(ChemistryStationInterface __instance, ChemistryStation station)
        {
        }

        // ---- SuperGrow Begin button patches ----
        [HarmonyPatch(typeof(ChemistryStationInterface), "SetSelectedRecipe")]
        [HarmonyPrefix]
        static void ChemistryStationInterface_SetSelectedRecipe_Prefix(ChemistryStationInterface __instance, StationRecipeEntry entry)
        {
            // Records the product id, title, recipe id and time of the entry being selected. When
            // the product id comes back as a "<null>" or "<error>" placeholder, nothing is
            // overwritten and the previous selection stays.
            try
            {
                var recipe = entry?.Recipe;
                var productId = SafeGetProductId(recipe);
                if (productId == "<null>" || productId == "<error>")
                    return;

                _lastSelectedRecipeProductId = productId;
                _lastSelectedRecipeTitle = SafeGetRecipeEntryTitle(entry);
                _lastSelectedRecipeId = recipe == null ? "<null>" : SafeGetStationRecipeId(recipe);
                _lastSelectedAtTick = Environment.TickCount;
            }
            catch
            {
                // Best-effort diagnostics only
            }
        }

        /// <summary>
        /// Finds the selected recipe's product and falls back to the last recorded selection. Only
        /// when the product is "supergrow" does it bump the sequence, open a 10 s window and
        /// remember the station.
        /// </summary>
        [HarmonyPatch(typeof(ChemistryStationInterface), "BeginTask")]
        [HarmonyPrefix]
        static void ChemistryStationInterface_BeginTask_Prefix(ChemistryStationInterface __instance)
        {
            try
            {
                if (__instance == null)
                    return;

                var entry = TryGetSelectedRecipeEntry(__instance);
                var productId = SafeGetProductId(entry?.Recipe);
                // If no selection was ever recorded, the placeholder is kept and the id check
                // below returns.
                if (productId == "<null>" || productId == "<error>")
                    productId = _lastSelectedRecipeProductId ?? productId;

                if (productId != "supergrow")
                    return;

                _superGrowBeginAuditSeq++;
                _superGrowBeginAuditUntilTick = Environment.TickCount + 10000;
                _superGrowBeginStation = __instance.ChemistryStation;
                _superGrowBeginStationSeq = _superGrowBeginAuditSeq;
            }
            catch (Exception e)
            {
                MelonLogger.Error("SuperGrow Begin audit failed (Prefix): " + e.Message);
                MelonLogger.Error(e.StackTrace ?? "<no stack trace>");
            }
        }

        [HarmonyPatch(typeof(ChemistryStationInterface), "BeginTask")]
        [HarmonyPostfix]
        static void ChemistryStationInterface_BeginTask_Postfix(ChemistryStationInterface __instance)
        {
            // Does nothing once the 10 s window from the prefix has passed. Otherwise it resolves
            // the station, using the one stored by the prefix only when the interface has none and
            // the sequence still matches.
            try
            {
                if (__instance == null)
                    return;

                if (TickExpired(_superGrowBeginAuditUntilTick))
                    return;

                var seq = _superGrowBeginAuditSeq;
                var station = __instance.ChemistryStation;
                if (station == null && _superGrowBeginStationSeq == seq)
                    station = _superGrowBeginStation;
            }
            catch (Exception e)
            {
                MelonLogger.Error("SuperGrow Begin audit failed (Postfix): " + e.Message);
                MelonLogger.Error(e.StackTrace ?? "<no stack trace>");
            }
        }

        /// <summary>
        /// The unchecked difference stays correct when TickCount wraps. For example, a start at
        /// 2,147,480,000 plus 10,000 wraps to -2,147,477,296, and at tick 2,147,483,000 the
        /// difference wraps to -7,000, meaning 7 s remain.
        /// </summary>
        static bool TickExpired(int untilTick)
        {
            return unchecked(Environment.TickCount - untilTick) >= 0;
        }


/// <summary>
/// Coroutine that waits 0.1, 0.4 and then 0.5 seconds of scaled game time, one second in total, and
/// then ends.
/// </summary>
static IEnumerator DelayedChemistryIngredientAudit(int seq, ChemistryStation station)
{
    yield return new WaitForSeconds(0.1f);
    yield return new WaitForSeconds(0.4f);
    yield return new WaitForSeconds(0.5f);
}
/// <summary>
/// Uses reflection, trying a "selectedRecipe" field, then a property of that name, then the first
/// StationRecipeEntry field with a non-null Recipe. Any exception yields null, and so does finding
/// nothing.
/// </summary>
static StationRecipeEntry TryGetSelectedRecipeEntry(ChemistryStationInterface canvas)
{
    try
    {
        var canvasType = typeof(ChemistryStationInterface);
        var selectedField = canvasType.GetField("selectedRecipe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (selectedField != null)
            return selectedField.GetValue(canvas) as StationRecipeEntry;

        var selectedProperty = canvasType.GetProperty("selectedRecipe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (selectedProperty != null)
            return selectedProperty.GetValue(canvas) as StationRecipeEntry;

        foreach (var field in canvasType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (field.FieldType != typeof(StationRecipeEntry))
                continue;
            // These entries are skipped by name so that a template or in-progress entry is not
            // taken for the selection.
            if (field.Name == "RecipeEntryPrefab" || field.Name == "InProgressRecipeEntry")
                continue;

            var entry = field.GetValue(canvas) as StationRecipeEntry;
            if (entry?.Recipe != null)
                return entry;
        }
    }
    catch
    {
        // Diagnostics only.
    }

    return null;
}

/// <summary>
/// Returns "&lt;null&gt;" for a missing entry, label or text, and "&lt;error&gt;" if reading them
/// throws.
/// </summary>
static string SafeGetRecipeEntryTitle(StationRecipeEntry entry)
{
    try
    {
        return entry?.TitleLabel != null ? (entry.TitleLabel.text ?? "<null>") : "<null>";
    }
    catch
    {
        return "<error>";
    }
}

/// <summary>
/// Reports false both for a missing button and for any exception while reading it.
/// </summary>
static bool SafeGetBeginInteractable(ChemistryStationInterface canvas)
{
    try
    {
        return canvas.BeginButton != null && canvas.BeginButton.interactable;
    }
    catch
    {
        return false;
    }
}

/// <summary>
/// Callers compare against these exact placeholder strings to tell "no product" or "read failed"
/// from a real item id.
/// </summary>
static string SafeGetProductId(StationRecipe recipe)
{
    try
    {
        return recipe?.Product?.Item?.ID ?? "<null>";
    }
    catch
    {
        return "<error>";
    }
}

/// <summary>
/// The recipe must be non-null. A null recipe throws inside the try and returns "&lt;error&gt;".
/// </summary>
static string SafeGetStationRecipeId(StationRecipe recipe)
{
    try
    {
        return recipe.RecipeID ?? "<null>";
    }
    catch
    {
        return "<error>";
    }
}

/// <summary>
/// Needs all three base additive definitions. The supergrow item is created on demand if absent.
/// Settings values are read only here, so changing them later has no effect until Reset clears the
/// recipe and the next Awake rebuilds it.
/// </summary>
static void CreateSuperGrowRecipe()
{
    var pgrItem = Registry.GetItem("pgr");
    var speedGrowItem = Registry.GetItem("speedgrow");
    var fertilizerItem = Registry.GetItem("fertilizer");
    var superGrowItem = Registry.GetItem("supergrow");

    if (pgrItem == null || speedGrowItem == null || fertilizerItem == null)
    {
        MelonLogger.Error("Could not find one or more base additive definitions");
        return;
    }

    if (superGrowItem == null)
    {
        // Retry creating the item now that the registry may be ready.
        SuperGrow.Features.SuperGrowCreator.CreateSuperGrowItem();
        superGrowItem = Registry.GetItem("supergrow");
        if (superGrowItem == null)
        {
            MelonLogger.Warning("Could not find SuperGrow definition; will retry when registry is ready");
            return;
        }
    }

    _superGrowRecipe = ScriptableObject.CreateInstance<StationRecipe>();
    _superGrowRecipe.IsDiscovered = true;
    _superGrowRecipe.RecipeTitle = "SuperGrow";
    _superGrowRecipe.CookTime_Mins = SuperGrowSettings.CookTimeMinutes.Value;
    _superGrowRecipe.Unlocked = true;

    // IL2CPP list types are used because the recipe's collections live on the IL2CPP side. Each
    // ingredient slot below holds a single item definition with its configured quantity.
    var ingredients = new Il2CppSystem.Collections.Generic.List<StationRecipe.IngredientQuantity>();

    var pgrIq = new StationRecipe.IngredientQuantity();
    var pgrItems = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();
    pgrItems.Add(pgrItem);
    pgrIq.Items = pgrItems;
    pgrIq.Quantity = SuperGrowSettings.PgrRequired.Value;
    ingredients.Add(pgrIq);

    var speedGrowIq = new StationRecipe.IngredientQuantity();
    var speedGrowItems = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();
    speedGrowItems.Add(speedGrowItem);
    speedGrowIq.Items = speedGrowItems;
    speedGrowIq.Quantity = SuperGrowSettings.SpeedGrowRequired.Value;
    ingredients.Add(speedGrowIq);

    var fertilizerIq = new StationRecipe.IngredientQuantity();
    var fertilizerItems = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();
    fertilizerItems.Add(fertilizerItem);
    fertilizerIq.Items = fertilizerItems;
    fertilizerIq.Quantity = SuperGrowSettings.FertilizerRequired.Value;
    ingredients.Add(fertilizerIq);

    _superGrowRecipe.Ingredients = ingredients;
    // The product is the supergrow item in the configured output quantity.
    _superGrowRecipe.Product = new StationRecipe.ItemQuantity
    {
        Item = superGrowItem,
        Quantity = SuperGrowSettings.OutputQuantity.Value
    };

    _superGrowRecipe.FinalLiquidColor = SuperGrowVisuals.PourColor;
}

/// <summary>
/// Returns the StationItem of the first definition that has one, checking acid, pgr, speedgrow and
/// fertilizer in that order. Once pgr's StationItem has been replaced by a clone, that clone can
/// itself become the template when acid has none.
/// </summary>
static bool TryGetStationItemTemplate(out StationItem? templateStationItem)
{
    templateStationItem = null;

    var candidates = new[] { "acid", "pgr", "speedgrow", "fertilizer" };
    foreach (var candidateId in candidates)
    {
        var candidateItem = Registry.GetItem(candidateId)?.TryCast<StorableItemDefinition>();
        if (candidateItem?.StationItem != null)
        {
            templateStationItem = candidateItem.StationItem;
            return true;
        }
    }

    // On the first failure it dumps each candidate's definition and station item types once, to
    // show which lookups came back empty.
    if (!_loggedMissingStationItemTemplate)
    {
        _loggedMissingStationItemTemplate = true;
        MelonLogger.Warning("Could not find any StationItem template (acid/pgr/speedgrow/fertilizer)");
        foreach (var candidateId in candidates)
        {
            var candidateItem = Registry.GetItem(candidateId)?.TryCast<StorableItemDefinition>();
            MelonLogger.Warning(
                $"{candidateId}: def={(candidateItem == null ? "<null>" : candidateItem.GetType().FullName)} stationItem={(candidateItem?.StationItem == null ? "<null>" : candidateItem.StationItem.GetType().FullName)}");
        }
    }

    return false;
}

/// <summary>
/// Runs its body once until Reset. The return value of EnsureAdditiveStationItemPrefabs is ignored
/// here, and a failed attempt is retried by SetupAdditiveStationItems on interface Start.
/// </summary>
[HarmonyPatch(typeof(Registry), "Start")]
[HarmonyPostfix]
static void Registry_Start_Postfix()
{
    if (_loggedRegistryStart)
        return;
    _loggedRegistryStart = true;

    try
    {
        // Ensure the item exists before the station-item prefab work.
        SuperGrow.Features.SuperGrowCreator.CreateSuperGrowItem();
        EnsureAdditiveStationItemPrefabs();
    }
    catch (Exception e)
    {
        MelonLogger.Error("Registry.Start hook failed: " + e.Message);
        MelonLogger.Error(e.StackTrace ?? "<no stack trace>");
    }
}

/// <summary>
/// Repeated calls after success return at once. The CachePourablePrefab calls here and inside
/// EnsureAdditiveStationItemPrefabs overlap, which costs nothing because cached ids return early.
/// </summary>
public static void SetupAdditiveStationItems()
{
    if (_additivesPatched)
        return;

    try
    {
        CachePourablePrefab("pgr",       "growing/pgr/PGR_Pourable");
        CachePourablePrefab("speedgrow", "growing/speedgrow/SpeedGrow_Pourable");
        CachePourablePrefab("fertilizer","growing/fertilizer/Fertilizer_Pourable");

        if (!EnsureAdditiveStationItemPrefabs())
            return;

        _additivesPatched = true;
    }
    catch (Exception e)
    {
        MelonLogger.Error("Failed to set up additive StationItems: " + e.Message);
        MelonLogger.Error(e.StackTrace);
    }
}

/// <summary>
/// Loads a prefab by Resources path and keeps it only when found. Nothing is stored on failure, so
/// the warning repeats on each call.
/// </summary>
static void CachePourablePrefab(string additiveId, string pourablePath)
{
    if (_pourablePrefabs.ContainsKey(additiveId))
        return;

    var resourcePrefab = UnityEngine.Resources.Load<UnityEngine.GameObject>(pourablePath);
    if (resourcePrefab != null)
    {
        _pourablePrefabs[additiveId] = resourcePrefab;
        return;
    }

    MelonLogger.Warning($"Could not load pourable prefab for {additiveId} at {pourablePath}");
}

/// <summary>
/// Looks only at the direct children of the "Pourable" child and returns the first whose name
/// contains "Bottle", ignoring case. It returns null if either is missing.
/// </summary>
static Transform FindStationItemBottleContainer(StationItem stationItem)
{
    var pourableRoot = stationItem.transform.Find("Pourable");
    if (pourableRoot == null)
        return null;

    Transform bottle = null;
    var bottleCount = pourableRoot.childCount;
    for (var i = 0; i < bottleCount; i++)
    {
        var child = pourableRoot.GetChild(i);
        if (child == null)
            continue;
        if (child.name.IndexOf("Bottle", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            bottle = child;
            break;
        }
    }

    return bottle;
}

/// <summary>
/// For each target mesh filter, inactive ones included, the first template filter sharing the
/// keyword "body", "label" or "lid" (tested in that order) supplies its shared mesh and shared
/// materials. For example, target "bottle_body" takes the mesh of a template named "pgr_body".
/// Targets without a keyword are left unchanged.
/// </summary>
static void SwapBottleMeshesAndMaterials(UnityEngine.GameObject templatePrefab, Transform targetRoot)
{
    var templateMeshFilters = templatePrefab.GetComponentsInChildren<UnityEngine.MeshFilter>(true);

    var targetMeshFilters = targetRoot.GetComponentsInChildren<UnityEngine.MeshFilter>(true);
    foreach (var targetMeshFilter in targetMeshFilters)
    {
        if (targetMeshFilter == null)
            continue;

        var targetName = targetMeshFilter.name.ToLowerInvariant();
        foreach (var templateMeshFilter in templateMeshFilters)
        {
            if (templateMeshFilter == null)
                continue;

            var templateName = templateMeshFilter.name.ToLowerInvariant();
            var match = false;
            if (targetName.Contains("body") && templateName.Contains("body"))
                match = true;
            else if (targetName.Contains("label") && templateName.Contains("label"))
                match = true;
            else if (targetName.Contains("lid") && templateName.Contains("lid"))
                match = true;

            if (!match)
                continue;

            targetMeshFilter.sharedMesh = templateMeshFilter.sharedMesh;

            var targetRenderer = targetMeshFilter.GetComponent<UnityEngine.MeshRenderer>();
            var templateRenderer = templateMeshFilter.GetComponent<UnityEngine.MeshRenderer>();
            if (targetRenderer != null && templateRenderer != null)
                targetRenderer.sharedMaterials = templateRenderer.sharedMaterials;

            break;
        }
    }
}

static void ApplySuperGrowMaterialsToRenderers(UnityEngine.Renderer[] renderers)
{
    SuperGrowVisuals.ApplySuperGrowMaterialsToRenderers(renderers);
}

/// <summary>
/// Recolors every renderer under a stored item, inactive ones included, but only when the item's
/// definition id is exactly "supergrow".
/// </summary>
[HarmonyPatch(typeof(Il2CppScheduleOne.Storage.StoredItem), "InitializeStoredItem")]
[HarmonyPostfix]
static void StoredItem_InitializeStoredItem_Postfix(StoredItem __instance, Il2CppScheduleOne.Storage.StorableItemInstance item)
{
    try
    {
        var definitionId = item?.Definition?.ID;
        if (definitionId != "supergrow")
            return;

        var renderers = __instance.GetComponentsInChildren<UnityEngine.Renderer>(true);
        ApplySuperGrowMaterialsToRenderers(renderers);
    }
    catch (Exception e)
    {
        MelonLogger.Error("Failed to apply SuperGrow visuals to stored item: " + e.Message);
        MelonLogger.Error(e.StackTrace ?? "<no stack trace>");
    }
}

/// <summary>
/// Replaces the whole queue on every call. An empty list also clears the deadline, so an earlier
/// unmatched queue never carries over to the next CreateTrash.
/// </summary>
static void SetPendingStationTrashReskins(List<PendingTrashReskin> reskins)
{
    _pendingStationTrashReskins.Clear();
    if (reskins.Count == 0)
    {
        _pendingStationTrashReskinExpireTick = 0;
        return;
    }

    _pendingStationTrashReskins.AddRange(reskins);
    // Expire if CreateTrash didn't produce new TrashItem instances within a short window.
    _pendingStationTrashReskinExpireTick = Environment.TickCount + 5000;
}

/// <summary>
/// Runs before CreateTrash spawns anything. It recognises this class's clones by GameObject name
/// and records each one's trash id, skipping items with no trash prefab or an empty id.
/// </summary>
[HarmonyPatch(typeof(ChemistryStation), "CreateTrash")]
[HarmonyPrefix]
static void ChemistryStation_CreateTrash_Prefix(ChemistryStation __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.StationFramework.StationItem> mixerItems)
{
    try
    {
        if (mixerItems == null)
            return;

        var pending = new List<PendingTrashReskin>();
        for (var i = 0; i < mixerItems.Count; i++)
        {
            var item = mixerItems[i];
            if (item == null || item.gameObject == null)
                continue;

            var additiveId = TryParseAdditiveIdFromStationItemName(item.gameObject.name);
            if (additiveId == null)
                continue;

            var trashId = item.TrashPrefab != null ? item.TrashPrefab.ID : null;
            if (string.IsNullOrEmpty(trashId))
                continue;

            pending.Add(new PendingTrashReskin(trashId, additiveId));
        }

        SetPendingStationTrashReskins(pending);
    }
    catch
    {
        // Let CreateTrash run normally; worst case we just don't reskin the trash.
    }
}

/// <summary>
/// Takes the text after the marker up to the first '(' and trims and lowercases it. For example,
/// "SuperGrow_StationItemPrefab_SpeedGrow(Clone)" gives "speedgrow". Any result outside the four
/// known ids returns null.
/// </summary>
static string TryParseAdditiveIdFromStationItemName(string stationItemName)
{
    if (string.IsNullOrEmpty(stationItemName))
        return null;

    const string marker = "SuperGrow_StationItemPrefab_";
    var idx = stationItemName.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
    if (idx < 0)
        return null;

    idx += marker.Length;
    if (idx >= stationItemName.Length)
        return null;

    var paren = stationItemName.IndexOf('(', idx);
    var end = paren >= 0 ? paren : stationItemName.Length;
    var raw = stationItemName.Substring(idx, end - idx).Trim();
    if (raw.Length == 0)
        return null;

    // Normalize to our supported ids.
    raw = raw.ToLowerInvariant();
    if (raw != "pgr" && raw != "speedgrow" && raw != "fertilizer" && raw != "supergrow")
        return null;

    return raw;
}

/// <summary>
/// Runs for every trash item in the game. After the deadline, the first spawn clears the queue.
/// Otherwise, the first queued entry with the same trash id is removed and applied, so two pgr
/// bottles queue two entries and reskin two spawned items in order.
/// </summary>
[HarmonyPatch(typeof(TrashItem), "Initialize")]
[HarmonyPostfix]
static void TrashItem_Initialize_Postfix(TrashItem __instance)
{
    try
    {
        if (_pendingStationTrashReskins.Count == 0)
            return;

        if (_pendingStationTrashReskinExpireTick != 0 && unchecked(Environment.TickCount - _pendingStationTrashReskinExpireTick) >= 0)
        {
            _pendingStationTrashReskins.Clear();
            _pendingStationTrashReskinExpireTick = 0;
            return;
        }

        var id = __instance.ID;
        if (string.IsNullOrEmpty(id))
            return;

        // Apply at most one pending reskin per trash item, in the order recorded in CreateTrash.
        for (var i = 0; i < _pendingStationTrashReskins.Count; i++)
        {
            var p = _pendingStationTrashReskins[i];
            if (p.TrashId != id)
                continue;

            _pendingStationTrashReskins.RemoveAt(i);
            SwapTrashItemVisualsById(p.AdditiveId, __instance);
            break;
        }
    }
    catch (Exception e)
    {
        MelonLogger.Error("Failed to apply SuperGrow visuals to trash item: " + e.Message);
        MelonLogger.Error(e.StackTrace ?? "<no stack trace>");
    }
}

/// <summary>
/// Matches purely on names. The liquid container must be named "Liquid", its parent "Beaker", and
/// its grandparent must start with "Beaker". Then some transform from the grandparent upward must
/// contain "ChemistryStation".
/// </summary>
static bool IsChemistryBeakerFillable(Fillable fillable)
{
    if (fillable == null)
        return false;

    var container = fillable.LiquidContainer;
    if (container == null)
        return false;
    var liquidTransform = container.transform;
    if (liquidTransform == null)
        return false;

    if (!string.Equals(liquidTransform.name, "Liquid", StringComparison.OrdinalIgnoreCase))
        return false;

    var beakerTransform = liquidTransform.parent;
    if (beakerTransform == null)
        return false;
    if (!string.Equals(beakerTransform.name, "Beaker", StringComparison.OrdinalIgnoreCase))
        return false;

    var beakerRoot = beakerTransform.parent;
    if (beakerRoot == null)
        return false;
    if (!beakerRoot.name.StartsWith("Beaker", StringComparison.OrdinalIgnoreCase))
        return false;

    // Require a "ChemistryStation" ancestor.
    for (var probe = beakerRoot; probe != null; probe = probe.parent)
    {
        if (probe.name != null && probe.name.IndexOf("ChemistryStation", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
    }
    return false;
}

/// <summary>
/// Gives a definition the template station item only when it has none yet, and warns when the
/// definition is missing or not storable.
/// </summary>
static void SetupAdditiveStationItem(string additiveId, StationItem templateStationItem)
{
    var item = Registry.GetItem(additiveId)?.TryCast<StorableItemDefinition>();
    if (item == null)
    {
        MelonLogger.Warning($"Could not find additive: {additiveId}");
        return;
    }

    // If a custom StationItem exists already, leave it alone
    if (item.StationItem != null)
        return;

    item.StationItem = templateStationItem;
}

/// <summary>
/// Restyles a trash item from the pourable prefab's bottle meshes. "supergrow" borrows the PGR
/// pourable and then gets the SuperGrow materials on top. Unknown ids or an uncached pourable leave
/// the item unchanged.
/// </summary>
static void SwapTrashItemVisualsById(string id, TrashItem trashItem)
{
    if (trashItem == null)
        return;

    if (string.IsNullOrEmpty(id))
        return;

    var isSuperGrow = id == "supergrow";
    if (!isSuperGrow && id != "pgr" && id != "speedgrow" && id != "fertilizer")
        return;

    UnityEngine.GameObject pourablePrefab = null;
    if (isSuperGrow)
    {
        _pourablePrefabs.TryGetValue("pgr", out pourablePrefab);
    }
    else
    {
        _pourablePrefabs.TryGetValue(id, out pourablePrefab);
    }
    if (pourablePrefab == null)
        return;

    try
    {
        if (trashItem.transform == null)
            return;

        SwapBottleMeshesAndMaterials(pourablePrefab, trashItem.transform);

        if (isSuperGrow)
        {
            var renderers = trashItem.GetComponentsInChildren<UnityEngine.Renderer>(true);
            ApplySuperGrowMaterialsToRenderers(renderers);
        }
    }
    catch (Exception e)
    {
        MelonLogger.Error($"Failed to swap trash visuals for {id}: {e.Message}");
        MelonLogger.Error(e.StackTrace);
    }
}

/// <summary>
/// Swaps the bottle meshes under the station item's Pourable bottle child, then shrinks the liquid
/// and sets its type and colors. Because the scaling multiplies the current values, a second call
/// on the same object would compound it, for example 0.65 × 0.65 = 0.4225.
/// </summary>
static void SwapStationItemVisualsById(string id, StationItem stationItem)
{
    if (stationItem == null)
        return;
    if (string.IsNullOrEmpty(id))
        return;

    var isSuperGrow = id == "supergrow";
    if (!isSuperGrow && id != "pgr" && id != "speedgrow" && id != "fertilizer")
        return;

    UnityEngine.GameObject pourablePrefab = null;
    if (isSuperGrow)
    {
        _pourablePrefabs.TryGetValue("pgr", out pourablePrefab);
    }
    else
    {
        _pourablePrefabs.TryGetValue(id, out pourablePrefab);
    }
    if (pourablePrefab == null)
        return;

    try
    {
        var bottleContainer = FindStationItemBottleContainer(stationItem);
        if (bottleContainer == null)
            return;

        SwapBottleMeshesAndMaterials(pourablePrefab, bottleContainer);

        if (isSuperGrow)
        {
            var renderers = bottleContainer.GetComponentsInChildren<UnityEngine.Renderer>(true);
            ApplySuperGrowMaterialsToRenderers(renderers);
        }

        var pourableContainer = stationItem.transform != null
            ? stationItem.transform.Find("Pourable")
            : null;

        var module = pourableContainer?.GetComponent<PourableModule>();
        if (module != null && module.LiquidContainer != null)
        {
            var liquidContainer = module.LiquidContainer;
            if (liquidContainer.LiquidVolume != null)
            {
                liquidContainer.LiquidVolume.transform.localScale =
                    liquidContainer.LiquidVolume.transform.localScale * LiquidScale;
            }

            // MaxLevel shrinks together with the visual volume, for example 0.8 becomes 0.52.
            liquidContainer.MaxLevel = liquidContainer.MaxLevel * LiquidScale;

            UnityEngine.Color color;
            // All four accepted ids have an entry in _additiveColors, so the liquid type and
            // colors are set for each of them.
            if (_additiveColors.TryGetValue(id, out color))
            {
                module.LiquidType = id;
                module.LiquidColor = color;
                module.PourParticlesColor = color;
            }
        }
    }
    catch (Exception e)
    {
        MelonLogger.Error($"Failed to swap station item visuals for {id}: {e.Message}");
        MelonLogger.Error(e.StackTrace);
    }
}

/// <summary>
/// Does nothing when either argument is null. Otherwise it forwards to the two-argument overload
/// without using the definition.
/// </summary>
static void SwapStationItemVisualsById(string id, StationItem stationItem, StorableItemDefinition itemDef)
{
    if (stationItem == null || itemDef == null)
        return;
    SwapStationItemVisualsById(id, stationItem);
}

    }
}
