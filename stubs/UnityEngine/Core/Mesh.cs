// Stand-in for the Unity engine: Mesh (channels, submeshes, raw vertex/index buffers), GraphicsBuffer, mesh filters and renderers, LODs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a mesh's vertex channels in managed arrays and its indices in one list that submesh
    /// descriptors slice by start and count, so setters clone their input and drop the cached
    /// layout, and index edits repack every submesh and refresh its vertex range and bounds. Raw
    /// buffer calls go through a layout: channels are packed into bytes per stream in attribute
    /// order and format, and bytes written back are decoded into the same arrays. Filters and
    /// renderers hold meshes, materials and bounds on the CPU only. This MeshTopology has only
    /// Triangles, while Unity also has Quads, Lines, LineStrip and Points.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        private Vector3[] pos = new Vector3[0];
        private Vector3[] nrm = new Vector3[0];
        private Vector4[] tan = new Vector4[0];
        private Color[] col = new Color[0];
        private Vector2[][] uvs = new Vector2[8][];
        private List<int> idx = new List<int>();
        private List<SubMeshDescriptor> subs = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        private VertexAttributeDescriptor[] layout;
        private Bounds m_bounds;
        private bool readable = true;

        public Mesh() { }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => readable;
        public int vertexCount => pos.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        private bool CanRead(string what)
        {
            if (readable) return true;
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }
        private T[] Read<T>(T[] a, string what) => CanRead(what) ? (T[])a.Clone() : new T[0];
        private void Changed() => layout = null;

        public Vector3[] vertices { get => Read(pos, "vertices"); set { pos = (Vector3[])(value ?? new Vector3[0]).Clone(); Changed(); } }
        public Vector3[] normals { get => Read(nrm, "normals"); set { nrm = (Vector3[])(value ?? new Vector3[0]).Clone(); Changed(); } }
        public Vector4[] tangents { get => Read(tan, "tangents"); set { tan = (Vector4[])(value ?? new Vector4[0]).Clone(); Changed(); } }
        public Color[] colors { get => Read(col, "colors"); set { col = (Color[])(value ?? new Color[0]).Clone(); Changed(); } }
        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        private Vector2[] GetUV(int c) => Read(uvs[c] ?? new Vector2[0], "uv");
        private void SetUV(int c, Vector2[] v) { uvs[c] = v == null || v.Length == 0 ? null : (Vector2[])v.Clone(); Changed(); }

        public void GetVertices(List<Vector3> l) { l.Clear(); l.AddRange(vertices); }
        public void GetNormals(List<Vector3> l) { l.Clear(); l.AddRange(normals); }
        public void GetTangents(List<Vector4> l) { l.Clear(); l.AddRange(tangents); }
        public void GetColors(List<Color> l) { l.Clear(); l.AddRange(colors); }
        public void GetUVs(int channel, List<Vector2> l) { l.Clear(); l.AddRange(GetUV(channel)); }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetTangents(Vector4[] v) => tangents = v;
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetColors(Color[] v) => colors = v;
        public void SetUVs(int channel, List<Vector2> v) => SetUV(channel, v.ToArray());
        public void SetUVs(int channel, Vector2[] v) => SetUV(channel, v);

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount");
                while (subs.Count > value) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add(new SubMeshDescriptor(idx.Count, 0));
            }
        }
        public SubMeshDescriptor GetSubMesh(int index) => subs[index];
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be less than subMeshCount.");
            if (desc.indexStart < 0 || desc.indexStart + desc.indexCount > idx.Count) throw new ArgumentException("SubMesh index range is out of the index buffer bounds.");
            int lo = int.MaxValue, hi = -1;
            var b = new Bounds();
            for (int i = desc.indexStart; i < desc.indexStart + desc.indexCount; i++)
            {
                var v = idx[i] + desc.baseVertex;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
                if (v < pos.Length) { if (hi == v && lo == v) b = new Bounds(pos[v], Vector3.zero); else b.Encapsulate(pos[v]); }
            }
            desc.firstVertex = hi < 0 ? 0 : lo;
            desc.vertexCount = hi < 0 ? 0 : hi - lo + 1;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) desc.bounds = b;
            subs[index] = desc;
        }

        public int[] GetTriangles(int submesh) => GetIndices(submesh);
        public int[] GetIndices(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            if (!CanRead("indices")) return new int[0];
            var d = subs[submesh];
            var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++) r[i] = idx[d.indexStart + i] + d.baseVertex;
            return r;
        }
        public int[] triangles
        {
            get { var all = new List<int>(); for (int s = 0; s < subs.Count; s++) if (subs[s].topology == MeshTopology.Triangles) all.AddRange(GetIndices(s)); return all.ToArray(); }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            foreach (var i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= pos.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + pos.Length); return; }
            var parts = new List<int[]>();
            for (int s = 0; s < subs.Count; s++) parts.Add(s == submesh ? indices : idx.GetRange(subs[s].indexStart, subs[s].indexCount).ToArray());
            idx = new List<int>();
            for (int s = 0; s < subs.Count; s++)
            {
                var d = subs[s];
                var n = new SubMeshDescriptor(idx.Count, parts[s].Length, s == submesh ? topology : d.topology) { baseVertex = s == submesh ? baseVertex : d.baseVertex };
                idx.AddRange(parts[s]);
                subs[s] = n;
            }
            for (int s = 0; s < subs.Count; s++) SetSubMesh(s, subs[s]);
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>
        /// keepVertexLayout is ignored and the layout is always discarded, whereas Unity keeps the
        /// existing vertex attribute layout when it is true.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            pos = new Vector3[0]; nrm = new Vector3[0]; tan = new Vector4[0]; col = new Color[0]; uvs = new Vector2[8][];
            idx.Clear();
            subs = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            m_bounds = default;
            layout = null;
        }

        public void RecalculateBounds()
        {
            if (pos.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(pos[0], Vector3.zero);
            foreach (var p in pos) b.Encapsulate(p);
            m_bounds = b;
            for (int s = 0; s < subs.Count; s++) SetSubMesh(s, subs[s]);
        }

        public void RecalculateTangents()
        {
            int count = pos.Length;
            var uv0 = uvs[0];
            var t1 = new Vector3[count]; var t2 = new Vector3[count];
            if (uv0 != null && uv0.Length == count)
                for (int s = 0; s < subs.Count; s++)
                {
                    var t = GetIndices(s);
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int a = t[i], b = t[i + 1], c = t[i + 2];
                        Vector3 e1 = pos[b] - pos[a], e2 = pos[c] - pos[a];
                        Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                        var r = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(r) < 1e-12f) continue;
                        r = 1f / r;
                        var sd = (e1 * d2.y - e2 * d1.y) * r;
                        var td = (e2 * d1.x - e1 * d2.x) * r;
                        t1[a] += sd; t1[b] += sd; t1[c] += sd;
                        t2[a] += td; t2[b] += td; t2[c] += td;
                    }
                }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = i < nrm.Length ? nrm[i] : Vector3.up;
                var tg = (t1[i] - n * Vector3.Dot(n, t1[i])).normalized;
                if (tg.sqrMagnitude == 0) tg = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                result[i] = new Vector4(tg.x, tg.y, tg.z, Vector3.Dot(Vector3.Cross(n, tg), t2[i]) < 0 ? -1 : 1);
            }
            tangents = result;
        }

        // Raw buffers: every channel lives in the arrays above; a layout decides how they are packed into bytes.
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])Layout().Clone();
        private VertexAttributeDescriptor[] Layout()
        {
            if (layout != null) return layout;
            var l = new List<VertexAttributeDescriptor>();
            if (pos.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            if (nrm.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (tan.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (col.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int c = 0; c < 8; c++) if (uvs[c] != null) l.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + c, VertexAttributeFormat.Float32, 2));
            return layout = l.ToArray();
        }
        private VertexAttributeDescriptor[] Stream(int stream) => Layout().Where(d => d.stream == stream).OrderBy(d => d.attribute).ToArray();

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            pos = new Vector3[vertexCount];
            nrm = attributes.Any(a => a.attribute == VertexAttribute.Normal) ? new Vector3[vertexCount] : new Vector3[0];
            tan = attributes.Any(a => a.attribute == VertexAttribute.Tangent) ? new Vector4[vertexCount] : new Vector4[0];
            col = attributes.Any(a => a.attribute == VertexAttribute.Color) ? new Color[vertexCount] : new Color[0];
            for (int c = 0; c < 8; c++) uvs[c] = attributes.Any(a => a.attribute == VertexAttribute.TexCoord0 + c) ? new Vector2[vertexCount] : null;
            layout = (VertexAttributeDescriptor[])attributes.Clone();
        }

        /// <summary>
        /// Returns a new buffer filled with a snapshot of the stream's bytes, so later mesh edits
        /// and writes into the buffer never reach each other; Unity's buffer gives direct access to
        /// the mesh's own GPU vertex data.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer(GraphicsBuffer.Target.Vertex, vertexCount, Stream(index).Sum(d => d.Size)) { data = Encode(index) };
        /// <summary>
        /// This is also a byte snapshot of the whole index list in the current format, unlike
        /// Unity, which hands back the mesh's own GPU index buffer.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            var size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var data = new byte[idx.Count * size];
            for (int i = 0; i < idx.Count; i++)
                if (size == 2) BitConverter.TryWriteBytes(data.AsSpan(i * 2), (ushort)idx[i]);
                else BitConverter.TryWriteBytes(data.AsSpan(i * 4), idx[i]);
            return new GraphicsBuffer(GraphicsBuffer.Target.Index, idx.Count, size) { data = data };
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var bytes = Encode(stream);
            var src = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            var at = meshBufferStart * Unsafe.SizeOf<T>();
            if (at + src.Length > bytes.Length) throw new ArgumentException("Mesh vertex buffer is too small for the data");
            src.CopyTo(bytes.AsSpan(at));
            Decode(stream, bytes);
        }
        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            idx = new List<int>(new int[indexCount]);
        }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var src = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            var size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var first = meshBufferStart * Unsafe.SizeOf<T>() / size;
            for (int i = 0; i * size + size <= src.Length; i++)
            {
                if (first + i >= idx.Count) throw new ArgumentException("Mesh index buffer is too small for the data");
                idx[first + i] = size == 2 ? BitConverter.ToUInt16(src.Slice(i * 2)) : BitConverter.ToInt32(src.Slice(i * 4));
            }
        }

        private byte[] Encode(int stream)
        {
            var attrs = Stream(stream);
            var stride = attrs.Sum(d => d.Size);
            var bytes = new byte[stride * vertexCount];
            var f = new float[4];
            for (int v = 0, o = 0; v < vertexCount; v++)
                foreach (var d in attrs)
                {
                    Get(d.attribute, v, f);
                    for (int k = 0; k < d.dimension; k++) o += Write(bytes, o, d.format, k < 4 ? f[k] : 0);
                }
            return bytes;
        }
        private void Decode(int stream, byte[] bytes)
        {
            var attrs = Stream(stream);
            var f = new float[4];
            for (int v = 0, o = 0; v < vertexCount; v++)
                foreach (var d in attrs)
                {
                    Array.Clear(f);
                    for (int k = 0; k < d.dimension; k++) { var x = ReadValue(bytes, o, d.format, out var n); o += n; if (k < 4) f[k] = x; }
                    Set(d.attribute, v, f);
                }
        }
        private void Get(VertexAttribute a, int v, float[] f)
        {
            Array.Clear(f);
            switch (a)
            {
                case VertexAttribute.Position: if (v < pos.Length) { f[0] = pos[v].x; f[1] = pos[v].y; f[2] = pos[v].z; } break;
                case VertexAttribute.Normal: if (v < nrm.Length) { f[0] = nrm[v].x; f[1] = nrm[v].y; f[2] = nrm[v].z; } break;
                case VertexAttribute.Tangent: if (v < tan.Length) { f[0] = tan[v].x; f[1] = tan[v].y; f[2] = tan[v].z; f[3] = tan[v].w; } break;
                case VertexAttribute.Color: if (v < col.Length) { f[0] = col[v].r; f[1] = col[v].g; f[2] = col[v].b; f[3] = col[v].a; } break;
                default:
                    var c = a - VertexAttribute.TexCoord0;
                    if (c >= 0 && c < 8 && uvs[c] != null && v < uvs[c].Length) { f[0] = uvs[c][v].x; f[1] = uvs[c][v].y; }
                    break;
            }
        }
        private void Set(VertexAttribute a, int v, float[] f)
        {
            switch (a)
            {
                case VertexAttribute.Position: pos[v] = new Vector3(f[0], f[1], f[2]); break;
                case VertexAttribute.Normal: nrm[v] = new Vector3(f[0], f[1], f[2]); break;
                case VertexAttribute.Tangent: tan[v] = new Vector4(f[0], f[1], f[2], f[3]); break;
                case VertexAttribute.Color: col[v] = new Color(f[0], f[1], f[2], f[3]); break;
                default:
                    var c = a - VertexAttribute.TexCoord0;
                    if (c >= 0 && c < 8 && uvs[c] != null) uvs[c][v] = new Vector2(f[0], f[1]);
                    break;
            }
        }
        private static int Write(byte[] b, int o, VertexAttributeFormat fmt, float x)
        {
            var s = b.AsSpan(o);
            switch (fmt)
            {
                case VertexAttributeFormat.Float32: BitConverter.TryWriteBytes(s, x); return 4;
                case VertexAttributeFormat.Float16: BitConverter.TryWriteBytes(s, (Half)x); return 2;
                case VertexAttributeFormat.UNorm8: b[o] = (byte)Math.Round(Mathf.Clamp01(x) * 255); return 1;
                case VertexAttributeFormat.SNorm8: b[o] = (byte)(sbyte)Math.Round(Mathf.Clamp(x, -1, 1) * 127); return 1;
                case VertexAttributeFormat.UNorm16: BitConverter.TryWriteBytes(s, (ushort)Math.Round(Mathf.Clamp01(x) * 65535)); return 2;
                case VertexAttributeFormat.SNorm16: BitConverter.TryWriteBytes(s, (short)Math.Round(Mathf.Clamp(x, -1, 1) * 32767)); return 2;
                case VertexAttributeFormat.UInt8: b[o] = (byte)x; return 1;
                case VertexAttributeFormat.SInt8: b[o] = (byte)(sbyte)x; return 1;
                case VertexAttributeFormat.UInt16: BitConverter.TryWriteBytes(s, (ushort)x); return 2;
                case VertexAttributeFormat.SInt16: BitConverter.TryWriteBytes(s, (short)x); return 2;
                case VertexAttributeFormat.UInt32: BitConverter.TryWriteBytes(s, (uint)x); return 4;
                default: BitConverter.TryWriteBytes(s, (int)x); return 4;
            }
        }
        private static float ReadValue(byte[] b, int o, VertexAttributeFormat fmt, out int n)
        {
            var s = b.AsSpan(o);
            switch (fmt)
            {
                case VertexAttributeFormat.Float32: n = 4; return BitConverter.ToSingle(s);
                case VertexAttributeFormat.Float16: n = 2; return (float)BitConverter.ToHalf(s);
                case VertexAttributeFormat.UNorm8: n = 1; return b[o] / 255f;
                case VertexAttributeFormat.SNorm8: n = 1; return Math.Max((sbyte)b[o] / 127f, -1f);
                case VertexAttributeFormat.UNorm16: n = 2; return BitConverter.ToUInt16(s) / 65535f;
                case VertexAttributeFormat.SNorm16: n = 2; return Math.Max(BitConverter.ToInt16(s) / 32767f, -1f);
                case VertexAttributeFormat.UInt8: n = 1; return b[o];
                case VertexAttributeFormat.SInt8: n = 1; return (sbyte)b[o];
                case VertexAttributeFormat.UInt16: n = 2; return BitConverter.ToUInt16(s);
                case VertexAttributeFormat.SInt16: n = 2; return BitConverter.ToInt16(s);
                case VertexAttributeFormat.UInt32: n = 4; return BitConverter.ToUInt32(s);
                default: n = 4; return BitConverter.ToInt32(s);
            }
        }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        /// <summary>
        /// Only Vertex and Index exist here; Unity's Target is a flags enum with further usages
        /// such as Raw, Structured, CopySource and CopyDestination.
        /// </summary>
        public enum Target { Vertex = 1, Index = 2 }
        internal byte[] data;
        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => data != null;
        public GraphicsBuffer(Target target, int count, int stride) { this.target = target; this.count = count; this.stride = stride; data = new byte[count * stride]; }
        public void GetData(Array array)
        {
            var h = GCHandle.Alloc(array, GCHandleType.Pinned);
            try { Marshal.Copy(data, 0, h.AddrOfPinnedObject(), Math.Min(data.Length, Marshal.SizeOf(array.GetType().GetElementType()) * array.Length)); }
            finally { h.Free(); }
        }
        public void Release() => data = null;
        public void Dispose() => Release();
    }

    public sealed class MeshFilter : Component
    {
        [NotCopied] private bool m_ownMesh;
        private Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_ownMesh = false; } }
        /// <summary>
        /// With no mesh assigned this getter returns null, whereas Unity creates a new mesh,
        /// assigns it and returns it.
        /// </summary>
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !m_ownMesh) { m_mesh = Instantiate(m_mesh); m_mesh.name = sharedMesh.name.Replace("(Clone)", "") + " Instance"; m_ownMesh = true; }
                return m_mesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        private bool m_enabled = true;
        private Material[] m_materials = new Material[0];
        [NotCopied] private Material[] m_instances;
        private MaterialPropertyBlock m_block;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new[] { value }; else { m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; } }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set => sharedMaterial = value; }
        // Reading the renderer's own materials makes private copies once, as the engine does.
        public Material[] materials
        {
            get
            {
                if (m_instances == null || m_instances.Length != m_materials.Length || !m_instances.SequenceEqual(m_materials))
                {
                    m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    m_instances = (Material[])m_materials.Clone();
                }
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
        }
        /// <summary>
        /// Setting has no effect here or in MeshRenderer, and the base getter always gives empty
        /// bounds; in Unity, assigning localBounds keeps the value as custom bounds.
        /// </summary>
        public virtual Bounds localBounds { get => new Bounds(); set { } }
        public Bounds bounds => localBounds.Transformed(transform.localToWorldMatrix);
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.Clear(); if (m_block != null) properties.CopyFrom(m_block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_block = null; return; }
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds localBounds { get { var m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? m.bounds : new Bounds(); } set { } }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Bounds? m_local;
        public Mesh sharedMesh { get; set; }
        public override Bounds localBounds { get => m_local ?? (sharedMesh != null ? sharedMesh.bounds : new Bounds()); set => m_local = value; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_points = new Vector3[0];
        public void SetPosition(int index, Vector3 p) => m_points[index] = p;
        public Vector3 GetPosition(int index) => m_points[index];
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0;
        }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => m_lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
    }
}
