using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// Places an item in a room the way it would sit there. A chest stands, a shield
    /// hangs from its thongs, a candle keeps its flame, and an item with two sides turns
    /// the broad one to the light.
    /// </summary>
    internal static class Props
    {
        /// <summary>Switches a thing on or off, if it is there.</summary>
        private static void On(GameObject go) { if (go != null) go.SetActive(true); }

        private static void Off(GameObject go) { if (go != null) go.SetActive(false); }

        /// <summary>
        /// Makes a copy of one of the game's own objects, stripped of what makes it act,
        /// scaled so that its longest side is 'longest' and set on or hung from 'point'.
        /// </summary>
        public static GameObject Copy(Transform holder, string prefabName, float longest,
            Vector3 point, bool hang, bool flatToFront, bool lit, bool mounted = false,
            bool still = false, bool byPicture = false, Stand.Choice how = null)
        {
                GameObject original = Stand.Prefab(prefabName);
                // A missing prefab yields null, and callers must allow for it.
                if (original == null)
                {
                    QUAVEVIOPlugin.Log.LogWarning("look: no '" + prefabName + "' in this game");
                    return null;
                }

                // An item on a stand or hook is its scene form, not those of it.
                GameObject go = mounted ? Mounted(original) : null;
                if (go == null)
                {
                    bool wasActive = original.activeSelf;
                    // The copy is made from an inactive original, so it starts inactive and none
                    // of its scripts wake before they are removed below. The original's own state
                    // is put back straight after.
                    original.SetActive(false);
                    go = UnityEngine.Object.Instantiate(original);
                    original.SetActive(wasActive);
                }
                go.name = prefabName;

            // On the character layer a Portrait camera does not draw these.
            int charLayer = LayerMask.NameToLayer("character");
            int pieceLayer = LayerMask.NameToLayer("piece");
            // NameToLayer returns -1 for an unknown name. If either layer is missing, the layers
            // are left as they are.
            if (charLayer >= 0 && pieceLayer >= 0)
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                    if (t.gameObject.layer == charLayer) t.gameObject.layer = pieceLayer;

            if (mounted)
                foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // A kit shows a colour where two pictures were put one on the
                    // other; the standard shader shows that picture whole.
                    Material[] mats = mr.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] != null && mats[i].shader != null
                            && mats[i].shader.name == "Custom/Vegetation")
                        {
                            Material std = StandMaterials.OnStandardShader(mats[i]);
                            if (std != null) { mats[i] = std; changed = true; }
                        }
                    }
                    // sharedMaterials hands back its own array, so edits count only once the array
                    // is assigned back.
                    if (changed) mr.sharedMaterials = mats;
                }

            // One state only: a piece shows new and whole, a fireplace full, and its
            // flame only when it is to be lit.
            foreach (WearNTear wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                Off(wnt.m_worn); Off(wnt.m_broken); Off(wnt.m_wet);
                // A piece with no new-state part shows its worn one instead.
                On(wnt.m_new != null ? wnt.m_new : wnt.m_worn);
            }
            foreach (Fireplace fp in go.GetComponentsInChildren<Fireplace>(true))
            {
                Off(fp.m_halfObject); Off(fp.m_emptyObject);
                Off(fp.m_playerBaseObject); Off(fp.m_enabledObjectLow);
                // The flame parts end on only when lit. m_enabledObjectLow is always left off.
                if (!lit)
                {
                    Off(fp.m_enabledObject);
                    Off(fp.m_enabledObjectHigh);
                }
                On(fp.m_fullObject);
                if (lit)
                {
                    On(fp.m_enabledObject);
                    On(fp.m_enabledObjectHigh);
                }
            }

            // Everything that makes the copy act is removed: its scripts, joints,
            // colliders, rigid bodies, sounds and cloth. Removing one can leave
            // another behind, so this is done four times over.
            for (int pass = 0; pass < 4; pass++)
            {
                // Each component is destroyed at once, because Destroy waits until the end of the
                // frame and the measuring below would still see it.
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (b != null) UnityEngine.Object.DestroyImmediate(b);

                // Not MonoBehaviours: a joint is how an item is fixed to a post.
                foreach (Joint j in go.GetComponentsInChildren<Joint>(true))
                    if (j != null) UnityEngine.Object.DestroyImmediate(j);

                // A colliding copy falls to the floor and throws out the measure
                // Drawn takes of it.
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                    if (c != null) UnityEngine.Object.DestroyImmediate(c);
                // Rigid bodies go after colliders and joints in each pass. Any that stay are
                // removed on a later pass.
                foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                    if (rb != null) UnityEngine.Object.DestroyImmediate(rb);

                // A sound, and the cloth that moves a cape about, found by name.
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                    if (c != null && (c.GetType().Name == "AudioSource" || c.GetType().Name == "Cloth"))
                        UnityEngine.Object.DestroyImmediate(c);
            }

            // An item, and the hooded lantern, lose their particle effects together
            // with the renderers that draw them.
            if (original.GetComponent<ItemDrop>() != null || prefabName == "piece_hoodedlantern")
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    // The renderer is removed before the particle system it draws.
                    ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                    if (psr != null) UnityEngine.Object.DestroyImmediate(psr);
                    UnityEngine.Object.DestroyImmediate(ps);
                }

            // This count is used only for the DevTools log.
            int removed = 0;
            foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true))
            {
                if (lod == null) continue;
                // Only the first level is kept on; a renderer found only in the
                // lower levels is switched off before the group goes.
                LOD[] lods = lod.GetLODs();
                HashSet<Renderer> first = new HashSet<Renderer>();
                if (lods.Length > 0 && lods[0].renderers != null)
                    foreach (Renderer r in lods[0].renderers)
                        if (r != null) first.Add(r);
                for (int l = 1; l < lods.Length; l++)
                    if (lods[l].renderers != null)
                        foreach (Renderer r in lods[l].renderers)
                            if (r != null && !first.Contains(r)) r.enabled = false;
                // With the group gone, every level would draw at once. Renderers that level 0
                // shares with lower levels stay on.
                UnityEngine.Object.DestroyImmediate(lod);
                removed++;
            }

            // Origin, no turn and unit scale, so the box is measured in the holder at full size.
            go.transform.SetParent(holder, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            // The copy is still inactive here. Drawn counts a part by its own state and its
            // parents' states below the copy.
            bool visible = Drawn(go, holder, out Bounds box);
            if (!visible)
            {
                // An object can have nothing switched on that is its own. Its
                // children are then switched on and measured again.
                foreach (Transform t in go.transform) t.gameObject.SetActive(true);
                visible = Drawn(go, holder, out box);
                if (visible)
                    QUAVEVIOPlugin.Log.LogInfo("look: '" + prefabName
                        + "' had nothing switched on; its top level was switched on to show it");
            }
            if (!visible)
            {
                // Mounted and showing nothing: the whole item is copied instead.
                if (mounted)
                {
                    // Destroy is delayed to the end of the frame. Until then the dropped copy
                    // stays in the holder, inactive.
                    UnityEngine.Object.Destroy(go);
                    QUAVEVIOPlugin.Log.LogInfo("look: '" + prefabName
                        + "' shows nothing when mounted; copying the whole item instead");
                    // The call passes mounted as false, so this recursion happens at most once.
                    return Copy(holder, prefabName, longest, point, hang, flatToFront,
                        lit, false, still, byPicture, how);
                }
                QUAVEVIOPlugin.Log.LogWarning("look: '" + prefabName + "' has nothing to draw");
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // Levelled: the top-level parts lose their own turn. On its end: the
            // longest side is turned upright.
            if (how != null && how.Level)
            {
                // Only the top-level parts lose their turn. Deeper parts keep theirs.
                foreach (Transform t in go.transform)
                    t.localRotation = Quaternion.identity;
                Drawn(go, holder, out box);
            }
            if (how != null && how.OnEnd)
            {
                // On a tie, x is taken first. Turning 90 degrees about z stands x upright, and
                // turning 90 degrees about x stands z upright. When y is already longest, nothing
                // turns. The rotation is set outright, not added to.
                if (box.size.x >= box.size.y && box.size.x >= box.size.z)
                {
                    go.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                }
                else if (box.size.z >= box.size.y && box.size.z >= box.size.x)
                {
                    go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                }
                Drawn(go, holder, out box);
            }
            // Measured by its picture: only what the picture on it covers counts.
            if (byPicture && Painted(go, holder, out Bounds painted)) box = painted;

            if (flatToFront && box.size.x < box.size.z)
            {
                // This sets the rotation outright and replaces any turn made for OnEnd.
                go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                Drawn(go, holder, out box);
                // Measured by its picture again, now that it is turned.
                if (byPicture && Painted(go, holder, out painted)) box = painted;
            }

            float longestSide = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));

            // Less than nothing means: about this fraction of whatever the object is.
            if (longest < 0f)
                longest = Mathf.Clamp(longestSide * -longest, 0.10f, 0.30f);

            // For example, longest 0.3 on a side of 1.2 gives scale 0.25. A side of almost nothing
            // keeps scale 1, so there is no division by near zero.
            float scale = longestSide > 0.0001f ? longest / longestSide : 1f;
            go.transform.localScale = Vector3.one * scale;

            // The box was measured with the copy at the holder's origin and at scale 1, and the
            // scale is the same on every axis. The scaled box is therefore the measured box times
            // scale. For example, centre (0.1, 0.5, 0), min.y 0, scale 0.5 and point (2, 0, 3)
            // give position (1.95, 0, 3).
            Vector3 mid = box.center * scale;
            // When hung, the top of the box meets the point. When stood, the bottom does.
            float reach = (hang ? box.max.y : box.min.y) * scale;
            go.transform.localPosition = point - new Vector3(mid.x, reach, mid.z);

            foreach (Light lt in go.GetComponentsInChildren<Light>(true))
            {
                // The range shrinks with the copy, but never below 0.45 of its own. For example,
                // scale 0.2 still multiplies the range by 0.45.
                lt.range *= Mathf.Max(scale, 0.45f);
                lt.shadows = LightShadows.None;
            }
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Hierarchy makes the particles follow the copy's scale rather than stay at full
                // size.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            if (still) StandMaterials.HoldStill(go);
            // The copy is switched on only here, once it has no scripts left to run.
            go.SetActive(true);

            if (QUAVEVIOPlugin.DevTools)
            {
                // What the object is made of, part by part: each renderer, whether
                // it shows, its mesh, material, layer and where it sits.
                System.Text.StringBuilder mats = new System.Text.StringBuilder();
                int showing = 0;
                foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (rend == null) continue;
                    bool on = rend.enabled && Showing(rend.transform, go.transform);
                    if (on) showing++;
                    Material m = rend.sharedMaterial;
                    MeshFilter mf = rend.GetComponent<MeshFilter>();
                    SkinnedMeshRenderer smr = rend as SkinnedMeshRenderer;
                    Mesh mesh = mf != null ? mf.sharedMesh
                        : smr != null ? smr.sharedMesh : null;
                    mats.Append("  [").Append(rend.name).Append(' ')
                        .Append(rend.GetType().Name)
                        .Append(on ? " on" : rend.enabled ? " off(parent)" : " off(renderer)")
                        .Append(" mesh ").Append(mesh != null
                            ? mesh.name + "/" + mesh.vertexCount : "none")
                        .Append(" mat ").Append(m != null
                            ? m.name + " (" + m.shader.name + ")" : "none")
                        .Append(" layer ").Append(rend.gameObject.layer)
                        .Append(" shadows ").Append(rend.shadowCastingMode)
                        .Append(rend.forceRenderingOff ? " FORCED OFF" : "")
                        .Append(" scale ").Append(rend.transform.lossyScale.ToString("0.000"))
                        .Append(" middle ").Append(holder.InverseTransformPoint(
                            rend.bounds.center).ToString("0.00"))
                        .Append(" box ").Append(rend.bounds.size.ToString("0.00"))
                        .Append(" queue ").Append(m != null ? m.renderQueue : -1)
                        .Append(m != null && m.HasProperty("_Color")
                            ? " colour " + m.GetColor("_Color") : "")
                        .Append(']');
                }
                QUAVEVIOPlugin.Log.LogInfo("look: " + prefabName + " parts showing " + showing
                    + ", size rules removed " + removed + ":" + mats);
            }

            QUAVEVIOPlugin.Log.LogInfo("look: " + prefabName
                + " drawn " + box.size.ToString("0.00")
                + " at full size, shown at " + scale.ToString("0.000")
                + ", " + (hang ? "hung from " : "stood on ") + point.ToString("0.00"));
            return go;
        }

        /// <summary>
        /// The item as it is when it lies on a stand or hook, placed the way that
        /// stand holds it, or null when it has no such form.
        /// </summary>
        private static GameObject Mounted(GameObject item)
        {
            try
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop == null) return null;
                GameObject stand = ItemStand.GetAttachPrefab(item);
                if (stand == null) return null;
                // What the stand shows of the item.
                GameObject sceneForm = ItemStand.GetAttachGameObject(stand);

                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = item;
                ItemStand hook = StandThatHolds(data, "itemstand");
                // The upright stand is asked first and the hanging one only if the upright one
                // refuses.
                if (hook == null) hook = StandThatHolds(data, "itemstandh");
                if (hook == null || hook.m_attachOther == null) return null;

                // The shown form sits at the stand's attach point, as it does on the
                // stand itself.
                GameObject root = new GameObject(item.name);
                GameObject stood = new GameObject("wall_stand");
                stood.transform.SetParent(root.transform, false);
                Transform hookT = hook.transform;
                GameObject anchor = new GameObject("attach_point");
                anchor.transform.SetParent(stood.transform, false);
                // The attach point is placed in the stand's own space, taken from the stand
                // prefab's world position and rotation.
                anchor.transform.localPosition = hookT.InverseTransformPoint(hook.m_attachOther.position);
                anchor.transform.localRotation = Quaternion.Inverse(hookT.rotation)
                    * hook.m_attachOther.rotation;

                bool wasActive = sceneForm.activeSelf;
                sceneForm.SetActive(false);
                GameObject attached = UnityEngine.Object.Instantiate(sceneForm, anchor.transform, false);
                sceneForm.SetActive(wasActive);
                attached.transform.localPosition = stand.transform.localPosition;
                attached.transform.localRotation = stand.transform.localRotation;
                attached.transform.localScale = Vector3.Scale(stand.transform.localScale,
                    data.GetScale(1f));

                ItemStand.OrientationSettings orientation = null;
                if (data.m_shared.m_itemStandOffsets != null)
                    foreach (ItemStand.OrientationSettings o in data.m_shared.m_itemStandOffsets)
                        if (o != null && (hook.m_orientationType & o.m_orientations) != 0)
                        {
                            orientation = o;
                            break;
                        }
                if (orientation != null)
                {
                    // The item's own rule for being shown on this kind of stand.
                    attached.transform.localPosition += orientation.m_position;
                    attached.transform.localRotation = attached.transform.localRotation * Quaternion.Euler(orientation.m_rotation);
                    attached.transform.localScale = Vector3.Scale(attached.transform.localScale, orientation.m_scale);
                }
                QUAVEVIOPlugin.Log.LogInfo("look: " + item.name + " held as on " + hook.name
                    + ", showing '" + sceneForm.name + "'"
                    + (orientation != null ? ", with the item's own stand adjustment" : ""));

                // The root is returned inactive, as Copy expects of a fresh copy. The shown form
                // itself is switched on so it counts once Copy measures the root's parts.
                root.SetActive(false);
                attached.SetActive(true);
                return root;
            }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning("look: could not mount " + item.name + ", " + e);
                return null;
            }
        }

        /// <summary>The stand's own question: whether an item fits it.</summary>
        private static readonly Func<ItemStand, ItemDrop.ItemData, bool> CanAttach =
            GameCode.Method<Func<ItemStand, ItemDrop.ItemData, bool>>(
                typeof(ItemStand), "CanAttach", new[] { typeof(ItemDrop.ItemData) });

        /// <summary>The named stand, if it says this item fits it.</summary>
        private static ItemStand StandThatHolds(ItemDrop.ItemData data, string standName)
        {
            GameObject prefab = Stand.Prefab(standName);
            ItemStand stand = prefab != null ? prefab.GetComponent<ItemStand>() : null;
            // A null CanAttach means the game method was not found. No stand is then offered.
            if (stand == null || CanAttach == null) return null;
            try { return CanAttach(stand, data) ? stand : null; }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning("look: could not ask " + standName + " about "
                    + data.m_shared.m_name + ", " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// What the picture on an item covers, when the item has one: points across
        /// each triangle whose pixel in the picture is solid, measured in the holder.
        /// </summary>
        private static bool Painted(GameObject go, Transform holder, out Bounds box)
        {
            // found says whether the box holds anything. Without it, the box is meaningless.
            box = new Bounds();
            bool found = false;
            try
            {
                Matrix4x4 relativeToHolder = holder.worldToLocalMatrix;
                foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!mr.enabled || !Showing(mr.transform, go.transform)) continue;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    Material m = mr.sharedMaterial;
                    if (mf == null || mf.sharedMesh == null || m == null) continue;
                    if (!m.HasProperty("_MainTex")) continue;
                    Texture t = m.GetTexture("_MainTex");
                    if (t == null) continue;
                    Color32[] pixels = VeltaVex.Looks.ReadSmall(t, 128);
                    // The alpha cutoff becomes a byte. For example, 0.5 gives 128. A material with
                    // no _Cutoff counts as 0.5. The clamp to 8..250 keeps a cutoff of 0 or 1 from
                    // taking in every pixel or none.
                    byte keep = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(m.HasProperty("_Cutoff") ? m.GetFloat("_Cutoff") : 0.5f) * 255f), 8, 250);
                    // A mesh that cannot be read is read from a copy, destroyed after.
                    Mesh source = mf.sharedMesh.isReadable ? mf.sharedMesh : MeshCut.Readable(mf.sharedMesh);
                    if (source == null) continue;
                    try
                    {
                        List<Vector3> verts = new List<Vector3>(); source.GetVertices(verts);
                        List<Vector2> uvs = new List<Vector2>(); source.GetUVs(0, uvs);
                        // A mesh with no UV for each vertex cannot be read against the picture and
                        // is skipped. The finally below still destroys any readable copy.
                        if (uvs.Count != verts.Count) continue;
                        Matrix4x4 toHolder = relativeToHolder * mr.transform.localToWorldMatrix;
                        for (int sm = 0; sm < source.subMeshCount; sm++)
                        {
                            int[] tris = source.GetTriangles(sm);
                            // A grid of points across the triangle rather than its
                            // corners alone.
                            for (int f = 0; f + 2 < tris.Length; f += 3)
                            {
                                int a = tris[f], b = tris[f + 1], c = tris[f + 2];
                                // The pairs ai 0..6 and bi 0..6-ai give 28 points per triangle,
                                // the corners among them.
                                for (int ai = 0; ai <= 6; ai++)
                                    for (int bi = 0; bi <= 6 - ai; bi++)
                                    {
                                        float wa = ai / 6f, wb = bi / 6f, wc = 1f - wa - wb;
                                        Vector2 uv = uvs[a] * wa + uvs[b] * wb + uvs[c] * wc;
                                        // Only the fractional part is used, so tiled UVs wrap into
                                        // the picture. The 128 must match the size asked of
                                        // ReadSmall, as the index below takes a 128 by 128 grid.
                                        int px = Mathf.Clamp((int)((uv.x - Mathf.Floor(uv.x)) * 128), 0, 127);
                                        int py = Mathf.Clamp((int)((uv.y - Mathf.Floor(uv.y)) * 128), 0, 127);
                                        if (pixels[py * 128 + px].a < keep) continue;
                                        // The point's own position in the holder.
                                        Vector3 p = toHolder.MultiplyPoint3x4(verts[a] * wa + verts[b] * wb + verts[c] * wc);
                                        // The first point starts a box of no size. A default
                                        // Bounds would wrongly take in the origin.
                                        if (!found) { box = new Bounds(p, Vector3.zero); found = true; }
                                        else box.Encapsulate(p);
                                    }
                            }
                        }
                    }
                    finally { if (source != mf.sharedMesh) UnityEngine.Object.Destroy(source); }
                }
            }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning("look: could not read the picture on " + go.name + ", " + e.Message);
                return false;
            }
            if (found) QUAVEVIOPlugin.Log.LogInfo("look: " + go.name + " is painted over " + box.size.ToString("0.00") + " centred " + box.center.ToString("0.00"));
            return found;
        }

        /// <summary>
        /// Everything drawn, measured from its meshes: the bounds their renderers
        /// report include particle effects.
        /// </summary>
        private static bool Drawn(GameObject go, Transform holder, out Bounds box)
        {
            box = new Bounds();
            bool found = false;
            Matrix4x4 relativeToHolder = holder.worldToLocalMatrix;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // These renderers draw effects, not a mesh, and would make the box too large.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                    continue;
                if (!r.enabled || !Showing(r.transform, go.transform)) continue;
                Mesh mesh = null;
                if (r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
                else { MeshFilter mf = r.GetComponent<MeshFilter>(); if (mf != null) mesh = mf.sharedMesh; }
                if (mesh == null) continue;
                // A skinned mesh is measured by its shared mesh bounds, not by any pose it is
                // animated into.
                Stand.GrowByCorners(ref box, ref found, mesh.bounds, relativeToHolder * r.transform.localToWorldMatrix);
            }
            return found;
        }

        private static bool Showing(Transform part, Transform root)
        {
            // The root's own active state is never checked, so a copy that is still inactive can
            // be measured by the state of its parts alone.
            for (Transform t = part; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }
    }
}
