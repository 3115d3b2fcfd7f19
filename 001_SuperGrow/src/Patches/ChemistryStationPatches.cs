/*
 * Adds a SuperGrow recipe to the chemistry station and reskins the additive bottles and their
 * trash, through Harmony patches on game startup and station methods. Registry.Start and the
 * interface's Awake create the SuperGrow item; Awake then builds one recipe from the current
 * settings and adds it to each interface's recipe list. The interface's Start lends the base
 * additives a shared station item template, and StationItem.Initialize reskins each bottle per
 * item ID using pourable prefabs cached from Resources. TrashManager.Start injects cloned bottle
 * trash prefabs that the station items are pointed at. Every piece of state is static and shared,
 * and Reset clears the build and one-shot flags so the next scene rebuilds them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using ScheduleOne;
using ScheduleOne.StationFramework;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.ObjectScripts;
using ScheduleOne.Trash;
using ScheduleOne.Storage;
using ScheduleOne.UI.Stations;
using SuperGrow.Features;
using SuperGrow.Utils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SuperGrow.Patches
{
    /// <summary>
    /// Carries no target of its own; each method's attributes name the game method and whether it
    /// runs as prefix or postfix.
    /// </summary>
    [HarmonyPatch]
    internal static class ChemistryStationPatches
    {
        // In the wrong game runtime nothing is patched, so the disabled mod registers nothing.
        private static bool Prepare() => !MelonUtils.IsGameIl2Cpp();

        /// <summary>
        /// Built once by CreateSuperGrowRecipe and shared by every interface, so the reference
        /// check before adding it to a list stops duplicates.
        /// </summary>
        private static StationRecipe _superGrowRecipe;
        /// <summary>
        /// Set only after all three additives have been handed a station item, which makes later
        /// calls to SetupAdditiveStationItems return at once.
        /// </summary>
        private static bool _additivesPatched;
        /// <summary>
        /// One-shot log flags keep repeated Awake, Start and registry calls from logging the same
        /// warning again until Reset.
        /// </summary>
        private static bool _loggedMissingStationItemTemplate;
        private static bool _loggedRegistryStart;
        private static bool _loggedRecipeNotReady;

        /// <summary>
        /// Deadline in Environment.TickCount milliseconds, set 10000 ms after a SuperGrow BeginTask
        /// prefix; the postfix returns early once TickExpired says it has passed.
        /// </summary>
        private static int _superGrowBeginAuditUntilTick;
        /// <summary>
        /// Incremented on each SuperGrow begin. The saved station counts as belonging to the latest
        /// begin only while its copied number matches this one.
        /// </summary>
        private static int _superGrowBeginAuditSeq;
        private static ChemistryStation _superGrowBeginStation;
        private static int _superGrowBeginStationSeq;
        /// <summary>
        /// Last selection that had a readable product, kept as a fallback for BeginTask when the
        /// selected entry can't be read from the interface.
        /// </summary>
        private static string _lastSelectedRecipeProductId;
        private static string _lastSelectedRecipeTitle;
        private static string _lastSelectedRecipeId;
        private static int _lastSelectedAtTick;

        /// <summary>
        /// IDs given to the cloned trash prefabs. Ensure skips any ID already present in the
        /// manager's TrashPrefabs, so these must stay distinct from the game's own IDs.
        /// </summary>
        private const string PgrBottleTrashId = "supergrow_pgr_bottle";
        private const string SpeedGrowBottleTrashId = "supergrow_speedgrow_bottle";
        private const string FertilizerBottleTrashId = "supergrow_fertilizer_bottle";
        private const string SuperGrowBottleTrashId = "supergrow_bottle";

        /// <summary>
        /// Additive ID to injected trash clone. Ensure fills it and TryGetMonoBottleTrashPrefab
        /// reads it; Reset leaves it in place.
        /// </summary>
        private static readonly Dictionary<string, TrashItem> _monoBottleTrashPrefabByAdditiveId = new Dictionary<string, TrashItem>();

        /// <summary>
        /// Writes the "Id" field directly, which is how a clone is given its new trash ID.
        /// </summary>
        private static readonly AccessTools.FieldRef<TrashItem, string> TrashItemIdRef =
            AccessTools.FieldRefAccess<TrashItem, string>("Id");

        /// <summary>
        /// Set after one injection run finishes without an exception, even if nothing had to be
        /// added; cleared by Reset. The root holds the clones, and the log flag is never reset, so
        /// the warning appears once per process.
        /// </summary>
        private static bool _monoTrashPrefabsInjected;
        private static GameObject _monoTrashPrefabRoot;
        private static bool _loggedMonoTrashPrefabInjectionException;

        /// <summary>
        /// Pending reskins for trash items yet to initialize, with a TickCount deadline; a deadline
        /// of 0 means none is set.
        /// </summary>
        private static int _pendingStationTrashReskinExpireTick;
        private static readonly List<PendingTrashReskin> _pendingStationTrashReskins = new List<PendingTrashReskin>();

        /// <summary>
        /// Additive ID to pourable prefab loaded from Resources. Only successful loads are stored,
        /// and entries are never removed, so each prefab is loaded once per process.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _pourablePrefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// Factor applied to both the liquid mesh scale and the container's MaxLevel. For example,
        /// a MaxLevel of 1.0 becomes 0.65.
        /// </summary>
        private const float LiquidScale = 0.65f;

        /// <summary>
        /// Pour, particle and liquid colors keyed by additive ID. An ID with no entry keeps the
        /// pourable's own colors and liquid type.
        /// </summary>
        private static readonly Dictionary<string, Color> _additiveColors = new Dictionary<string, Color>
        {
            { "pgr", new Color(1f, 0.506f, 0.506f, 1f) },
            { "speedgrow", new Color(0.506f, 0.812f, 1f, 1f) },
            { "fertilizer", new Color(0.639f, 1f, 0.506f, 1f) },
            { "supergrow", SuperGrowVisuals.PourColor }
        };

        /// <summary>
        /// Clears the recipe and the one-shot log flags so that the next interface Awake rebuilds
        /// the recipe from current settings, and the injected flag so that the next scene's
        /// TrashManager gains the bottle trash too. The trash prefab and pourable caches are kept.
        /// </summary>
        public static void Reset()
        {
            _superGrowRecipe = null;
            _monoTrashPrefabsInjected = false;
            // With this cleared, the next Start prefix runs setup again, and additives that
            // already hold a station item are left as they are.
            _additivesPatched = false;
            _loggedMissingStationItemTemplate = false;
            _loggedRegistryStart = false;
            _loggedRecipeNotReady = false;
        }

        /// <summary>
        /// Runs before the original Awake, so the recipe is already in Recipes when the interface's
        /// own Awake code runs.
        /// </summary>
        [HarmonyPatch(typeof(ChemistryStationInterface), "Awake")]
        [HarmonyPrefix]
        private static void ChemistryStationInterface_Awake_Prefix(ChemistryStationInterface __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // CreateSuperGrowRecipe looks the SuperGrow item up in the registry, so the item
                // is created first.
                SuperGrowCreator.CreateSuperGrowItem();

                // Settings are read only when the recipe is built. Changed quantities or cook time
                // take effect after Reset clears the recipe and the next Awake rebuilds it.
                if (_superGrowRecipe == null)
                {
                    CreateSuperGrowRecipe();
                }

                // Still null when a base additive or the SuperGrow item is missing. The null
                // recipe and a null Recipes list share one flag, so only the first of the two
                // warnings is logged until Reset.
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

                // Compares by reference, so a second Awake on the same interface, or a list shared
                // between interfaces, does not get the recipe twice.
                if (!recipes.Contains(_superGrowRecipe))
                {
                    recipes.Add(_superGrowRecipe);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Failed to add SuperGrow recipe: {ex.Message}");
                MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
            }
        }

        [HarmonyPatch(typeof(ChemistryStationInterface), "Awake")]
        [HarmonyPostfix]
        private static void ChemistryStationInterface_Awake_Postfix(ChemistryStationInterface __instance)
        {
        }

        /// <summary>
        /// Targets the generic base class's Start closed over ChemistryStationInterface. The
        /// exact-type check below makes any subclass return early.
        /// </summary>
        [HarmonyPatch(typeof(StationInterface<ChemistryStationInterface>), "Start")]
        [HarmonyPrefix]
        private static void ChemistryStationInterface_Start_Prefix(ChemistryStationInterface __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                if (__instance.GetType() != typeof(ChemistryStationInterface))
                {
                    return;
                }

                // Does nothing after the first run that succeeds, so only the first Start after
                // each Reset does any work.
                SetupAdditiveStationItems();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Failed to add SuperGrow recipe: {ex.Message}");
                MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
            }
        }

        [HarmonyPatch(typeof(StationInterface<ChemistryStationInterface>), "Start")]
        [HarmonyPostfix]
        private static void ChemistryStationInterface_Start_Postfix(ChemistryStationInterface __instance)
        {
        }

        [HarmonyPatch(typeof(ChemistryStationInterface), "Open")]
        [HarmonyPrefix]
        private static void ChemistryStationInterface_Open_PrefixAudit(ChemistryStationInterface __instance, ChemistryStation station)
        {
        }

        /// <summary>
        /// Records the product of the recipe being selected. A missing or failing product read
        /// returns early, which keeps the previous record as the fallback for BeginTask.
        /// </summary>
        [HarmonyPatch(typeof(ChemistryStationInterface), "SetSelectedRecipe")]
        [HarmonyPrefix]
        private static void ChemistryStationInterface_SetSelectedRecipe_Prefix(ChemistryStationInterface __instance, StationRecipeEntry entry)
        {
            try
            {
                StationRecipe recipe = entry?.Recipe;
                string productId = SafeGetProductId(recipe);
                if (productId == "<null>" || productId == "<error>")
                {
                    return;
                }

                _lastSelectedRecipeProductId = productId;
                _lastSelectedRecipeTitle = SafeGetRecipeEntryTitle(entry);
                _lastSelectedRecipeId = recipe == null ? "<null>" : SafeGetStationRecipeId(recipe);
                _lastSelectedAtTick = Environment.TickCount;
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(ChemistryStationInterface), "BeginTask")]
        [HarmonyPrefix]
        private static void ChemistryStationInterface_BeginTask_Prefix(ChemistryStationInterface __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // Reads the selected entry by reflection and falls back to the last recorded
                // selection. For example, if the entry can't be read but the last selection's
                // product was "supergrow", the audit state is still armed.
                StationRecipe selectedRecipe = TryGetSelectedRecipeEntry(__instance)?.Recipe;
                string productId = SafeGetProductId(selectedRecipe);
                if (productId == "<null>" || productId == "<error>")
                {
                    productId = _lastSelectedRecipeProductId ?? productId;
                }

                if (productId != "supergrow")
                {
                    return;
                }

                // Arms a 10-second window. If TickCount is 50000, the postfix acts only until the
                // tick passes 60000.
                int seq = ++_superGrowBeginAuditSeq;
                _superGrowBeginAuditUntilTick = Environment.TickCount + 10000;
                _superGrowBeginStation = __instance.ChemistryStation;
                _superGrowBeginStationSeq = seq;
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"SuperGrow Begin audit failed (Prefix): {ex.Message}");
                MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
            }
        }

        [HarmonyPatch(typeof(ChemistryStationInterface), "BeginTask")]
        [HarmonyPostfix]
        private static void ChemistryStationInterface_BeginTask_Postfix(ChemistryStationInterface __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                // Outside the window no SuperGrow begin is tracked, so the postfix ends here.
                if (TickExpired(_superGrowBeginAuditUntilTick))
                {
                    return;
                }

                int seq = _superGrowBeginAuditSeq;

                ChemistryStation stationAfter = __instance.ChemistryStation;
                // Prefers the station the interface holds after the call, and uses the one saved
                // by the prefix only if that begin is still the latest.
                if (stationAfter == null && _superGrowBeginStationSeq == seq)
                {
                    stationAfter = _superGrowBeginStation;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"SuperGrow Begin audit failed (Postfix): {ex.Message}");
                MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
            }
        }

        /// <summary>
        /// Compares the difference rather than the raw values, so the check still holds when
        /// TickCount wraps. For example, with until = int.MaxValue - 100 and now = int.MinValue +
        /// 50, the unchecked subtraction gives 151, so the deadline counts as passed.
        /// </summary>
        private static bool TickExpired(int untilTick)
        {
            return Environment.TickCount - untilTick >= 0;
        }

        private static IEnumerator DelayedChemistryIngredientAudit(int seq, ChemistryStation station)
        {
            yield return new WaitForSeconds(0.1f);

            yield return new WaitForSeconds(0.4f);

            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Tries a "selectedRecipe" field, then a property of that name, then any
        /// StationRecipeEntry field holding a recipe. Returns null when nothing matches or any
        /// reflection call throws.
        /// </summary>
        private static StationRecipeEntry TryGetSelectedRecipeEntry(ChemistryStationInterface canvas)
        {
            try
            {
                Type t = typeof(ChemistryStationInterface);

                FieldInfo field = t.GetField("selectedRecipe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(canvas) as StationRecipeEntry;
                }

                PropertyInfo prop = t.GetProperty("selectedRecipe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null)
                {
                    return prop.GetValue(canvas) as StationRecipeEntry;
                }

                // Last-ditch: scan instance fields for any StationRecipeEntry with Recipe != null.
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (FieldInfo f in fields)
                {
                    if (f.FieldType != typeof(StationRecipeEntry)) continue;
                    // These fields hold the entry template and the running task's entry, not the
                    // selection, so the scan skips them.
                    if (f.Name == "RecipeEntryPrefab" || f.Name == "InProgressRecipeEntry") continue;

                    var entry = f.GetValue(canvas) as StationRecipeEntry;
                    if (entry?.Recipe != null)
                    {
                        return entry;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns "&lt;null&gt;" when the entry, its label or the text is missing, and
        /// "&lt;error&gt;" when reading throws.
        /// </summary>
        private static string SafeGetRecipeEntryTitle(StationRecipeEntry entry)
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

        private static bool SafeGetBeginInteractable(ChemistryStationInterface canvas)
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
        /// Returns the product item's ID, "&lt;null&gt;" when any link in the chain is missing, or
        /// "&lt;error&gt;" if access throws. Callers treat both markers as having no product.
        /// </summary>
        private static string SafeGetProductId(StationRecipe recipe)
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
        /// Expects a non-null recipe; a null one throws inside the try and comes back as
        /// "&lt;error&gt;", which is why the caller checks for null first.
        /// </summary>
        private static string SafeGetStationRecipeId(StationRecipe recipe)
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
        /// Leaves _superGrowRecipe null and returns on any missing definition, so a later interface
        /// Awake tries again.
        /// </summary>
        private static void CreateSuperGrowRecipe()
        {
            var pgr = Registry.GetItem("pgr");
            var speedGrow = Registry.GetItem("speedgrow");
            var fertilizer = Registry.GetItem("fertilizer");
            var superGrow = Registry.GetItem("supergrow");

            if (pgr == null || speedGrow == null || fertilizer == null)
            {
                MelonLogger.Error("Could not find one or more base additive definitions");
                return;
            }

            // A missing SuperGrow item gets one creation attempt and a second lookup before the
            // build is put off.
            if (superGrow == null)
            {
                SuperGrowCreator.CreateSuperGrowItem();
                superGrow = Registry.GetItem("supergrow");

                if (superGrow == null)
                {
                    MelonLogger.Warning("Could not find SuperGrow definition; will retry when registry is ready");
                    return;
                }
            }

            // Created in memory with CreateInstance rather than loaded as an asset. It is marked
            // discovered and unlocked from the start.
            _superGrowRecipe = ScriptableObject.CreateInstance<StationRecipe>();
            _superGrowRecipe.IsDiscovered = true;
            _superGrowRecipe.RecipeTitle = "SuperGrow";
            _superGrowRecipe.CookTime_Mins = SuperGrowSettings.CookTimeMinutes.Value;
            _superGrowRecipe.Unlocked = true;

            // One ingredient slot per additive in the order PGR, SpeedGrow, fertilizer. Each slot
            // accepts just its one item definition, and each quantity comes from settings.
            var ingredients = new List<StationRecipe.IngredientQuantity>();

            var pgrIngredient = new StationRecipe.IngredientQuantity();
            var pgrList = new List<ItemDefinition>();
            pgrList.Add(pgr);
            pgrIngredient.Items = pgrList;
            pgrIngredient.Quantity = SuperGrowSettings.PgrRequired.Value;
            ingredients.Add(pgrIngredient);

            var speedGrowIngredient = new StationRecipe.IngredientQuantity();
            var speedGrowList = new List<ItemDefinition>();
            speedGrowList.Add(speedGrow);
            speedGrowIngredient.Items = speedGrowList;
            speedGrowIngredient.Quantity = SuperGrowSettings.SpeedGrowRequired.Value;
            ingredients.Add(speedGrowIngredient);

            var fertilizerIngredient = new StationRecipe.IngredientQuantity();
            var fertilizerList = new List<ItemDefinition>();
            fertilizerList.Add(fertilizer);
            fertilizerIngredient.Items = fertilizerList;
            fertilizerIngredient.Quantity = SuperGrowSettings.FertilizerRequired.Value;
            ingredients.Add(fertilizerIngredient);

            _superGrowRecipe.Ingredients = ingredients;
            _superGrowRecipe.Product = new StationRecipe.ItemQuantity
            {
                Item = superGrow,
                Quantity = SuperGrowSettings.OutputQuantity.Value
            };

            // Uses the same color as SuperGrow's pour so the finished liquid matches the bottle.
            _superGrowRecipe.FinalLiquidColor = SuperGrowVisuals.PourColor;
        }

        /// <summary>
        /// Returns the station item of the first definition in the list that has one, trying acid
        /// before the additives. For example, if acid has none but PGR does, PGR's is used. Logs
        /// diagnostics for every ID once per Reset when none is found.
        /// </summary>
        private static bool TryGetStationItemTemplate(out StationItem templateStationItem)
        {
            templateStationItem = null;
            string[] ids = { "acid", "pgr", "speedgrow", "fertilizer" };

            foreach (var id in ids)
            {
                var def = Registry.GetItem(id) as StorableItemDefinition;
                if (def?.StationItem != null)
                {
                    templateStationItem = def.StationItem;
                    return true;
                }
            }

            if (!_loggedMissingStationItemTemplate)
            {
                _loggedMissingStationItemTemplate = true;
                MelonLogger.Warning("Could not find any StationItem template (acid/pgr/speedgrow/fertilizer)");
                foreach (var id in ids)
                {
                    var def = Registry.GetItem(id) as StorableItemDefinition;
                    MelonLogger.Warning($"{id}: def={(def == null ? "<null>" : def.GetType().FullName)} stationItem={(def?.StationItem == null ? "<null>" : def.StationItem.GetType().FullName)}");
                }
            }
            return false;
        }

        /// <summary>
        /// The flag gates the whole call, not just logging. It is set before the try, so a failed
        /// item creation is not retried from here until Reset.
        /// </summary>
        [HarmonyPatch(typeof(Registry), "Start")]
        [HarmonyPostfix]
        private static void Registry_Start_Postfix()
        {
            if (_loggedRegistryStart)
            {
                return;
            }
            _loggedRegistryStart = true;

            try
            {
                SuperGrowCreator.CreateSuperGrowItem();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Registry.Start hook failed: {ex.Message}");
                MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
            }
        }

        /// <summary>
        /// Caches the pourable prefabs first, because the station item reskin looks them up. The
        /// done flag is set only after all three assignments; a missing template or an exception
        /// leaves it false, so the next interface Start tries again.
        /// </summary>
        public static void SetupAdditiveStationItems()
        {
            if (_additivesPatched)
            {
                return;
            }

            try
            {
                CachePourablePrefab("pgr", "growing/pgr/PGR_Pourable");
                CachePourablePrefab("speedgrow", "growing/speedgrow/SpeedGrow_Pourable");
                CachePourablePrefab("fertilizer", "growing/fertilizer/Fertilizer_Pourable");

                if (!TryGetStationItemTemplate(out var templateStationItem))
                {
                    return;
                }

                SetupAdditiveStationItem("pgr", templateStationItem);
                SetupAdditiveStationItem("speedgrow", templateStationItem);
                SetupAdditiveStationItem("fertilizer", templateStationItem);
                _additivesPatched = true;
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Failed to set up additive StationItems: {ex.Message}");
                MelonLogger.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Applies to SuperGrow only. The true argument includes inactive child renderers, so
        /// hidden parts are recolored as well.
        /// </summary>
        [HarmonyPatch(typeof(StoredItem), "InitializeStoredItem")]
        [HarmonyPostfix]
        private static void StoredItem_InitializeStoredItem_Postfix(StoredItem __instance, StorableItemInstance item)
        {
            try
            {
                if (item?.Definition?.ID != "supergrow")
                {
                    return;
                }

                var renderers = __instance.GetComponentsInChildren<Renderer>(true);
                ApplySuperGrowMaterialsToRenderers(renderers);
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Failed to apply SuperGrow visuals to stored item: {ex.Message}");
                MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
            }
        }

        /// <summary>
        /// Linear scan that skips null slots and treats a null array as containing nothing.
        /// </summary>
        private static bool TrashPrefabsContainsId(TrashItem[] prefabs, string id)
        {
            if (prefabs == null)
            {
                return false;
            }

            for (int i = 0; i < prefabs.Length; i++)
            {
                TrashItem item = prefabs[i];
                if (item == null)
                {
                    continue;
                }

                if (item.ID == id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the cache first. Unity's == on a destroyed object is true against null, so a
        /// destroyed clone counts as missing. Otherwise it finds a TrashManager in the scene and
        /// runs injection. It returns false when there is no manager, or when injection made no
        /// clone for this additive, for example because its trash ID was already registered.
        /// </summary>
        private static bool TryGetMonoBottleTrashPrefab(string additiveId, out TrashItem prefab)
        {
            prefab = null;

            if (_monoBottleTrashPrefabByAdditiveId.TryGetValue(additiveId, out var cached) && cached != null)
            {
                prefab = cached;
                return true;
            }

            TrashManager manager = UnityEngine.Object.FindObjectOfType<TrashManager>();
            if (manager == null)
            {
                return false;
            }

            EnsureMonoBottleTrashPrefabsInjected(manager);

            if (_monoBottleTrashPrefabByAdditiveId.TryGetValue(additiveId, out cached) && cached != null)
            {
                prefab = cached;
                return true;
            }

            return false;
        }

        private static void EnsureMonoBottleTrashPrefabsInjected(TrashManager manager)
        {
            // Can run from both TrashManager.Start and the lazy lookup. The flag keeps injection
            // to a single successful run until Reset.
            if (_monoTrashPrefabsInjected || manager == null)
            {
                return;
            }

            try
            {
                CachePourablePrefab("pgr", "growing/pgr/PGR_Pourable");
                CachePourablePrefab("speedgrow", "growing/speedgrow/SpeedGrow_Pourable");
                CachePourablePrefab("fertilizer", "growing/fertilizer/Fertilizer_Pourable");

                // Acid trash is the base clone. Without it the method returns before setting the
                // flag, so a later call tries again.
                TrashItem baseTrash = manager.GetTrashPrefab("acid");
                TrashItem pgrTrash = manager.GetTrashPrefab("pgr");
                if (baseTrash == null || baseTrash.gameObject == null)
                {
                    return;
                }

                // Snapshot taken before any clone is made. Ensure checks against it, which works
                // because the four new IDs differ from each other.
                TrashItem[] existing = manager.TrashPrefabs ?? Array.Empty<TrashItem>();
                var additions = new List<TrashItem>();

                // Clones a trash prefab, parks it under the hidden cache root, gives it newId,
                // reskins it, caches it by additive ID, and queues it for the manager's array.
                void Ensure(string additiveId, string newId)
                {
                    if (TrashPrefabsContainsId(existing, newId))
                    {
                        return;
                    }

                    // "supergrow" clones the PGR trash when that exists and falls back to acid;
                    // the other three additives always clone acid.
                    var sourceGo = string.Equals(additiveId, "supergrow", StringComparison.OrdinalIgnoreCase)
                        ? (pgrTrash != null && pgrTrash.gameObject != null ? pgrTrash.gameObject : baseTrash.gameObject)
                        : baseTrash.gameObject;

                    var cloneGo = UnityEngine.Object.Instantiate(sourceGo);
                    cloneGo.name = "SuperGrow_" + additiveId + "_TrashPrefab";
                    // Instantiate copies the source's active state, and this line keeps it
                    // explicit, so trash spawned from the clone is born active. Parenting to an
                    // inactive holder keeps the clone itself out of the live world, and
                    // DontDestroyOnLoad keeps it usable as a prefab after scene loads.
                    cloneGo.SetActive(sourceGo.activeSelf);
                    if (_monoTrashPrefabRoot == null)
                    {
                        _monoTrashPrefabRoot = new GameObject("SuperGrow_TrashPrefabCache");
                        _monoTrashPrefabRoot.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(_monoTrashPrefabRoot);
                    }
                    cloneGo.transform.SetParent(_monoTrashPrefabRoot.transform, false);
                    UnityEngine.Object.DontDestroyOnLoad(cloneGo);

                    // A clone without a TrashItem component is destroyed, and that additive gets
                    // no cached prefab.
                    var cloneTrash = cloneGo.GetComponent<TrashItem>();
                    if (cloneTrash == null)
                    {
                        UnityEngine.Object.Destroy(cloneGo);
                        return;
                    }

                    // Writes the private field so the clone carries newId instead of the source's
                    // ID.
                    TrashItemIdRef(cloneTrash) = newId;
                    // The reskin reads the pourable cache, which is why the three prefabs are
                    // cached at the top of this method.
                    SwapTrashItemVisualsById(additiveId, cloneTrash);
                    _monoBottleTrashPrefabByAdditiveId[additiveId] = cloneTrash;
                    additions.Add(cloneTrash);
                }

                Ensure("pgr", PgrBottleTrashId);
                Ensure("speedgrow", SpeedGrowBottleTrashId);
                Ensure("fertilizer", FertilizerBottleTrashId);
                Ensure("supergrow", SuperGrowBottleTrashId);

                // Arrays have a fixed size, so a larger one is built. For example, 20 existing
                // prefabs plus 4 clones gives 24, with the clones in slots 20 to 23.
                if (additions.Count > 0)
                {
                    var next = new TrashItem[existing.Length + additions.Count];
                    Array.Copy(existing, next, existing.Length);
                    for (int i = 0; i < additions.Count; i++)
                    {
                        next[existing.Length + i] = additions[i];
                    }
                    manager.TrashPrefabs = next;
                }

                // Also set when every ID was already present, which ends further attempts until
                // Reset.
                _monoTrashPrefabsInjected = true;
            }
            catch (Exception ex)
            {
                // On an exception the flag stays false, so the next manager Start or lazy lookup
                // tries again; the warning is logged only once per process.
                if (!_loggedMonoTrashPrefabInjectionException)
                {
                    _loggedMonoTrashPrefabInjectionException = true;
                    MelonLogger.Warning($"Failed to inject SuperGrow trash prefabs (Mono): {ex.Message}");
                    MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
            }
        }

        [HarmonyPatch(typeof(TrashManager), "Start")]
        [HarmonyPostfix]
        private static void TrashManager_Start_Postfix_Mono(TrashManager __instance)
        {
            // Registers the clones as soon as the scene's manager starts, rather than waiting for
            // the first lazy lookup.
            EnsureMonoBottleTrashPrefabsInjected(__instance);
        }

        /// <summary>
        /// Replaces any earlier pending list. A non-empty list is given a 5000 ms window; an empty
        /// one clears the deadline to 0.
        /// </summary>
        private static void SetPendingStationTrashReskins(List<PendingTrashReskin> reskins)
        {
            _pendingStationTrashReskins.Clear();
            if (reskins.Count > 0)
            {
                _pendingStationTrashReskins.AddRange(reskins);
                _pendingStationTrashReskinExpireTick = Environment.TickCount + 5000;
            }
            else
            {
                _pendingStationTrashReskinExpireTick = 0;
            }
        }

        /// <summary>
        /// The first pending entry whose trash ID matches is removed and its reskin applied, so
        /// each entry reskins one trash item. Once the deadline passes, the whole list is dropped
        /// on the next initialization.
        /// </summary>
        [HarmonyPatch(typeof(TrashItem), "Initialize")]
        [HarmonyPostfix]
        private static void TrashItem_Initialize_Postfix(TrashItem __instance)
        {
            try
            {
                if (_pendingStationTrashReskins.Count == 0)
                {
                    return;
                }

                // Compares by difference so it survives TickCount wrapping. A deadline of 0 never
                // expires here.
                if (_pendingStationTrashReskinExpireTick != 0 && Environment.TickCount - _pendingStationTrashReskinExpireTick >= 0)
                {
                    _pendingStationTrashReskins.Clear();
                    _pendingStationTrashReskinExpireTick = 0;
                    return;
                }

                string trashId = __instance.ID;
                if (string.IsNullOrEmpty(trashId))
                {
                    return;
                }

                for (int i = 0; i < _pendingStationTrashReskins.Count; i++)
                {
                    PendingTrashReskin pending = _pendingStationTrashReskins[i];
                    if (pending.TrashId != trashId)
                    {
                        continue;
                    }

                    _pendingStationTrashReskins.RemoveAt(i);
                    SwapTrashItemVisualsById(pending.AdditiveId, __instance);
                    break;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Failed to apply SuperGrow visuals to trash item: {ex.Message}");
                MelonLogger.Error(ex.StackTrace ?? "<no stack trace>");
            }
        }

        /// <summary>
        /// Accepts a fillable only if its liquid is named "Liquid" under "Beaker", under a parent
        /// whose name starts with "Beaker", and some ancestor's name contains "ChemistryStation",
        /// all compared case-insensitively.
        /// </summary>
        private static bool IsChemistryBeakerFillable(Fillable fillable)
        {
            if (fillable == null)
            {
                return false;
            }

            LiquidContainer lc = fillable.LiquidContainer;
            if (lc == null || lc.transform == null)
            {
                return false;
            }

            Transform liquidT = lc.transform;
            if (!string.Equals(liquidT.name, "Liquid", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Transform beakerT = liquidT.parent;
            if (beakerT == null || !string.Equals(beakerT.name, "Beaker", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Transform beakerRootT = beakerT.parent;
            if (beakerRootT == null || !beakerRootT.name.StartsWith("Beaker", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // This asset lives under a ChemistryStation prefab.
            for (Transform t = beakerRootT; t != null; t = t.parent)
            {
                if (t.name != null && t.name.IndexOf("ChemistryStation", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Paths are relative to a Resources folder. A failed load is not cached, so it is tried
        /// again, and warned about again, on the next call.
        /// </summary>
        private static void CachePourablePrefab(string additiveId, string pourablePath)
        {
            if (_pourablePrefabs.ContainsKey(additiveId))
            {
                return;
            }

            GameObject prefab = Resources.Load<GameObject>(pourablePath);
            if (prefab != null)
            {
                _pourablePrefabs[additiveId] = prefab;
            }
            else
            {
                MelonLogger.Warning($"Could not load pourable prefab for {additiveId} at {pourablePath}");
            }
        }

        /// <summary>
        /// Transform.Find searches only direct children. Returns the first child of "Pourable"
        /// whose name contains "Bottle" in any case, or null when there is no "Pourable" or no such
        /// child.
        /// </summary>
        private static Transform FindStationItemBottleContainer(StationItem stationItem)
        {
            Transform pourableT = stationItem.transform.Find("Pourable");
            if (pourableT == null)
            {
                return null;
            }

            Transform bottleContainer = null;
            int childCount = pourableT.childCount;
            for (int i = 0; i < childCount; i++)
            {
                Transform child = pourableT.GetChild(i);
                if (child == null)
                {
                    continue;
                }

                if (child.name.IndexOf("Bottle", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    bottleContainer = child;
                    break;
                }
            }

            return bottleContainer;
        }

        /// <summary>
        /// Pairs meshes by keyword: a target is matched to the first source sharing "body", "label"
        /// or "lid" in its lower-cased name. For example, target "Bottle_Body" matches source
        /// "pgr_body". Targets with none of the keywords keep their mesh. The assignments share the
        /// source's mesh and material references rather than copying them.
        /// </summary>
        private static void SwapBottleMeshesAndMaterials(GameObject templatePrefab, Transform targetRoot)
        {
            // Copy meshes and renderer materials from the template prefab into the target (in-place).
            MeshFilter[] templateMeshFilters = templatePrefab.GetComponentsInChildren<MeshFilter>(true);

            MeshFilter[] targetMeshFilters = targetRoot.GetComponentsInChildren<MeshFilter>(true);
            foreach (var tMf in targetMeshFilters)
            {
                if (tMf == null)
                {
                    continue;
                }

                string tName = tMf.name.ToLowerInvariant();

                foreach (var srcMf in templateMeshFilters)
                {
                    if (srcMf == null)
                    {
                        continue;
                    }

                    string sName = srcMf.name.ToLowerInvariant();
                    if (!((tName.Contains("body") && sName.Contains("body")) ||
                          (tName.Contains("label") && sName.Contains("label")) ||
                          (tName.Contains("lid") && sName.Contains("lid"))))
                    {
                        continue;
                    }

                    tMf.sharedMesh = srcMf.sharedMesh;

                    var tRenderer = tMf.GetComponent<MeshRenderer>();
                    var sRenderer = srcMf.GetComponent<MeshRenderer>();
                    if (tRenderer != null && sRenderer != null)
                    {
                        tRenderer.sharedMaterials = sRenderer.sharedMaterials;
                    }

                    break;
                }
            }
        }

        private static void ApplySuperGrowMaterialsToRenderers(Renderer[] renderers)
        {
            SuperGrowVisuals.ApplySuperGrowMaterialsToRenderers(renderers);
        }

        /// <summary>
        /// Assigns the same template prefab to every additive that lacks one. The per-additive look
        /// comes from the StationItem.Initialize postfix, which reskins by definition ID.
        /// </summary>
        private static void SetupAdditiveStationItem(string additiveId, StationItem templateStationItem)
        {
            var itemDef = Registry.GetItem(additiveId) as StorableItemDefinition;
            if (itemDef == null)
            {
                MelonLogger.Warning($"Could not find additive: {additiveId}");
                return;
            }

            // If the item already has its own StationItem prefab, leave it alone.
            if (itemDef.StationItem != null)
            {
                return;
            }

            itemDef.StationItem = templateStationItem;
        }

        /// <summary>
        /// Handles only the four additive IDs. SuperGrow uses the PGR pourable as its mesh source
        /// and then has SuperGrow materials applied on top. If the pourable isn't cached yet, the
        /// method returns and the trash keeps its cloned look.
        /// </summary>
        private static void SwapTrashItemVisualsById(string id, TrashItem trashItem)
        {
            if (trashItem == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            bool isSuperGrow = id == "supergrow";
            if (!isSuperGrow && id != "pgr" && id != "speedgrow" && id != "fertilizer")
            {
                return;
            }

            GameObject templatePrefab = null;

            if (isSuperGrow)
            {
                _pourablePrefabs.TryGetValue("pgr", out templatePrefab);
            }
            else
            {
                _pourablePrefabs.TryGetValue(id, out templatePrefab);
            }
            if (templatePrefab == null)
            {
                return;
            }

            try
            {
                if (trashItem.transform == null)
                {
                    return;
                }

                SwapBottleMeshesAndMaterials(templatePrefab, trashItem.transform);

                if (isSuperGrow)
                {
                    var renderers = trashItem.GetComponentsInChildren<Renderer>(true);
                    ApplySuperGrowMaterialsToRenderers(renderers);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Failed to swap trash visuals for {id}: {ex.Message}");
                MelonLogger.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Reskins a live station item: swaps the bottle meshes, scales and recolors its liquid,
        /// and points the three base additives at their injected trash clones.
        /// </summary>
        private static void SwapStationItemVisualsById(string id, StationItem stationItem)
        {
            if (stationItem == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            bool isSuperGrow = id == "supergrow";
            if (!isSuperGrow && id != "pgr" && id != "speedgrow" && id != "fertilizer")
            {
                return;
            }

            GameObject templatePrefab = null;

            if (isSuperGrow)
            {
                _pourablePrefabs.TryGetValue("pgr", out templatePrefab);
            }
            else
            {
                _pourablePrefabs.TryGetValue(id, out templatePrefab);
            }
            if (templatePrefab == null)
            {
                return;
            }

            try
            {
                Transform bottleContainer = FindStationItemBottleContainer(stationItem);
                if (bottleContainer == null)
                {
                    return;
                }

                SwapBottleMeshesAndMaterials(templatePrefab, bottleContainer);

                if (isSuperGrow)
                {
                    var renderers = bottleContainer.GetComponentsInChildren<Renderer>(true);
                    ApplySuperGrowMaterialsToRenderers(renderers);
                }

                // Ensure pour/beaker feedback matches bottle color.
                var pourable = stationItem.transform != null ? stationItem.transform.Find("Pourable")?.GetComponent<PourableModule>() : null;
                if (pourable != null && pourable.LiquidContainer != null)
                {
                    var lc = pourable.LiquidContainer;
                    if (lc.LiquidVolume != null)
                    {
                        // Multiplies the current values, so the scale is applied relative to
                        // whatever state this instance is in when the call runs.
                        lc.LiquidVolume.transform.localScale *= LiquidScale;
                    }
                    lc.MaxLevel *= LiquidScale;

                    // Also sets LiquidType to the additive ID, so the poured liquid carries that
                    // ID along with its color.
                    if (_additiveColors.TryGetValue(id, out var additiveColor))
                    {
                        pourable.LiquidType = id;
                        pourable.LiquidColor = additiveColor;
                        pourable.PourParticlesColor = additiveColor;
                        lc.SetLiquidColor(additiveColor, true, true);
                    }
                }

                // SuperGrow gets no trash mapping here; only the three base additives are pointed
                // at a clone.
                if (!isSuperGrow)
                {
                    if (id == "pgr" || id == "speedgrow" || id == "fertilizer")
                    {
                        TrashItem mappedTrash;
                        if (TryGetMonoBottleTrashPrefab(id, out mappedTrash))
                        {
                            // The lookup may inject the clones on first use. If it fails, the
                            // station item keeps its template's trash prefab.
                            stationItem.TrashPrefab = mappedTrash;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"Failed to swap station item visuals for {id}: {ex.Message}");
                MelonLogger.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns early on a null definition, then reskins by the ID passed in.
        /// </summary>
        private static void SwapStationItemVisualsById(string id, StationItem stationItem, StorableItemDefinition itemDef)
        {
            if (stationItem == null || itemDef == null)
            {
                return;
            }

            SwapStationItemVisualsById(id, stationItem);
        }

        private static void SwapStationItemVisuals(StationItem stationItem, StorableItemDefinition itemDef)
        {
            SwapStationItemVisualsById(itemDef.ID, stationItem, itemDef);
        }

        /// <summary>
        /// Runs after every station item initializes. Items whose definition ID is not one of the
        /// four additives return unchanged inside the reskin.
        /// </summary>
        [HarmonyPatch(typeof(StationItem), "Initialize")]
        [HarmonyPostfix]
        private static void StationItem_Initialize_Postfix(StationItem __instance, StorableItemDefinition itemDefinition)
        {
            SwapStationItemVisuals(__instance, itemDefinition);
        }

        /// <summary>
        /// Links a trash ID to match against initialized trash with the additive ID that chooses
        /// the reskin template.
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
    }
}
