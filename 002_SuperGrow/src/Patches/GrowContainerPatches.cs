/*
 * Harmony patches that fit SuperGrow into the game's grow-container handling. A CanApplyAdditive
 * prefix refuses pgr, speedgrow and fertilizer on a container that already has SuperGrow. An
 * InitializeGridItem prefix appends SuperGrow to non-empty allowed-additive lists. Equipping
 * SuperGrow recolours the held model and swaps in a tinted pour prefab, which is cloned once and
 * cached. The discarded bottle is reskinned through shared state: the RemoveItem prefix raises
 * _removeItemDepth, and RemoveAmountOfItem for supergrow inside that window sets a one-shot flag.
 * The next CreateTrashItemInternal result consumes the flag and is recoloured, and the RemoveItem
 * finalizer lowers the depth and clears the flag.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.PlayerTasks.Tasks;
using HarmonyLib;
using MelonLoader;
using SuperGrow.Utils;
using UnityEngine;
using GrowContainer = Il2CppScheduleOne.Growing.GrowContainer;
using GrowContainerPourTask = Il2CppScheduleOne.PlayerTasks.Tasks.GrowContainerPourTask;
using ItemInstance = Il2CppScheduleOne.ItemFramework.ItemInstance;
using PlayerInventory = Il2CppScheduleOne.PlayerScripts.PlayerInventory;
using Pourable = Il2CppScheduleOne.PlayerTasks.Pourable;
using PourableAdditive = Il2CppScheduleOne.Growing.PourableAdditive;
using Registry = Il2CppScheduleOne.Registry;
using TrashManager = Il2CppScheduleOne.Trash.TrashManager;
using TrashItem = Il2CppScheduleOne.Trash.TrashItem;

namespace SuperGrow.Patches;

[HarmonyPatch]
internal static class GrowContainerPatches
{
    // In the wrong game runtime nothing is patched, so the disabled mod registers nothing.
    private static bool Prepare() => MelonUtils.IsGameIl2Cpp();

    /// <summary>
    /// Trash prefab ID looked up in TrashManager for the cloned pourable's discarded bottle.
    /// </summary>
    private const string SuperGrowBottleTrashId = "supergrow_bottle";
    private static bool _loggedGrowContainerTrashPrefabAssignException;
    /// <summary>
    /// Cached tinted clone, reused by every SuperGrow equip until its GameObject is destroyed.
    /// </summary>
    private static Pourable? _superGrowPourablePrefab;
    /// <summary>
    /// Counts active RemoveItem calls, so nested calls keep the window open until the outermost one
    /// exits.
    /// </summary>
    private static int _removeItemDepth;
    /// <summary>
    /// One-shot flag; set only inside RemoveItem for supergrow and cleared by the first trash spawn
    /// or by the finalizer.
    /// </summary>
    private static bool _shouldReskinNextTrashSpawn;
    /// <summary>
    /// IDs compared case-sensitively by Array.IndexOf against the additive being applied.
    /// </summary>
    private static readonly string[] SuperGrowSupersededAdditiveIds = { "pgr", "speedgrow", "fertilizer" };
    /// <summary>
    /// Parks the template clone far from play so it is never visible.
    /// </summary>
    private static readonly Vector3 HiddenPrefabPosition = new Vector3(100000f, 100000f, 100000f);
    private static readonly HashSet<string> _loggedReskinnedTrashIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returning false skips the game's own check and reports __result false. For example, applying
    /// speedgrow to a container with supergrow applied gives IndexOf 1, so it is refused. Every
    /// other case, including a thrown exception, falls through to the original method.
    /// </summary>
    [HarmonyPatch(typeof(GrowContainer), nameof(GrowContainer.CanApplyAdditive))]
    [HarmonyPrefix]
    private static bool GrowContainer_CanApplyAdditive_Prefix(GrowContainer __instance, AdditiveDefinition additiveDef, out string invalidReason, ref bool __result)
    {
        invalidReason = string.Empty;

        try
        {
            if (__instance != null && additiveDef != null && Array.IndexOf(SuperGrowSupersededAdditiveIds, additiveDef.ID) >= 0 && __instance.IsAdditiveApplied("supergrow"))
            {
                invalidReason = "Already contains SuperGrow";
                __result = false;
                return false;
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"SuperGrow additive exclusivity check failed: {ex.Message}");
        }

        return true;
    }

    /// <summary>
    /// Replaces AllowedAdditives with a copy one element longer, e.g. [pgr, fertilizer] becomes
    /// [pgr, fertilizer, supergrow]. It does nothing if SuperGrow is not registered yet, the list
    /// is empty, or SuperGrow is already present, so repeated calls never add duplicates.
    /// </summary>
    private static void InjectSuperGrowIntoAllowedAdditives(GrowContainer container)
    {
        try
        {
            var superGrowDef = Registry.GetItem("supergrow")?.TryCast<AdditiveDefinition>();
            if (superGrowDef == null)
            {
                return;
            }

            var current = container.AllowedAdditives;
            // A null or empty list accepts every additive, so it is left as it is.
            var currentLength = current?.Length ?? 0;
            if (currentLength == 0)
            {
                return;
            }

            for (var i = 0; i < currentLength; i++)
            {
                var existing = current![i];
                if (existing != null && existing.ID == "supergrow")
                {
                    return;
                }
            }

            var updated = new AdditiveDefinition[currentLength + 1];
            for (var i = 0; i < currentLength; i++)
            {
                updated[i] = current![i];
            }

            updated[currentLength] = superGrowDef;
            // The field holds an IL2CPP array, so the managed array is wrapped before assignment.
            container.AllowedAdditives = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AdditiveDefinition>(updated);
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"Failed to inject SuperGrow into AllowedAdditives: {ex.Message}");
        }
    }

    [HarmonyPatch(typeof(GrowContainer), nameof(GrowContainer.InitializeGridItem))]
    [HarmonyPrefix]
    private static void GrowContainer_InitializeGridItem_Prefix(GrowContainer __instance)
    {
        // Runs before the original initialisation, so the extended list is already in place when
        // it executes.
        InjectSuperGrowIntoAllowedAdditives(__instance);
    }

    /// <summary>
    /// Returns the cached clone when it is still alive; otherwise it builds a new one from
    /// basePrefab. A null result means the caller keeps the game's prefab.
    /// </summary>
    private static Pourable? GetOrCreateSuperGrowPourablePrefab(Pourable basePrefab)
    {
        if (_superGrowPourablePrefab != null && _superGrowPourablePrefab.gameObject != null)
        {
            return _superGrowPourablePrefab;
        }

        if (basePrefab == null || basePrefab.gameObject == null)
        {
            return null;
        }

        try
        {
            var pourClone = UnityEngine.Object.Instantiate(basePrefab.gameObject);
            pourClone.name = "SuperGrow_PourablePrefab";
            // HideAndDontSave and DontDestroyOnLoad keep the template out of saved scenes and
            // alive across scene loads.
            pourClone.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(pourClone);
            pourClone.transform.position = HiddenPrefabPosition;
            if (!pourClone.activeSelf)
            {
                pourClone.SetActive(true);
            }

            var pourableComponent = pourClone.GetComponent<Pourable>();
            if (pourableComponent == null)
            {
                // Without a Pourable the clone is useless as a prefab, so it is destroyed and
                // nothing is cached.
                UnityEngine.Object.Destroy(pourClone);
                return null;
            }

            var pourAdditive = pourClone.GetComponent<PourableAdditive>();
            if (pourAdditive != null)
            {
                pourAdditive.LiquidColor = SuperGrowVisuals.PourColor;
            }

            var particleSystems = pourClone.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var particleSystem in particleSystems)
            {
                if (particleSystem == null)
                {
                    continue;
                }

                // The main module writes through to its particle system, so assigning startColor
                // on the local copy takes effect.
                var main = particleSystem.main;
                main.startColor = SuperGrowVisuals.PourColor;
            }

            var renderers = pourClone.GetComponentsInChildren<Renderer>(true);
            SuperGrowVisuals.ApplySuperGrowMaterialsToRenderers(renderers);

            // Kept in its own try block so that a trash-lookup failure leaves a usable, cached
            // clone without a custom bottle. The failure is logged once only.
            try
            {
                var trashManager = UnityEngine.Object.FindObjectOfType<TrashManager>();
                if (trashManager != null)
                {
                    var trashPrefab = trashManager.GetTrashPrefab(SuperGrowBottleTrashId);
                    if (trashPrefab != null)
                    {
                        pourableComponent.TrashItem = trashPrefab;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_loggedGrowContainerTrashPrefabAssignException)
                {
                    _loggedGrowContainerTrashPrefabAssignException = true;
                    MelonLogger.Warning($"Failed to assign SuperGrow trash prefab to grow-container pourable: {ex.Message}");
                    MelonLogger.Warning(ex.StackTrace ?? "<no stack trace>");
                }
            }

            _superGrowPourablePrefab = pourableComponent;
            return _superGrowPourablePrefab;
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"Failed to create SuperGrow pourable prefab: {ex.Message}");
            MelonLogger.Error(ex.StackTrace);
            return null;
        }
    }

    [HarmonyPatch(typeof(Equippable_Additive), nameof(Equippable_Additive.Equip))]
    [HarmonyPostfix]
    private static void Equippable_Additive_Equip_Postfix(Equippable_Additive __instance, ItemInstance item)
    {
        try
        {
            // Only SuperGrow equips are changed; other additives keep their own models and pour
            // prefab.
            if (item?.Definition?.ID != "supergrow")
            {
                return;
            }

            var renderers = __instance.GetComponentsInChildren<Renderer>(true);
            SuperGrowVisuals.ApplySuperGrowMaterialsToRenderers(renderers);

            var basePrefab = __instance.PourablePrefab;
            if (basePrefab == null)
            {
                return;
            }

            // After the first SuperGrow equip the cached clone is returned, whatever basePrefab is
            // passed.
            var pourPrefab = GetOrCreateSuperGrowPourablePrefab(basePrefab);
            if (pourPrefab != null)
            {
                __instance.PourablePrefab = pourPrefab;
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"Failed to apply SuperGrow grow-container pour visuals: {ex.Message}");
            MelonLogger.Error(ex.StackTrace);
        }
    }

    [HarmonyPatch(typeof(GrowContainerPourTask), nameof(GrowContainerPourTask.RemoveItem))]
    [HarmonyPrefix]
    private static void GrowContainerPourTask_RemoveItem_Prefix()
    {
        // Opens the window in which a supergrow inventory removal marks the next trash spawn for
        // reskinning.
        _removeItemDepth++;
    }

    [HarmonyPatch(typeof(GrowContainerPourTask), nameof(GrowContainerPourTask.RemoveItem))]
    [HarmonyFinalizer]
    private static void GrowContainerPourTask_RemoveItem_Finalizer(Exception __exception)
    {
        // A finalizer runs even when RemoveItem throws, so the depth always drops (clamped at
        // zero). Clearing the flag keeps trash spawned after RemoveItem from being recoloured.
        _removeItemDepth = Math.Max(0, _removeItemDepth - 1);
        _shouldReskinNextTrashSpawn = false;
    }

    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.RemoveAmountOfItem))]
    [HarmonyPrefix]
    private static void PlayerInventory_RemoveAmountOfItem_Prefix(string ID)
    {
        // Removals outside a grow-container pour task are ignored.
        if (_removeItemDepth <= 0)
        {
            return;
        }

        if (!string.Equals(ID, "supergrow", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _shouldReskinNextTrashSpawn = true;
    }

    [HarmonyPatch(typeof(TrashManager), nameof(TrashManager.CreateTrashItemInternal))]
    [HarmonyPostfix]
    private static void TrashManager_CreateTrashItemInternal_Postfix_GrowContainerReskin(string id, object __result)
    {
        if (!_shouldReskinNextTrashSpawn)
        {
            return;
        }

        // Cleared before any work, so only one spawn is reskinned even if recolouring fails.
        _shouldReskinNextTrashSpawn = false;

        try
        {
            if (__result == null)
            {
                return;
            }

            var resultType = __result.GetType();
            // __result is typed object, so its GameObject is read by reflection. A result type
            // with no gameObject property, or a null value, ends the method.
            var gameObjectProperty = AccessTools.Property(resultType, "gameObject");
            var trashGameObject = gameObjectProperty?.GetValue(__result) as GameObject;
            if (trashGameObject == null)
            {
                return;
            }

            var renderers = trashGameObject.GetComponentsInChildren<Renderer>(true);
            SuperGrowVisuals.ApplySuperGrowMaterialsToRenderers(renderers);
        }
        catch (Exception ex)
        {
            MelonLogger.Error($"Failed to reskin grow-container trash for SuperGrow: {ex.Message}");
            MelonLogger.Error(ex.StackTrace);
        }
    }
}
