using UnityEngine;

namespace VeltaVex;

// Declarative visuals: a part is a mesh under a named parent with chosen
// materials; a picture is a texture built from raw pixels.
internal static class Looks
{
    /// <summary>
    /// StripTextures clears only these names; a texture bound under any other property name stays
    /// in place.
    /// </summary>
    private static readonly string[] Textures =
    {
        "_MainTex", "_BaseMap", "_EmissionMap", "_EmissiveTex", "_GlowTex",
        "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailAlbedoMap",
        "_DetailNormalMap"
    };

    // mesh piece parented under a named transform, drawn with the given
    // material slot list; collider-free
    public static GameObject Part(Transform parent, string name, int layer, Mesh mesh,
        params Material[] looks)
    {
        GameObject part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer))
            { layer = layer };
        part.transform.SetParent(parent, false);
        part.GetComponent<MeshFilter>().sharedMesh = mesh;
        // Shared materials are assigned without per-renderer copies, and each entry draws the
        // submesh at the same index.
        part.GetComponent<MeshRenderer>().sharedMaterials = looks;
        return part;
    }

    public static Texture2D Picture(string name, int width, int height, Color[] pixels,
        bool mipmaps, TextureWrapMode wrap, FilterMode filter = FilterMode.Bilinear)
    {
        Texture2D pic = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps) { filterMode = filter };
        pic.SetPixels(pixels);
        // The pixels are uploaded only here, and the mip chain is rebuilt only when mipmaps is
        // true; pixels must hold exactly width × height entries.
        pic.Apply(mipmaps);
        if (name != null) pic.name = name;
        pic.wrapMode = wrap;
        return pic;
    }

    // remove every texture a material carries so it reads as a flat palette color
    public static void StripTextures(Material m)
    {
        foreach (string prop in Textures)
            if (m.HasProperty(prop)) m.SetTexture(prop, null);
        m.DisableKeyword("_NORMALMAP");
        m.DisableKeyword("_METALLICGLOSSMAP");
    }

    // remove every texture binding the material's shader declares, keeping
    // the one named binding if given
    public static void ClearTextures(Material m, string keep = null)
    {
        Shader shader = m.shader;

        // With keep left null, every texture property is cleared, since no property name equals
        // null.
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
            string prop = shader.GetPropertyName(i);
            if (prop != keep) m.SetTexture(prop, null);
        }
    }

    // make the material alpha blended over the scene (glass shelves): every
    // standard-shader spelling, so no particular shader build is required
    public static void Fade(Material m, int queue)
    {
        // _Mode is set only if the shader declares it; the blend, depth and keyword settings below
        // apply either way.
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        // Depth writes are off so surfaces behind the glass still draw.
        m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        m.SetOverrideTag("RenderType", "Transparent");
        m.renderQueue = queue;
    }

    // scale to saturated full brightness (lights, signs, beacons)
    public static Color Full(Color c)
    {
        // The 0.001 floor keeps black from dividing by zero, and black stays black. Example: (0.2,
        // 0.4, 0.1) becomes (0.5, 1, 0.25).
        c *= 1f / Mathf.Max(0.001f, c.maxColorComponent);
        c.a = 1f;
        return c;
    }

    // a tiny raw readback of a texture; the source texture is left untouched
    // (the read copy is its own)
    public static Color32[] ReadSmall(Texture picture, int n)
    {
        RenderTexture rt = RenderTexture.GetTemporary(n, n, 0, RenderTextureFormat.Default);
        RenderTexture prev = RenderTexture.active;
        try
        {
            // The blit scales the source to n × n, whatever its own size.
            Graphics.Blit(picture, rt);
            RenderTexture.active = rt;
            Texture2D small = new Texture2D(n, n, TextureFormat.RGBA32, false);
            small.ReadPixels(new Rect(0, 0, n, n), 0, 0);
            small.Apply(false);
            Color32[] pixels = small.GetPixels32();
            // The returned array is independent of this staging texture, so destroying it here
            // avoids a leak on every call.
            Object.Destroy(small);
            return pixels;
        }
        finally
        {
            // The previous target is restored before the pooled texture is released, so a released
            // texture is never left active.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }
}
