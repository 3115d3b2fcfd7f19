/*
 * Re-skins a jar model's renderers: label renderers get the embedded label texture and lid
 * renderers get a purple tint. A renderer counts as a label or lid when its object name or any
 * shared material name contains that word, ignoring case. A renderer matching both is treated as a
 * label. Nothing changes when the label texture cannot be loaded.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace SuperGrow.Utils
{
    /// <summary>
    /// Centralized visuals/materials for the SuperGrow jar:
    /// - Apply SuperGrow label texture and lid tint to renderers by name
    /// </summary>
    internal static class SuperGrowVisuals
    {
        /// <summary>
        /// Colour components are in the 0–1 range; LidTint is written to every lid material's
        /// colour properties below.
        /// </summary>
        internal static readonly Color PourColor = new Color(0.4f, 0.2f, 0.6f, 1f); // purple-ish
        internal static readonly Color LidTint   = new Color(0.6f, 0.4f, 0.8f, 1f); // lighter purple

        /// <summary>
        /// Apply SuperGrow label texture + lid tint to a given renderer set.
        /// </summary>
        internal static void ApplySuperGrowMaterialsToRenderers(Renderer[] renderers)
        {
            if (renderers == null)
                return;

            Texture2D? labelTexture = SuperGrowAssets.GetLabelTexture();
            if (labelTexture == null)
            {
                MelonLogger.Warning("SuperGrow label texture is null, cannot apply");
                return;
            }

            try
            {
                foreach (var rend in renderers)
                {
                    if (rend == null)
                        continue;

                    // accept any renderer; labels only affect renderers whose
                    // name/material contain "label".

                    string goName = rend.name.ToLowerInvariant();
                    // The name is checked first, and shared material names are scanned only when
                    // it does not match; reading sharedMaterials does not create material copies.
                    bool nameHasLabel = goName.Contains("label");
                    if (!nameHasLabel)
                    {
                        foreach (var m in rend.sharedMaterials)
                        {
                            if (m != null && m.name.ToLowerInvariant().Contains("label"))
                            {
                                nameHasLabel = true;
                                break;
                            }
                        }
                    }

                    bool nameHasLid = goName.Contains("lid");
                    if (!nameHasLid)
                    {
                        foreach (var m in rend.sharedMaterials)
                        {
                            if (m != null && m.name.ToLowerInvariant().Contains("lid"))
                            {
                                nameHasLid = true;
                                break;
                            }
                        }
                    }

                    // A renderer matching both words takes only this branch, so its materials get
                    // the label texture and no lid tint.
                    if (nameHasLabel)
                    {
                        // replace main textures only on label renderers
                        var mats = rend.materials;
                        // mats holds per-renderer material instances taken from rend.materials, so
                        // these edits do not reach other objects that share the original material.
                        for (int i = 0; i < mats.Length; i++)
                        {
                            var mat = mats[i];
                            if (mat == null)
                                continue;

                            // The texture is set through mainTexture and also under _BaseMap and
                            // _MainTex when present, covering shaders that use either property
                            // name.
                            mat.mainTexture = labelTexture;
                            if (mat.HasProperty("_BaseMap"))
                                mat.SetTexture("_BaseMap", labelTexture);
                            if (mat.HasProperty("_MainTex"))
                                mat.SetTexture("_MainTex", labelTexture);
                        }

                        // Assigning the array back applies the edited instances to the renderer.
                        rend.materials = mats;
                    }
                    else if (nameHasLid)
                    {
                        // only tint actual lids, leave other properties untouched
                        var mats = rend.materials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            var mat = mats[i];
                            if (mat == null)
                                continue;

                            // The same pattern applies to colour: _BaseColor and _Color cover
                            // shaders that use either name.
                            mat.color = LidTint;
                            if (mat.HasProperty("_BaseColor"))
                                mat.SetColor("_BaseColor", LidTint);
                            if (mat.HasProperty("_Color"))
                                mat.SetColor("_Color", LidTint);
                        }

                        rend.materials = mats;
                    }
                }
            }
            catch (Exception ex)
            {
                // One exception stops processing of the remaining renderers, and unlike the asset
                // loader, every failure here is logged.
                MelonLogger.Error($"Failed to apply SuperGrow materials: {ex.Message}");
                MelonLogger.Error(ex.StackTrace);
            }
        }
        }
}
