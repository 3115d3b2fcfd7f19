/*
 * Recolors a SuperGrow container's renderers. A renderer whose own name or shared material name
 * contains "label" gets the embedded label texture; otherwise, one matching "lid" gets a violet
 * tint. Matching ignores case, and label wins when a renderer matches both.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace SuperGrow.Utils
{
    internal static class SuperGrowVisuals
    {
        /// <summary>
        /// Colors use 0..1 channels; LidTint is a lighter violet than PourColor.
        /// </summary>
        internal static readonly Color PourColor = new Color(0.4f, 0.2f, 0.6f, 1f);
        internal static readonly Color LidTint = new Color(0.6f, 0.4f, 0.8f, 1f);

        internal static void ApplySuperGrowMaterialsToRenderers(Renderer[] renderers)
        {
            if (renderers == null) return;

            // Without the label texture nothing is changed, not even the lids.
            var labelTex = SuperGrowAssets.GetLabelTexture();
            if (labelTex == null)
            {
                MelonLogger.Warning("SuperGrow label texture is null, cannot apply");
                return;
            }

            try
            {
                foreach (var rend in renderers)
                {
                    if (rend == null) continue;

                    var rendName = rend.name.ToLowerInvariant();
                    var isLabel = rendName.Contains("label");
                    if (!isLabel)
                    {
                        // Shared materials are only read for their names here, so this check
                        // creates no material instances.
                        var mats = rend.sharedMaterials;
                        foreach (var m in mats)
                        {
                            if (m != null && m.name.ToLowerInvariant().Contains("label"))
                            {
                                isLabel = true;
                                break;
                            }
                        }
                    }

                    var isLid = rendName.Contains("lid");
                    if (!isLid)
                    {
                        var mats = rend.sharedMaterials;
                        foreach (var m in mats)
                        {
                            if (m != null && m.name.ToLowerInvariant().Contains("lid"))
                            {
                                isLid = true;
                                break;
                            }
                        }
                    }

                    if (isLabel)
                    {
                        // Reading materials yields per-renderer instances, so edits do not reach
                        // other objects using the same shared material; the array is assigned back
                        // so the changes apply.
                        var instMats = rend.materials;
                        for (int i = 0; i < instMats.Length; i++)
                        {
                            var mat = instMats[i];
                            if (mat == null) continue;
                            mat.mainTexture = labelTex;
                            // Sets both the _BaseMap and _MainTex texture properties when present,
                            // so the label shows with either naming.
                            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", labelTex);
                            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", labelTex);
                        }
                        rend.materials = instMats;
                    }
                    else if (isLid)
                    {
                        var instMats = rend.materials;
                        for (int i = 0; i < instMats.Length; i++)
                        {
                            var mat = instMats[i];
                            if (mat == null) continue;
                            mat.color = LidTint;
                            // The tint is written through mat.color and through each color
                            // property the shader exposes, mirroring the label branch.
                            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", LidTint);
                            if (mat.HasProperty("_Color")) mat.SetColor("_Color", LidTint);
                        }
                        rend.materials = instMats;
                    }
                }
            }
            catch (System.Exception ex)
            {
                MelonLogger.Error("Failed to apply SuperGrow materials: " + ex.Message);
                MelonLogger.Error(ex.StackTrace);
            }
        }
    }
}
