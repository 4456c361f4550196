// Stand-in for the Unity engine: textures that keep their pixels, render textures, Graphics.Blit, sprites, shaders and materials.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Rendering;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UnityEngine.ImageConversionModule")]

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RHalf = 15, RGHalf = 16, RFloat = 18, RGFloat = 19, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, EmissiveIsBlack = 4 }

    public class Texture : Object
    {
        internal Color[] px = new Color[0];
        internal int w, h;
        public virtual int width { get => w; set => throw new UnityException("Setting width is not supported."); }
        public virtual int height { get => h; set => throw new UnityException("Setting height is not supported."); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public virtual bool isReadable => false;

        internal Color Texel(int x, int y)
        {
            if (w == 0 || h == 0) return default;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return px[y * w + x];
        }
        internal Color Sample(float u, float v)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
            float tx = fx - x, ty = fy - y;
            var bottom = Color.LerpUnclamped(Texel(x, y), Texel(x + 1, y), tx);
            var top = Color.LerpUnclamped(Texel(x, y + 1), Texel(x + 1, y + 1), tx);
            return Color.LerpUnclamped(bottom, top, ty);
        }
    }

    public sealed class Texture2D : Texture
    {
        internal bool readable = true;
        public TextureFormat format { get; private set; }
        public override bool isReadable => readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        private void Allocate(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative");
            w = width; h = height;
            px = new Color[w * h];
            if (!HasAlpha) for (int i = 0; i < px.Length; i++) px[i].a = 1;
        }
        /// <summary>
        /// RGB565 and the half and float formats are not quantized by Store, so they read back at
        /// full float precision, unlike Unity, where RGB565 keeps only 5 or 6 bits per channel.
        /// </summary>
        private bool HasAlpha => format is not (TextureFormat.RGB24 or TextureFormat.RGB565 or TextureFormat.DXT1 or TextureFormat.R16 or TextureFormat.R8 or TextureFormat.RHalf or TextureFormat.RGHalf or TextureFormat.RFloat or TextureFormat.RGFloat);
        private bool Bytes => format is TextureFormat.RGB24 or TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 or TextureFormat.Alpha8 or TextureFormat.R8 or TextureFormat.DXT1 or TextureFormat.DXT5;
        // Stored as the format would hold it: eight-bit channels are rounded and a format without alpha reads back opaque.
        private Color Store(Color c)
        {
            if (Bytes) c = (Color32)c;
            if (!HasAlpha) c.a = 1;
            return c;
        }
        private void CheckReadable()
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        private static Texture2D white, black;
        public static Texture2D whiteTexture => white ??= Filled("UnityWhite", Color.white);
        private static Texture2D Filled(string n, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < t.px.Length; i++) t.px[i] = c;
            return t;
        }

        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v); }
        public Color[] GetPixels() { CheckReadable(); return (Color[])px.Clone(); }
        /// <summary>
        /// No mip levels are kept here, so miplevel is ignored and the full-size array returns; the
        /// same holds for GetPixels32(miplevel) and SetPixels(colors, miplevel). Unity uses that
        /// mip's smaller size.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(px, (y + j) * w + x, r, j * blockWidth, blockWidth);
            return r;
        }
        public Color32[] GetPixels32() { CheckReadable(); return px.Select(c => (Color32)c).ToArray(); }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("Texture rectangle is out of bounds");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) px[(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels(colors?.Select(c => (Color)c).ToArray());
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) readable = false; }
        public bool Reinitialize(int width, int height) { Allocate(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; Allocate(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        // Copies from the active render texture; y runs up from the bottom like everywhere in the engine.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    // With no active render texture, or outside its area, the pixel reads as
                    // black; Unity reads from the screen when RenderTexture.active is null.
                    var c = rt != null && sx >= 0 && sy >= 0 && sx < rt.w && sy < rt.h ? rt.px[sy * rt.w + sx] : Color.black;
                    px[dy * w + dx] = Store(c);
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        private bool created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height; this.depth = depth; this.format = format;
            px = new Color[w * h];
        }
        /// <summary>
        /// Each call makes a new texture with cleared pixels; Unity reuses pooled temporary
        /// textures, so there a buffer's old contents may carry over.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); DestroyImmediate(temp); } }
        public bool Create() => created = true;
        public void Release() { created = false; Array.Clear(px); }
    }

    public static class Graphics
    {
        // Scales the source into the destination; with no renderer here, materials and the screen are not drawn.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            // Sampling is always bilinear through Texture.Sample, with the source's wrap mode; a
            // Point filterMode on the source is ignored, unlike Unity, which then samples the
            // nearest texel.
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.px[y * dest.w + x] = source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default, bool generateFallbackPhysicsShape = false)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height || pixelsPerUnit <= 0)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            var p = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            return new Sprite
            {
                texture = texture, rect = rect, pivot = p, pixelsPerUnit = pixelsPerUnit, border = border,
                bounds = new Bounds(new Vector3((rect.width / 2 - p.x) / pixelsPerUnit, (rect.height / 2 - p.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f))
            };
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        internal readonly List<(string name, ShaderPropertyType type, object value)> props = new List<(string, ShaderPropertyType, object)>();
        public int renderQueue { get; private set; }

        static Shader()
        {
            Create("Standard", 2000, "_Color:Color=1,1,1,1", "_MainTex:Texture", "_Cutoff:Range=0.5", "_Glossiness:Range=0.5", "_GlossMapScale:Range=1",
                "_SmoothnessTextureChannel:Float=0", "_Metallic:Range=0", "_MetallicGlossMap:Texture", "_SpecularHighlights:Float=1", "_GlossyReflections:Float=1",
                "_BumpScale:Float=1", "_BumpMap:Texture", "_Parallax:Range=0.02", "_ParallaxMap:Texture", "_OcclusionStrength:Range=1", "_OcclusionMap:Texture",
                "_EmissionColor:Color=0,0,0,1", "_EmissionMap:Texture", "_DetailMask:Texture", "_DetailAlbedoMap:Texture", "_DetailNormalMapScale:Float=1",
                "_DetailNormalMap:Texture", "_UVSec:Float=0", "_Mode:Float=0", "_SrcBlend:Float=1", "_DstBlend:Float=0", "_ZWrite:Float=1");
            Create("Hidden/Internal-Colored", 2000, "_Color:Color=1,1,1,1", "_SrcBlend:Int=5", "_DstBlend:Int=10", "_SrcAlphaBlend:Int=1", "_DstAlphaBlend:Int=10",
                "_ZWrite:Int=1", "_ZTest:Int=4", "_Cull:Int=0", "_ZBias:Float=0");
        }

        // Host side: declares a shader that Shader.Find will return. Each property reads "name:Type" or "name:Type=default",
        // Type being a ShaderPropertyType name and default a number or comma-separated numbers.
        public static Shader Create(string name, int renderQueue, params string[] properties)
        {
            var s = new Shader { name = name, renderQueue = renderQueue };
            foreach (var p in properties)
            {
                var parts = p.Split(':', '=');
                var type = (ShaderPropertyType)Enum.Parse(typeof(ShaderPropertyType), parts[1]);
                var nums = parts.Length > 2 ? parts[2].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray() : new float[0];
                object value = type switch
                {
                    ShaderPropertyType.Color => nums.Length >= 3 ? new Color(nums[0], nums[1], nums[2], nums.Length > 3 ? nums[3] : 1) : Color.white,
                    ShaderPropertyType.Vector => nums.Length >= 4 ? new Vector4(nums[0], nums[1], nums[2], nums[3]) : Vector4.zero,
                    ShaderPropertyType.Texture => null,
                    _ => nums.Length > 0 ? nums[0] : 0f
                };
                s.props.Add((parts[0], type, value));
            }
            shaders[name] = s;
            return s;
        }

        /// <summary>
        /// Only names declared through Create are found; others give null, whereas Unity finds any
        /// shader included in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && shaders.TryGetValue(name, out var s) ? s : null;
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name, out var id)) return id;
                idNames.Add(name);
                return ids[name] = idNames.Count;
            }
        }
        internal static string IdToName(int id) { lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : null; }
        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int propertyIndex) => props[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => props[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => props.FindIndex(p => p.name == propertyName);
        internal object Default(string n) { var i = FindPropertyIndex(n); return i < 0 ? null : props[i].value; }
    }

    // Named values as a material or a property block holds them.
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        internal void CopyFrom(MaterialPropertyBlock o) { foreach (var kv in o.values) values[kv.Key] = kv.Value; }
        internal static string N(int id) => Shader.IdToName(id) ?? "#" + id;
        internal virtual object Fallback(string n) => null;
        internal T Get<T>(string n) => values.TryGetValue(n, out var v) && v is T t ? t : Fallback(n) is T d ? d : default;

        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => values[N(nameID)] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => values[N(nameID)] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetInt(int nameID, int value) => values[N(nameID)] = (float)value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => values[N(nameID)] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => values[N(nameID)] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public Color GetColor(int nameID) => Get<Color>(N(nameID));
        public float GetFloat(string name) => Get<float>(name);
        public float GetFloat(int nameID) => Get<float>(N(nameID));
        public int GetInt(string name) => (int)Get<float>(name);
        public int GetInt(int nameID) => (int)Get<float>(N(nameID));
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public Vector4 GetVector(int nameID) => Get<Vector4>(N(nameID));
        public Texture GetTexture(string name) => Get<Texture>(name);
        public Texture GetTexture(int nameID) => Get<Texture>(N(nameID));
    }

    public class Material : Object
    {
        private readonly MaterialPropertyBlock block = new Fallbacks();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private int queue = -1;
        private Shader m_shader;

        private sealed class Fallbacks : MaterialPropertyBlock
        {
            internal Material owner;
            internal override object Fallback(string n) => n.EndsWith("_ST") ? new Vector4(1, 1, 0, 0) : owner?.m_shader?.Default(n);
        }

        public Material(Shader shader) { m_shader = shader; ((Fallbacks)block).owner = this; }
        public Material(Material source) : this(source.m_shader)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get => queue >= 0 ? queue : m_shader != null ? m_shader.renderQueue : 2000; set => queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); foreach (var k in value ?? new string[0]) keywords.Add(k); } }

        public bool HasProperty(string name) => m_shader != null && m_shader.FindPropertyIndex(name) >= 0;
        public bool HasProperty(int nameID) => HasProperty(MaterialPropertyBlock.N(nameID));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            block.Clear();
            block.CopyFrom(mat.block);
            shaderKeywords = mat.shaderKeywords;
        }

        public void SetColor(string name, Color value) => block.SetColor(name, value);
        public void SetColor(int nameID, Color value) => block.SetColor(nameID, value);
        public Color GetColor(string name) => block.GetColor(name);
        public Color GetColor(int nameID) => block.GetColor(nameID);
        public void SetFloat(string name, float value) => block.SetFloat(name, value);
        public void SetFloat(int nameID, float value) => block.SetFloat(nameID, value);
        public float GetFloat(string name) => block.GetFloat(name);
        public float GetFloat(int nameID) => block.GetFloat(nameID);
        public void SetInt(string name, int value) => block.SetInt(name, value);
        public void SetInt(int nameID, int value) => block.SetInt(nameID, value);
        public int GetInt(string name) => block.GetInt(name);
        public int GetInt(int nameID) => block.GetInt(nameID);
        public void SetVector(string name, Vector4 value) => block.SetVector(name, value);
        public void SetVector(int nameID, Vector4 value) => block.SetVector(nameID, value);
        public Vector4 GetVector(string name) => block.GetVector(name);
        public Vector4 GetVector(int nameID) => block.GetVector(nameID);
        public void SetTexture(string name, Texture value) => block.SetTexture(name, value);
        public void SetTexture(int nameID, Texture value) => block.SetTexture(nameID, value);
        public Texture GetTexture(string name) => block.GetTexture(name);
        public Texture GetTexture(int nameID) => block.GetTexture(nameID);
        public void SetTextureScale(string name, Vector2 value) { var st = block.GetVector(name + "_ST"); block.SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureOffset(string name, Vector2 value) { var st = block.GetVector(name + "_ST"); block.SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }
    }
}
