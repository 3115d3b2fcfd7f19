/*
 * Builds and registers a SuperGrow additive item definition. It copies shared settings from an
 * existing vanilla additive template, then overrides the ID, names, icon, display material and
 * effect values. CreateSuperGrowItem is the entry point: it returns at once when the registry
 * already resolves "supergrow", otherwise it delegates to CreateAdditiveDefinition and logs any
 * exception rather than passing it on. The definition is built only once and kept in a static
 * field, so later calls just add that same object to the registry again. Two one-shot flags stop
 * repeated calls from flooding the log while the registry or the template items are still
 * unavailable.
 */
using System;
using MelonLoader;
using ScheduleOne.Core.Items.Framework;
using ScheduleOne.ItemFramework;
using UnityEngine;
using ScheduleOne;
using ScheduleOne.DevUtilities;

namespace SuperGrow.Features
{
    internal static class SuperGrowCreator
    {
        /// <summary>
        /// Effect values from preferences are applied only when this object is first built, so
        /// re-registering the cached object does not pick up changed preferences.
        /// </summary>
        private static AdditiveDefinition _superGrowDefinition = null;

        /// <summary>
        /// Each flag is set the first time its message is written and is never cleared, so a caller
        /// that retries often logs each problem only once.
        /// </summary>
        private static bool _loggedMissingAdditiveTemplate;
        private static bool _loggedRegistryUnavailable;

        public static void CreateSuperGrowItem()
        {
            try
            {
                // This ID lookup makes the method idempotent: once the definition is registered,
                // further calls do nothing.
                if (Registry.GetItem("supergrow") != null) return;
                CreateAdditiveDefinition();
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Failed to create SuperGrow item: " + ex.Message);
                MelonLogger.Error(ex.StackTrace);
            }
        }

        private static void CreateAdditiveDefinition()
        {
            // This flag is shared with the null-registry warning below, so at most one of the two
            // messages is ever written.
            if (!Singleton<Registry>.InstanceExists && !_loggedRegistryUnavailable)
            {
                _loggedRegistryUnavailable = true;
                MelonLogger.Warning("Registry singleton is not available yet; will retry");
            }

            var registry = Singleton<Registry>.Instance;
            if (registry == null)
            {
                // Fallback: the Singleton property is not initialized, but the Registry MonoBehaviour may exist.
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

            // Templates are tried in the order pgr, speedgrow, fertilizer, and the first one that
            // resolves as an AdditiveDefinition is used. For example, if pgr is missing but
            // speedgrow exists, speedgrow becomes the template.
            AdditiveDefinition templateDef = Registry.GetItem("pgr") as AdditiveDefinition
                                           ?? Registry.GetItem("speedgrow") as AdditiveDefinition
                                           ?? Registry.GetItem("fertilizer") as AdditiveDefinition;
            if (templateDef == null)
            {
                if (!_loggedMissingAdditiveTemplate)
                {
                    _loggedMissingAdditiveTemplate = true;
                    // The lookups are repeated so the log shows each candidate's runtime type,
                    // which tells an absent ID apart from one that exists but is not an
                    // AdditiveDefinition.
                    var pgrTemplate = Registry.GetItem("pgr");
                    var speedTemplate = Registry.GetItem("speedgrow");
                    var fertilizerTemplate = Registry.GetItem("fertilizer");
                    MelonLogger.Error("Could not find any existing additive to clone from!");
                    MelonLogger.Error("pgr=" + (pgrTemplate == null ? "<null>" : pgrTemplate.GetType().FullName));
                    MelonLogger.Error("speedgrow=" + (speedTemplate == null ? "<null>" : speedTemplate.GetType().FullName));
                    MelonLogger.Error("fertilizer=" + (fertilizerTemplate == null ? "<null>" : fertilizerTemplate.GetType().FullName));
                }

                return;
            }

            // This is reached when the registry lookup at the entry point missed but a definition
            // was already built, so the cached object is registered again instead of a second one
            // being created.
            if (_superGrowDefinition != null)
            {
                registry.AddToRegistry(_superGrowDefinition);
                return;
            }

            _superGrowDefinition = ScriptableObject.CreateInstance<AdditiveDefinition>();

            // Copy all properties from the template
            _superGrowDefinition.Category = templateDef.Category;
            _superGrowDefinition.StackLimit = templateDef.StackLimit;
            _superGrowDefinition.AvailableInDemo = templateDef.AvailableInDemo;
            _superGrowDefinition.UsableInFilters = templateDef.UsableInFilters;
            _superGrowDefinition.ResellMultiplier = templateDef.ResellMultiplier;
            _superGrowDefinition.ShopCategories = templateDef.ShopCategories;
            _superGrowDefinition.legalStatus = templateDef.legalStatus;
            _superGrowDefinition.Equippable = templateDef.Equippable;
            _superGrowDefinition.StoredItem = templateDef.StoredItem;
            _superGrowDefinition.StationItem = templateDef.StationItem;
            _superGrowDefinition.BasePurchasePrice = templateDef.BasePurchasePrice;

            // Set custom properties
            _superGrowDefinition.ID = "supergrow";
            _superGrowDefinition.Name = "SuperGrow";
            _superGrowDefinition.Description = "A powerful growth enhancer combining the effects of PGR, Speed Grow, and Fertilizer. Apply to plants for increased yield, faster growth, and improved quality.";
            // This sets the Unity object name, which is separate from the item's display Name
            // above.
            _superGrowDefinition.name = "SuperGrow";

            // Icon: prefer our mod's SuperGrow icon, falling back to template's icon
            Sprite modIcon = SuperGrowAssets.GetIconSprite();
            // When the mod assets supply no sprite, the template's icon is used instead.
            _superGrowDefinition.Icon = modIcon ?? templateDef.Icon;

            // Material: tint the template's display material to match SuperGrow green
            if (templateDef.DisplayMaterial != null)
            {
                // The Material constructor makes a copy, so tinting it leaves the template's own
                // material unchanged.
                var tintedMat = new Material(templateDef.DisplayMaterial);
                tintedMat.color = new Color(0.3f, 0.9f, 0.3f, 1f);
                SetPrivateProperty(_superGrowDefinition, "DisplayMaterial", tintedMat);
            }

            // Apply values from preferences
            SetPrivateProperty(_superGrowDefinition, "QualityChange", SuperGrowSettings.QualityChange.Value);
            SetPrivateProperty(_superGrowDefinition, "YieldMultiplier", SuperGrowSettings.YieldMultiplier.Value);
            SetPrivateProperty(_superGrowDefinition, "InstantGrowth", SuperGrowSettings.InstantGrowth.Value);

            registry.AddToRegistry(_superGrowDefinition);
        }

        /// <summary>
        /// Tries the compiler-generated backing field first, then any writable property of that
        /// name, public or not. If neither exists it only logs a warning, and the member keeps its
        /// default value.
        /// </summary>
        private static void SetPrivateProperty(object obj, string propertyName, object value)
        {
            var type = obj.GetType();

            // Auto-implemented properties have compiler-generated backing fields named
            // <PropertyName>k__BackingField. Try the backing field first.
            var backingField = type.GetField($"<{propertyName}>k__BackingField",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (backingField != null)
            {
                backingField.SetValue(obj, value);
                return;
            }

            // Fallback: check for an explicit non-auto property that we can write to.
            var property = type.GetProperty(propertyName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            // A get-only property with no matching backing field arrives here with CanWrite false
            // and falls through to the warning.
            if (property != null && property.CanWrite)
            {
                property.SetValue(obj, value);
                return;
            }

            MelonLogger.Warning($"Could not set property {propertyName} on {type.Name}");
        }

    }
}
