/*
 * Cuts a mesh by a horizontal plane and keeps the upper side, caching each result. Above turns the
 * height, given in the transform's parent space, into a plane in the mesh's own space and checks
 * the cache. If the mesh cannot be read on the processor, Readable makes a temporary copy of it.
 * Keep gives each corner a signed distance, keeps triangles that lie wholly above, and clips
 * triangles that cross by way of Edge and Corners.Between. It then renumbers the used corners into
 * a new mesh, and Above destroys the temporary copy once the cut is done.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUAVEVIO;

/// <summary>
///   Cuts a mesh across at a given height and keeps everything above it. The cut is done once per mesh, placement and
///     height, and reused.
/// </summary>
internal static class MeshCut
{
    private static readonly Dictionary<string, Mesh> Done = new Dictionary<string, Mesh>();

    /// <summary>
    ///   The part of this mesh that lies above the given height once it is placed by the given transform, as another mesh
    ///     in the model's own space. It is null when nothing of this mesh is on that side or the cut failed.
    /// </summary>
    public static Mesh Above(Mesh source, Transform placed, float height)
    {
        if (source == null || placed == null)
        {
            return null;
        }

        // Only the local position, rotation and scale are used. A mesh point v ends up at height
        // localPosition.y + dot(normal, v), so the cut is dot(normal, v) >= surface. For example,
        // at y 2 with no rotation or scale and height 3, this keeps corners with v.y >= 1.
        var normal = Vector3.Scale(placed.localScale, Quaternion.Inverse(placed.localRotation) * Vector3.up);
        var surface = height - placed.localPosition.y;
        // The round-trip format keeps floats that differ only slightly under separate keys. The
        // instance id separates meshes that share a name.
        var key = source.GetInstanceID() + "|" + normal.ToString("R") + "|" + surface.ToString("R");
        if (Done.TryGetValue(key, out var already))
        {
            return already;
        }

        // A null is stored before any work, so a cut that throws or cannot be read stays cached as
        // null and is not tried again.
        Done[key] = null;

        Mesh read = null;
        try
        {
            read = source.isReadable ? source : Readable(source);
            if (read == null)
            {
                return null;
            }

            var cut = Keep(read, normal, surface);
            if (cut != null)
            {
                cut.name = source.name + "_quavevio_cut";
                QUAVEVIOPlugin.Log.LogInfo("cut: " + source.name + (source.isReadable ? "" : " (copied back from the graphics card)") + " from " + read.vertexCount + " corners to " +
                                      cut.vertexCount + ", now " + cut.bounds.size.ToString("0.000") + " in its own space");
            }

            // The result is cached even when Keep returns null, so a mesh with nothing above the
            // plane is not cut a second time.
            return Done[key] = cut;
        }
        catch (Exception error)
        {
            QUAVEVIOPlugin.Log.LogWarning("cut: could not cut " + source.name + ", " + error);
            return null;
        }
        finally
        {
            // Only the temporary copy from Readable is destroyed, never the caller's mesh. Keep
            // builds the cut from fresh lists, so the cut does not depend on that copy.
            if (read != null && read != source)
            {
                UnityEngine.Object.Destroy(read);
            }
        }
    }

    /// <summary>
    ///   A copy of a mesh whose data can be read on the processor, filled from the mesh's graphics buffers: vertex and index
    ///     data arrive raw, so the channels, the indexing width and the submeshes are carried across separately.
    /// </summary>
    internal static Mesh Readable(Mesh source)
    {
        var copy = new Mesh();
        copy.indexFormat = source.indexFormat;

        // The vertex layout is copied first, so each stream in the copy has the same stride as the
        // raw bytes put into it.
        var attributes = source.GetVertexAttributes();
        copy.SetVertexBufferParams(source.vertexCount, attributes);

        var carried = new HashSet<int>();
        foreach (var attribute in attributes)
        {
            // Several attributes can share one stream, so each stream is copied only once.
            if (!carried.Add(attribute.stream))
            {
                continue;
            }

            var buffer = source.GetVertexBuffer(attribute.stream);
            try
            {
                var size = buffer.stride * buffer.count;
                var bytes = new byte[size];
                buffer.GetData(bytes);
                copy.SetVertexBufferData(bytes, 0, 0, size, attribute.stream, 0);
            }
            finally
            {
                // The buffer handle is released even when reading it fails.
                buffer.Release();
            }
        }

        var triangles = source.GetIndexBuffer();
        try
        {
            var size = triangles.stride * triangles.count;
            var bytes = new byte[size];
            triangles.GetData(bytes);
            // The index format matches the source, so the index stride and the raw byte count
            // agree.
            copy.SetIndexBufferParams(triangles.count, source.indexFormat);
            copy.SetIndexBufferData(bytes, 0, 0, size, 0);
        }
        finally
        {
            triangles.Release();
        }

        copy.subMeshCount = source.subMeshCount;
        for (var submesh = 0; submesh < source.subMeshCount; submesh++)
        {
            // The submesh ranges are bounds into the shared index buffer, not copies of it, so they are asked for as they stand
            copy.SetSubMesh(submesh, source.GetSubMesh(submesh), MeshUpdateFlags.DontRecalculateBounds);
        }

        // Bounds are worked out once, here, because each submesh was set with
        // DontRecalculateBounds.
        copy.RecalculateBounds();
        return copy;
    }

    /// <summary>
    /// Parallel per-corner lists. A Has flag says whether that attribute list is kept in step with
    /// Position, and the flags must be set before Between is called.
    /// </summary>
    private class Corners
    {
        public readonly List<Color> Colour = new List<Color>();
        public readonly List<Vector3> Normal = new List<Vector3>();
        public readonly List<Vector3> Position = new List<Vector3>();
        public readonly List<Vector4> Tangent = new List<Vector4>();
        public readonly List<Vector2> Uv = new List<Vector2>();

        public bool HasNormal;
        public bool HasTangent;
        public bool HasUv;
        public bool HasColour;

        /// <summary>
        /// Appends a corner at fraction t from a to b and returns its index. For t = 0.25 the
        /// position is a + 0.25(b - a). Normals and tangent directions are normalised again after
        /// blending, and the tangent's w sign is taken from a.
        /// </summary>
        public int Between(int a, int b, float t)
        {
            Position.Add(Vector3.Lerp(Position[a], Position[b], t));
            if (HasNormal)
            {
                Normal.Add(Vector3.Lerp(Normal[a], Normal[b], t).normalized);
            }

            if (HasTangent)
            {
                var tangent = Vector4.Lerp(Tangent[a], Tangent[b], t);
                var direction = new Vector3(tangent.x, tangent.y, tangent.z).normalized;
                Tangent.Add(new Vector4(direction.x, direction.y, direction.z, Tangent[a].w));
            }

            if (HasUv)
            {
                Uv.Add(Vector2.Lerp(Uv[a], Uv[b], t));
            }

            if (HasColour)
            {
                Colour.Add(Color.Lerp(Colour[a], Colour[b], t));
            }

            return Position.Count - 1;
        }
    }

    /// <summary>
    ///   Keeps the triangles on the upper side of a plane in the mesh's own space, splitting those that cross it. Normals,
    ///     tangents, textures and colours are interpolated along with the positions. A corner lying on the plane itself is
    ///     taken as above it.
    /// </summary>
    /// <param name="axis">The direction that marks height, with the level where the cut lies.</param>
    private static Mesh Keep(Mesh mesh, Vector3 axis, float level)
    {
        var count = mesh.vertexCount;
        var source = new Corners();
        mesh.GetVertices(source.Position);

        var normals = new List<Vector3>();
        mesh.GetNormals(normals);
        var tangents = new List<Vector4>();
        mesh.GetTangents(tangents);
        var uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        var colours = new List<Color>();
        mesh.GetColors(colours);
        // An attribute is carried only when it has exactly one value per corner, and is dropped
        // otherwise.
        source.HasNormal = normals.Count == count;
        if (source.HasNormal)
        {
            source.Normal.AddRange(normals);
        }

        source.HasTangent = tangents.Count == count;
        if (source.HasTangent)
        {
            source.Tangent.AddRange(tangents);
        }

        source.HasUv = uvs.Count == count;
        if (source.HasUv)
        {
            source.Uv.AddRange(uvs);
        }

        source.HasColour = colours.Count == count;
        if (source.HasColour)
        {
            source.Colour.AddRange(colours);
        }

        var side = new float[count];
        for (var corner = 0; corner < count; corner++)
        {
            // This is a signed distance scaled by the axis length. Only its sign and the ratio in
            // Edge are used, so the scale does not matter.
            side[corner] = Vector3.Dot(axis, source.Position[corner]) - level;
        }

        var submeshes = new List<int>[mesh.subMeshCount];
        var poly = new List<int>(4);
        for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
        {
            submeshes[submesh] = new List<int>();
            var triangles = mesh.GetTriangles(submesh);
            // Checking third + 2 skips a trailing, incomplete triple.
            for (var third = 0; third + 2 < triangles.Length; third += 3)
            {
                var p = triangles[third];
                var q = triangles[third + 1];
                var r = triangles[third + 2];

                // A value of zero counts as above, so a corner lying on the plane is kept.
                var ip = side[p] >= 0;
                var iq = side[q] >= 0;
                var ir = side[r] >= 0;

                if (ip && iq && ir)
                {
                    submeshes[submesh].Add(p);
                    submeshes[submesh].Add(q);
                    submeshes[submesh].Add(r);
                }
                else if (ip || iq || ir)
                {
                    // Walking p to q, q to r and r to p keeps the winding order. With only p
                    // above, poly is p, the p-q point and the r-p point, which is one triangle.
                    // With p and q above, poly is p, q, the q-r point and the r-p point, which is
                    // a quad fanned into two triangles. Each crossing edge gets its own new
                    // corner.
                    poly.Clear();
                    Edge(source, side, p, q, poly);
                    Edge(source, side, q, r, poly);
                    Edge(source, side, r, p, poly);
                    for (var corner = 1; corner + 1 < poly.Count; corner++)
                    {
                        submeshes[submesh].Add(poly[0]);
                        submeshes[submesh].Add(poly[corner]);
                        submeshes[submesh].Add(poly[corner + 1]);
                    }
                }
            }
        }

        // Corners are renumbered in the order they are first used. Corners no triangle uses are
        // dropped, and a corner shared between submeshes is added once.
        var map = new Dictionary<int, int>();
        var build = new Corners {HasNormal = source.HasNormal, HasTangent = source.HasTangent, HasUv = source.HasUv, HasColour = source.HasColour};
        foreach (var submesh in submeshes)
        {
            for (var third = 0; third < submesh.Count; third++)
            {
                var old = submesh[third];
                if (!map.TryGetValue(old, out var corner))
                {
                    corner = build.Position.Count;
                    map[old] = corner;
                    build.Position.Add(source.Position[old]);
                    if (source.HasNormal)
                    {
                        build.Normal.Add(source.Normal[old]);
                    }

                    if (source.HasTangent)
                    {
                        build.Tangent.Add(source.Tangent[old]);
                    }

                    if (source.HasUv)
                    {
                        build.Uv.Add(source.Uv[old]);
                    }

                    if (source.HasColour)
                    {
                        build.Colour.Add(source.Colour[old]);
                    }
                }

                // The index list is rewritten in place, so it now points into build rather than
                // source.
                submesh[third] = corner;
            }
        }

        if (build.Position.Count == 0)
        {
            QUAVEVIOPlugin.Log.LogWarning("cut: nothing of " + mesh.name + " is on the wanted side");
            return null;
        }

        var cut = new Mesh();
        // 16-bit indices reach only 65535, so larger meshes switch to 32-bit.
        cut.indexFormat = build.Position.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        cut.SetVertices(build.Position);
        if (build.HasNormal)
        {
            cut.SetNormals(build.Normal);
        }

        if (build.HasTangent)
        {
            cut.SetTangents(build.Tangent);
        }

        if (build.HasUv)
        {
            cut.SetUVs(0, build.Uv);
        }

        if (build.HasColour)
        {
            cut.SetColors(build.Colour);
        }

        // Every submesh is kept, including empty ones, so submesh indices match the source.
        cut.subMeshCount = submeshes.Length;
        for (var submesh = 0; submesh < submeshes.Length; submesh++)
        {
            cut.SetTriangles(submeshes[submesh], submesh);
        }

        cut.RecalculateBounds();
        return cut;
    }

    /// <summary>
    /// Adds from when it is above, then the crossing point when the ends differ in side. The to end
    /// is added by the next edge. For sides 2 and -1, t = 2 / 3. The ends have opposite signs, so
    /// the divisor is never zero.
    /// </summary>
    private static void Edge(Corners c, float[] side, int from, int to, List<int> poly)
    {
        var head = side[from] >= 0;
        var tail = side[to] >= 0;
        if (head)
        {
            poly.Add(from);
        }

        if (head != tail)
        {
            var t = side[from] / (side[from] - side[to]);
            poly.Add(c.Between(from, to, t));
        }
    }
}
