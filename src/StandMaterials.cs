/*
 * Builds and caches replacement materials and swaps them onto renderers. OnStandardShader copies a
 * "Standard"-shader material found by StandardMaterial, then carries over the source's colour,
 * main texture and normal map. Plain derives a flat-coloured material from a renderer on another
 * prefab. HoldStill gives each renderer copies of its materials with certain motion-related float
 * properties set to zero. Each method has its own static cache, and no call order is needed. A
 * missing template makes OnStandardShader and Plain return null without caching anything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;

namespace QUAVEVIO
{
    internal static class StandMaterials
    {
        /// <summary>
        /// Searches the prefab's mesh renderers, including inactive ones, and returns the first
        /// shared material whose shader name is exactly "Standard", or null. The result is the
        /// shared asset, so OnStandardShader copies it before editing it.
        /// </summary>
        public static Material StandardMaterial()
        {
            var core = Stand.Prefab("SurtlingCore");
            if (core != null)
            {
                foreach (var r in core.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r.sharedMaterial != null && r.sharedMaterial.shader != null && r.sharedMaterial.shader.name == "Standard")
                    {
                        return r.sharedMaterial;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Keyed by source material. A cached copy that Unity has destroyed compares equal to null,
        /// so it gets rebuilt.
        /// </summary>
        private static readonly Dictionary<Material, Material> StandardCopies =
            new Dictionary<Material, Material>();

        public static Material OnStandardShader(Material source)
        {
            if (StandardCopies.TryGetValue(source, out var copy) && copy != null)
            {
                return copy;
            }
            // When no template is found, nothing is cached, so a later call tries again.
            var casing = StandardMaterial();
            if (casing == null)
            {
                return null;
            }
            copy = new Material(casing);
            copy.name = "quavevio_moved_" + source.name;
            VeltaVex.Looks.ClearTextures(copy);
            // Alpha is forced to 1, so a source colour of (0.5, 0.2, 0.1, 0.3) becomes (0.5, 0.2,
            // 0.1, 1). A source without _Color gives white.
            var colour = source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white;
            copy.SetColor("_Color", new Color(colour.r, colour.g, colour.b, 1f));
            // Emission, metallic and gloss are fixed whatever the source had, giving a dull, unlit
            // surface.
            copy.SetColor("_EmissionColor", Color.black);
            copy.DisableKeyword("_EMISSION");
            copy.DisableKeyword("_METALLICGLOSSMAP");
            copy.SetFloat("_Metallic", 0f);
            copy.SetFloat("_Glossiness", 0.1f);
            if (source.HasProperty("_MainTex") && source.GetTexture("_MainTex") != null)
            {
                copy.SetTexture("_MainTex", source.GetTexture("_MainTex"));
            }
            // The _NORMALMAP keyword is set both ways so that it always matches whether a bump
            // texture was copied, whatever the template had enabled.
            if (source.HasProperty("_BumpMap") && source.GetTexture("_BumpMap") != null)
            {
                copy.SetTexture("_BumpMap", source.GetTexture("_BumpMap"));
                copy.EnableKeyword("_NORMALMAP");
            }
            else
            {
                copy.DisableKeyword("_NORMALMAP");
            }
            QUAVEVIOPlugin.Log.LogInfo("look: " + source.name + " moved from " + source.shader.name
                + " to " + copy.shader.name);
            StandardCopies[source] = copy;
            return copy;
        }

        private static readonly Dictionary<string, Material> Plains =
            new Dictionary<string, Material>();

        /// <summary>
        /// The key is hex RGB plus gloss to two decimals, so colour (1, 0.5, 0) with gloss 0.25
        /// gives "FF8000" + "0.25". Colours that differ only in alpha, or glosses that round alike,
        /// share a material.
        /// </summary>
        public static Material Plain(Color colour, float gloss, bool keep = true)
        {
            var key = ColorUtility.ToHtmlStringRGB(colour) + gloss.ToString("0.00");
            // With keep false, the cache is neither read nor written, and each call returns a new
            // material that belongs to the caller.
            if (keep && Plains.TryGetValue(key, out var material) && material != null)
            {
                return material;
            }
            // The template comes from the child "New" of "wood_beam_1". If any link in that chain
            // is missing, the result is null.
            var body = Stand.Prefab("wood_beam_1");
            var wood = body != null ? body.transform.Find("New") : null;
            var renderer = wood != null ? wood.GetComponent<MeshRenderer>() : null;
            if (renderer == null || renderer.sharedMaterial == null)
            {
                return null;
            }
            material = new Material(renderer.sharedMaterial);
            material.name = "quavevio_plain_" + key;
            var shader = material.shader;
            VeltaVex.Looks.ClearTextures(material, "_NoiseTex");
            // Each property is set only if the shader has it, since the template's shader is not
            // checked.
            if (material.HasProperty("_MainTex"))
            {
                // A white main texture leaves _Color alone to decide the tint.
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", new Color(colour.r, colour.g, colour.b, 1f));
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }
            foreach (var metallic in new[] { "_Metallic", "_MetallicAlphaGloss" })
            {
                if (material.HasProperty(metallic))
                {
                    material.SetFloat(metallic, 0f);
                }
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", gloss);
            }
            // Uncached materials return before the log line, so only cached ones are logged.
            if (!keep)
            {
                return material;
            }
            QUAVEVIOPlugin.Log.LogInfo("top: plain " + key + " made on " + shader.name);
            Plains[key] = material;
            return material;
        }

        /// <summary>
        /// Keyed by the original material's instance ID, so every renderer sharing a material gets
        /// the same still copy.
        /// </summary>
        private static readonly Dictionary<int, Material> StillLooks =
            new Dictionary<int, Material>();

        public static void HoldStill(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so edits take effect only through
                // the assignment back at the end.
                var materials = r.sharedMaterials;
                var changed = false;
                for (var k = 0; k < materials.Length; k++)
                {
                    var material = materials[k];
                    if (material == null || material.shader == null)
                    {
                        continue;
                    }
                    var id = material.GetInstanceID();
                    if (!StillLooks.TryGetValue(id, out var still) || still == null)
                    {
                        still = new Material(material);
                        still.name = "quavevio_still_" + material.name;
                        var shader = still.shader;
                        var zeroed = new StringBuilder();
                        var named = new StringBuilder();
                        // Only Float and Range properties are zeroed, and only those whose
                        // lower-cased name contains push, sway, ripple, wind or valuenoise. For
                        // example, "_WindStrength" becomes "_windstrength", which contains "wind",
                        // so it is set to 0.
                        for (var p = 0; p < shader.GetPropertyCount(); p++)
                        {
                            var name = shader.GetPropertyName(p);
                            var propertyType = shader.GetPropertyType(p);
                            named.Append(name).Append(' ');
                            if (propertyType != UnityEngine.Rendering.ShaderPropertyType.Float
                                && propertyType != UnityEngine.Rendering.ShaderPropertyType.Range)
                            {
                                continue;
                            }
                            var lower = name.ToLowerInvariant();
                            if (!(lower.Contains("push") || lower.Contains("sway") || lower.Contains("ripple")
                                || lower.Contains("wind") || lower.Contains("valuenoise")))
                            {
                                continue;
                            }
                            still.SetFloat(name, 0f);
                            zeroed.Append(name).Append(' ');
                        }
                        // The copy is cached and swapped in even when nothing was zeroed. The log
                        // then says "nothing found" and lists every property name to show what the
                        // shader offers.
                        StillLooks[material.GetInstanceID()] = still;
                        QUAVEVIOPlugin.Log.LogInfo("look: " + material.name + " (" + shader.name
                            + ") held still by zeroing: " + (zeroed.Length > 0
                                ? zeroed.ToString() : "nothing found")
                            + "| it has: " + named);
                    }
                    if (still != material)
                    {
                        materials[k] = still;
                        changed = true;
                    }
                }
                // The array is written back only when a slot was replaced.
                if (changed)
                {
                    r.sharedMaterials = materials;
                }
            }
        }
    }
}
