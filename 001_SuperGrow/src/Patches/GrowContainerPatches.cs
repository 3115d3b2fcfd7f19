/*
 * Harmony patches that fit the SuperGrow additive into grow containers, the equipped-item visuals
 * and the trash left after pouring. One prefix blocks PGR, Speed Grow and Fertilizer on a
 * container that already holds SuperGrow. Another appends SuperGrow to a container's non-empty
 * allowed-additive list before the container initializes. When SuperGrow is equipped, the held
 * model is recoloured and its pour prefab is swapped for a cached, hidden clone tinted in
 * SuperGrow colours. A depth counter and a one-shot flag span GrowContainerPourTask.RemoveItem:
 * removing SuperGrow from the player's inventory inside that call arms the flag, and the next
 * trash item TrashManager creates is reskinned.
 */
using HarmonyLib;
using MelonLoader;
using SuperGrow.Features;
using SuperGrow.Utils;
using UnityEngine;
using ScheduleOne.Growing;
using ScheduleOne;
using ScheduleOne.Core.Items.Framework;
using ScheduleOne.ItemFramework;
using ScheduleOne.PlayerTasks;
using ScheduleOne.PlayerTasks.Tasks;
using ScheduleOne.Trash;
using System;

namespace SuperGrow.Patches
{
    /// <summary>
    /// A class-level HarmonyPatch attribute with no target marks the class for patching, while each
    /// method names its own target.
    /// </summary>
    [HarmonyPatch]
    internal static class GrowContainerPatches
    {
        // In the wrong game runtime nothing is patched, so the disabled mod registers nothing.
        private static bool Prepare() => !MelonUtils.IsGameIl2Cpp();

        /// <summary>
        /// This trash ID is looked up on TrashManager when the pour prefab clone is built.
        /// </summary>
        private const string SuperGrowBottleTrashId = "supergrow_bottle";

        /// <summary>
        /// Set on the first failure to wire the trash prefab, so that warning is logged only once.
        /// </summary>
        private static bool _loggedGrowContainerTrashPrefabAssignException;

        // Additive IDs that SuperGrow supersedes.
        // Once a container already contains SuperGrow, applying any of these is
        // blocked by overriding CanApplyAdditive to return false.
        private static readonly string[] SuperGrowSupersededAdditiveIds =
        {
            Constants.Additives.PGR,
            Constants.Additives.SPEED_GROW,
            Constants.Additives.FERTILIZER,
        };

        /// <summary>
        /// Returning false skips the original method and makes __result the answer, while returning
        /// true lets the original run unchanged. For example, applying speedgrow to a container
        /// that has supergrow yields false with "Already contains SuperGrow". SuperGrow itself and
        /// any other additive go on to the game's own check.
        /// </summary>
        [HarmonyPatch(typeof(GrowContainer), nameof(GrowContainer.CanApplyAdditive))]
        [HarmonyPrefix]
        private static bool GrowContainer_CanApplyAdditive_Prefix(
            GrowContainer __instance,
            AdditiveDefinition additiveDef,
            out string invalidReason,
            ref bool __result)
        {
            // The out parameter must be assigned on every path, and the original method sets its
            // own reason when it runs.
            invalidReason = string.Empty;

            try
            {
                // Array.IndexOf compares IDs with ordinary case-sensitive string equality.
                if (__instance != null &&
                    additiveDef != null &&
                    System.Array.IndexOf(SuperGrowSupersededAdditiveIds, additiveDef.ID) >= 0 &&
                    __instance.IsAdditiveApplied("supergrow"))
                {
                    invalidReason = "Already contains SuperGrow";
                    __result = false;
                    return false; // Skip original method
                }
            }
            catch (Exception ex)
            {
                // After a failure the prefix still returns true, so the game's own check decides.
                MelonLogger.Error("SuperGrow additive exclusivity check failed: " + ex.Message);
            }

            return true;
        }

        // Append SuperGrow to AllowedAdditives at grow-container initialization,
        // so that containers with a non-empty AllowedAdditives list accept it.
        private static void InjectSuperGrowIntoAllowedAdditives(GrowContainer container)
        {
            try
            {
                // If SuperGrow is not registered yet, the container is left untouched and is not
                // retried by this method.
                var supergrow = Registry.GetItem(Constants.ItemIds.SUPER_GROW) as AdditiveDefinition;
                if (supergrow == null) return;

                if (container.AllowedAdditives != null)
                {
                    // This scan makes a repeated initialization of the same container harmless,
                    // because a second copy is never appended.
                    foreach (var additive in container.AllowedAdditives)
                    {
                        if (additive != null && additive.ID == Constants.ItemIds.SUPER_GROW)
                            return; // Already injected
                    }
                }

                // A null or empty list accepts every additive and is left as it is; otherwise
                // SuperGrow is appended, e.g. three entries become four.
                if (container.AllowedAdditives == null || container.AllowedAdditives.Length == 0) return;
                var baseAdditives = container.AllowedAdditives;
                // A new, longer array is built and assigned, because array length is fixed.
                var newAdditives = new AdditiveDefinition[baseAdditives.Length + 1];
                System.Array.Copy(baseAdditives, newAdditives, baseAdditives.Length);
                newAdditives[newAdditives.Length - 1] = supergrow;
                container.AllowedAdditives = newAdditives;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to inject SuperGrow into AllowedAdditives: " + ex.Message);
            }
        }

        /// <summary>
        /// The prefix returns void, so the original InitializeGridItem always runs afterwards with
        /// the extended list.
        /// </summary>
        [HarmonyPatch(typeof(GrowContainer), nameof(GrowContainer.InitializeGridItem))]
        [HarmonyPrefix]
        private static void GrowContainer_InitializeGridItem_Prefix(GrowContainer __instance)
        {
            // Inject SuperGrow into AllowedAdditives before the original initialization runs.
            InjectSuperGrowIntoAllowedAdditives(__instance);
        }

        // Cached custom prefab so repeated pours don't re-instantiate.
        private static Pourable _superGrowPourablePrefab = null;

        // ---------------------------------------------------------------
        // GrowContainerPourTask.RemoveItem trash-reskin lifecycle
        //
        // While RemoveItem runs, removing a SuperGrow item from the player's
        // inventory flags the next trash item spawned by TrashManager to be
        // reskinned with SuperGrow's materials.
        // ---------------------------------------------------------------
        private static int _removeItemDepth;
        /// <summary>
        /// Armed only while the depth counter is above zero, and cleared by the finalizer or by the
        /// first trash spawn it triggers, so it cannot carry over past the end of RemoveItem.
        /// </summary>
        private static bool _shouldReskinNextTrashSpawn;

        [HarmonyPatch(typeof(GrowContainerPourTask), "RemoveItem")]
        [HarmonyPrefix]
        private static void GrowContainerPourTask_RemoveItem_Prefix()
        {
            // A counter is used so nested RemoveItem calls are tracked, and the window counts as
            // open until the count returns to zero.
            _removeItemDepth++;
        }

        [HarmonyPatch(typeof(GrowContainerPourTask), "RemoveItem")]
        [HarmonyFinalizer]
        private static void GrowContainerPourTask_RemoveItem_Finalizer(System.Exception __exception)
        {
            // A Harmony finalizer runs on both normal and exceptional exits, so the count always
            // drops and the flag is always cleared. Math.Max keeps the count from going below
            // zero.
            _removeItemDepth = System.Math.Max(0, _removeItemDepth - 1);
            _shouldReskinNextTrashSpawn = false;
        }

        [HarmonyPatch(typeof(ScheduleOne.PlayerScripts.PlayerInventory), nameof(ScheduleOne.PlayerScripts.PlayerInventory.RemoveAmountOfItem))]
        [HarmonyPrefix]
        private static void PlayerInventory_RemoveAmountOfItem_Prefix(string ID)
        {
            // Removals outside a pour task never arm the reskin.
            if (_removeItemDepth <= 0) return;
            // The ID match ignores case, so "SuperGrow" also arms the flag.
            if (!string.Equals(ID, Constants.ItemIds.SUPER_GROW, System.StringComparison.OrdinalIgnoreCase)) return;
            _shouldReskinNextTrashSpawn = true;
        }

        /// <summary>
        /// The private method is patched by name. Its result is taken as object, and its GameObject
        /// is reached through reflection on a gameObject property.
        /// </summary>
        [HarmonyPatch(typeof(ScheduleOne.Trash.TrashManager), "CreateTrashItemInternal")]
        [HarmonyPostfix]
        private static void TrashManager_CreateTrashItemInternal_Postfix_GrowContainerReskin(string id, object __result)
        {
            if (!_shouldReskinNextTrashSpawn) return;
            // The flag is cleared before the work begins, so one removal reskins at most one
            // spawn, even when reskinning throws.
            _shouldReskinNextTrashSpawn = false;
            try
            {
                if (__result == null) return;
                var gameObjectProperty = AccessTools.Property(__result.GetType(), "gameObject");
                var trashGameObject = gameObjectProperty?.GetValue(__result) as GameObject;
                if (trashGameObject == null) return;
                SuperGrow.Utils.SuperGrowVisuals.ApplySuperGrowMaterialsToRenderers(trashGameObject.GetComponentsInChildren<Renderer>(true));
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to reskin grow-container trash for SuperGrow: " + ex.Message);
                MelonLogger.Error(ex.StackTrace);
            }
        }

        // Returns a reusable custom prefab containing SuperGrow liquid color.
        // Also assigns our custom trash prefab (id: supergrow_bottle) to it when available.
        private static Pourable GetOrCreateSuperGrowPourablePrefab(Pourable basePrefab)
        {
            // The cache check also tests the GameObject, because Unity's overloaded == treats
            // destroyed objects as null, so a destroyed clone gets rebuilt.
            if (_superGrowPourablePrefab != null && _superGrowPourablePrefab.gameObject != null)
                return _superGrowPourablePrefab;

            if (basePrefab == null || basePrefab.gameObject == null)
                return null;

            try
            {
                // HideAndDontSave keeps the clone out of the hierarchy and out of scene saves,
                // DontDestroyOnLoad keeps it across scene loads, and the distant position keeps
                // this active template out of view.
                var clone = UnityEngine.Object.Instantiate(basePrefab.gameObject);
                clone.name = "SuperGrow_PourablePrefab";
                clone.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(clone);
                clone.transform.position = HiddenPrefabPosition;

                // Copies made from this template inherit its active state, so it is switched on
                // here.
                if (!clone.activeSelf)
                    clone.SetActive(true);

                var customPrefab = clone.GetComponent<Pourable>();
                if (customPrefab == null)
                {
                    // Without a Pourable the clone is useless, so it is destroyed rather than left
                    // hidden in the scene.
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }

                // Set liquid color on PourableAdditive (used by the pouring stream particles)
                var pourableAdditive = clone.GetComponent<PourableAdditive>();
                if (pourableAdditive != null)
                {
                    pourableAdditive.LiquidColor = SuperGrowVisuals.PourColor;
                }

                // Also tint any particle systems on the pour prefab
                var particleSystems = clone.GetComponentsInChildren<ParticleSystem>(true);
                foreach (var particle in particleSystems)
                {
                    if (particle == null)
                        continue;

                    var main = particle.main;
                    main.startColor = SuperGrowVisuals.PourColor;
                }

                // Swap Renderer materials to SuperGrow liquid material
                var renderers = clone.GetComponentsInChildren<Renderer>(true);
                SuperGrowVisuals.ApplySuperGrowMaterialsToRenderers(renderers);

                // Wire up the custom trash prefab (supergrow_bottle) on the Pourable.
                try
                {
                    var trashManager = UnityEngine.Object.FindObjectOfType<TrashManager>();
                    if (trashManager != null)
                    {
                        // An inner try lets a failed trash lookup still return the tinted prefab,
                        // with its inherited TrashItem left as it was.
                        var supergrowTrashPrefab = trashManager.GetTrashPrefab(SuperGrowBottleTrashId);
                        if (supergrowTrashPrefab != null)
                        {
                            customPrefab.TrashItem = supergrowTrashPrefab;
                        }
                    }
                }
                catch (Exception trashEx)
                {
                    if (!_loggedGrowContainerTrashPrefabAssignException)
                    {
                        _loggedGrowContainerTrashPrefabAssignException = true;
                        MelonLogger.Warning("Failed to assign SuperGrow trash prefab to grow-container pourable: " + trashEx.Message);
                        MelonLogger.Warning(trashEx.StackTrace ?? "<no stack trace>");
                    }
                }

                // The result is cached only after a complete build, so a failed attempt is tried
                // again on the next equip.
                _superGrowPourablePrefab = customPrefab;
                return _superGrowPourablePrefab;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to create SuperGrow pourable prefab: " + ex.Message);
                MelonLogger.Error(ex.StackTrace);
                return null;
            }
        }

        [HarmonyPatch(typeof(ScheduleOne.Equipping.Equippable_Additive), nameof(ScheduleOne.Equipping.Equippable_Additive.Equip))]
        [HarmonyPostfix]
        private static void Equippable_Additive_Equip_Postfix(ScheduleOne.Equipping.Equippable_Additive __instance, ItemInstance item)
        {
            try
            {
                // The null-conditional chain makes a missing item or definition compare unequal,
                // so the method returns early.
                if (item?.Definition?.ID != Constants.ItemIds.SUPER_GROW)
                    return;

                // 1) Swap materials on the already-instantiated equipped model.
                var renderers = __instance.GetComponentsInChildren<Renderer>(true);
                SuperGrowVisuals.ApplySuperGrowMaterialsToRenderers(renderers);

                // 2) Swap in a custom pour prefab so the vanilla clone inherits SuperGrow visuals.
                var basePourPrefab = __instance.PourablePrefab;
                if (basePourPrefab == null) return;

                var customPourPrefab = GetOrCreateSuperGrowPourablePrefab(basePourPrefab);
                if (customPourPrefab != null)
                {
                    __instance.PourablePrefab = customPourPrefab;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to apply SuperGrow grow-container pour visuals: " + ex.Message);
                MelonLogger.Error(ex.StackTrace);
            }
        }
        /// <summary>
        /// Static field initializers run before any patch method is first called, so this position
        /// is set before GetOrCreateSuperGrowPourablePrefab uses it.
        /// </summary>
        private static readonly Vector3 HiddenPrefabPosition = new Vector3(100000f, 100000f, 100000f);
        private static readonly System.Collections.Generic.HashSet<string> _loggedReskinnedTrashIds =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
