/*
 * Builds the SuperGrow additive item by copying settings from an existing game additive and
 * registering it with the game's item registry. CreateSuperGrowItem is the entry point. It does
 * nothing when an item with ID supergrow already resolves, and it logs and swallows any exception.
 * CreateAdditiveDefinition locates the registry and picks a template additive. It then either
 * re-adds the definition it built earlier or builds a new one with SuperGrow's identity, icon,
 * tinted material and effect values from SuperGrowSettings. Three static fields persist across
 * calls: the built definition, plus two flags that limit each warning to a single log entry.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using MelonLoader;
using UnityEngine;
using Registry = Il2CppScheduleOne.Registry;

namespace SuperGrow.Features;

internal static class SuperGrowCreator
{
    private static AdditiveDefinition? _superGrowDefinition;
    private static bool _loggedMissingAdditiveTemplate;
    private static bool _loggedRegistryUnavailable;

    /// <summary>
    /// Creates and registers the SuperGrow item without needing a dedicated icon asset.
    /// </summary>
    public static void CreateSuperGrowItem()
    {
        try
        {
            // Makes repeated calls harmless: once the registry resolves the ID, nothing is rebuilt
            // or re-added.
            if (Registry.GetItem("supergrow") != null)
            {
                return;
            }

            // May return without registering anything when the registry or a template additive is
            // missing, so a later call can try again.
            CreateAdditiveDefinition();
        }
        catch (Exception ex)
        {
            // The exception is logged here and not rethrown, so a failed creation never reaches
            // the caller.
            MelonLogger.Error($"Failed to create SuperGrow item: {ex.Message}");
            MelonLogger.Error(ex.StackTrace);
        }
    }

    private static void CreateAdditiveDefinition()
    {
        // This only warns; the lookup below still runs and falls back to a scene search when the
        // singleton is absent.
        if (!Singleton<Registry>.InstanceExists && !_loggedRegistryUnavailable)
        {
            _loggedRegistryUnavailable = true;
            MelonLogger.Warning("Registry singleton is not available yet; will retry");
        }

        var registry = Singleton<Registry>.Instance;
        if (registry == null)
        {
            registry = UnityEngine.Object.FindObjectOfType<Registry>();
        }

        if (registry == null)
        {
            if (!_loggedRegistryUnavailable)
            {
                _loggedRegistryUnavailable = true;
                MelonLogger.Warning("Registry instance is not available; cannot add SuperGrow definition yet.");
            }

            return;
        }
        // The template is the first of pgr, speedgrow and fertilizer that exists and casts to
        // AdditiveDefinition. For example, with pgr missing and speedgrow present, speedgrow's
        // category, stack limit, shop and price settings are copied.
        var baseDefinition =
            Registry.GetItem("pgr")?.TryCast<AdditiveDefinition>() ??
            Registry.GetItem("speedgrow")?.TryCast<AdditiveDefinition>() ??
            Registry.GetItem("fertilizer")?.TryCast<AdditiveDefinition>();

        if (baseDefinition == null)
        {
            if (!_loggedMissingAdditiveTemplate)
            {
                _loggedMissingAdditiveTemplate = true;
                // Logs the runtime type of each lookup, showing whether an item is absent or
                // merely not an AdditiveDefinition.
                var pgrItem = Registry.GetItem("pgr");
                var speedGrowItem = Registry.GetItem("speedgrow");
                var fertilizerItem = Registry.GetItem("fertilizer");
                MelonLogger.Error("Could not find any existing additive to clone from!");
                MelonLogger.Error($"pgr={(pgrItem == null ? "<null>" : pgrItem.GetType().FullName)}");
                MelonLogger.Error($"speedgrow={(speedGrowItem == null ? "<null>" : speedGrowItem.GetType().FullName)}");
                MelonLogger.Error($"fertilizer={(fertilizerItem == null ? "<null>" : fertilizerItem.GetType().FullName)}");
            }

            return;
        }

        // After the first build, the same object is re-added instead of a second one being
        // created. The settings values read further down are therefore fixed at their first-build
        // values.
        if (_superGrowDefinition != null)
        {
            registry.AddToRegistry(_superGrowDefinition);
            return;
        }

        // ScriptableObjects are created through CreateInstance rather than a constructor.
        _superGrowDefinition = ScriptableObject.CreateInstance<AdditiveDefinition>();

        // Copy fields from existing additive
        _superGrowDefinition.Category = baseDefinition.Category;
        _superGrowDefinition.StackLimit = baseDefinition.StackLimit;
        _superGrowDefinition.AvailableInDemo = baseDefinition.AvailableInDemo;
        _superGrowDefinition.UsableInFilters = baseDefinition.UsableInFilters;
        _superGrowDefinition.ResellMultiplier = baseDefinition.ResellMultiplier;
        _superGrowDefinition.ShopCategories = baseDefinition.ShopCategories;
        _superGrowDefinition.legalStatus = baseDefinition.legalStatus;
        _superGrowDefinition.Equippable = baseDefinition.Equippable;
        _superGrowDefinition.StoredItem = baseDefinition.StoredItem;
        _superGrowDefinition.StationItem = baseDefinition.StationItem;
        _superGrowDefinition.BasePurchasePrice = baseDefinition.BasePurchasePrice;

        // Set unique properties
        _superGrowDefinition.ID = "supergrow";
        _superGrowDefinition.Name = "SuperGrow";
        _superGrowDefinition.Description = "A powerful growth enhancer combining the effects of PGR, Speed Grow, and Fertilizer. Apply to plants for increased yield, faster growth, and improved quality.";
        // Lowercase name is the Unity object name, separate from the display Name set above.
        _superGrowDefinition.name = "SuperGrow";

        // Try to get custom icon sprite, fallback to base icon if not available
        var customIcon = SuperGrowAssets.GetIconSprite();
        _superGrowDefinition.Icon = customIcon ?? baseDefinition.Icon;

        // Copy display material with a green tint
        if (baseDefinition.DisplayMaterial != null)
        {
            // Copying the material keeps the green tint off the template's own material. If the
            // template has no material, the new item gets none.
            var greenMaterial = new Material(baseDefinition.DisplayMaterial);
            greenMaterial.color = new Color(0.3f, 0.9f, 0.3f, 1.0f);

            _superGrowDefinition.DisplayMaterial = greenMaterial;
        }

        _superGrowDefinition.QualityChange = SuperGrowSettings.QualityChange.Value;
        _superGrowDefinition.YieldMultiplier = SuperGrowSettings.YieldMultiplier.Value;
        _superGrowDefinition.InstantGrowth = SuperGrowSettings.InstantGrowth.Value;

        // Register with game
        registry.AddToRegistry(_superGrowDefinition);
    }
}
