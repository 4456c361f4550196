/*
 * Builds one text file describing the game's prefabs, but only once, when dev tools are on and a
 * world with a local player is loaded. Tick makes every pass: it walks ZNetScene's prefabs once
 * for build pieces and their costs, and again for props that Wanted accepts. It then walks
 * ZoneSystem's locations, loading the trader camps one at a time through reflection. Describe
 * appends indented mesh lines under each entry in all three sections, and Path and Local feed
 * those lines. Any exception is logged as a warning instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// Reads the game's prefab database once the world is up and writes out the build
    /// pieces with their costs, meshes and material names, the props whose names hold
    /// one of the wanted words, the trader camps, and every place and object name, all
    /// to one file.
    ///
    /// Dev only, and written once.
    /// </summary>
    internal static class PrefabDump
    {
        /// <summary>
        /// Set before any work starts and never reset, so a failed dump is not retried on later
        /// ticks.
        /// </summary>
        private static bool _done;

        /// <summary>
        /// Can be called repeatedly; it returns at once until dev tools are on and both the scene
        /// and the local player exist.
        /// </summary>
        public static void Tick()
        {
            if (_done || !QUAVEVIOPlugin.DevTools) return;
            if (ZNetScene.instance == null || Player.m_localPlayer == null) return;

            // Once, whether it works or not.
            _done = true;

            try
            {
                List<string> all = new List<string>();
                StringBuilder pieces = new StringBuilder();
                // n counts only prefabs with a Piece, while all counts every non-null prefab, so
                // the two totals in the log differ.
                int n = 0;

                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    all.Add(go.name);

                    Piece piece = go.GetComponent<Piece>();
                    if (piece == null) continue;

                    n++;
                    // One line per piece, for example: name, three spaces, the display name in
                    // quotes, then "costs: 4 Wood".
                    pieces.Append(go.name).Append("   \"").Append(Local(piece.m_name)).Append("\"   costs:");
                    if (piece.m_resources != null)
                    {
                        foreach (Piece.Requirement req in piece.m_resources)
                        {
                            // Requirements without an item are left off the cost line.
                            if (req == null || req.m_resItem == null) continue;
                            pieces.Append(' ').Append(req.m_amount).Append(' ').Append(req.m_resItem.name);
                        }
                    }
                    pieces.AppendLine();
                    Describe(go, pieces);
                }

                // The props: every prefab that is not a build piece and whose name holds
                // one of the wanted words.
                StringBuilder props = new StringBuilder();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    // Build pieces already appear in the first section, so they are not repeated
                    // here.
                    if (go.GetComponent<Piece>() != null) continue;
                    if (!Wanted(go.name)) continue;
                    props.AppendLine(go.name);
                    Describe(go, props);
                }

                // Every place in the world by name, and the trader camps among them,
                // loaded one at a time to be described.
                StringBuilder world = new StringBuilder();
                List<string> places = new List<string>();
                if (ZoneSystem.instance != null)
                {
                    foreach (ZoneSystem.ZoneLocation zl in ZoneSystem.instance.m_locations)
                    {
                        if (zl == null || string.IsNullOrEmpty(zl.m_prefabName)) continue;
                        places.Add(zl.m_prefabName);

                        // Lowercased so the match ignores case; only place names holding one of
                        // these words are loaded and described.
                        string low = zl.m_prefabName.ToLowerInvariant();
                        if (!(low.Contains("vendor") || low.Contains("hildir") ||
                              low.Contains("bogwitch") || low.Contains("trader") || low.Contains("haldor"))) continue;

                        try
                        {
                            // Through reflection. Load() and Release() are paired, so the
                            // camp is not kept in memory once it has been described.
                            object rp = Traverse.Create(zl).Field("m_prefab").GetValue();
                            Type rt = rp.GetType();
                            rt.GetMethod("Load").Invoke(rp, null);
                            GameObject root = rt.GetProperty("Asset").GetValue(rp, null) as GameObject;
                            // When Asset is not a GameObject, the name is marked as not loaded and
                            // no meshes are listed, but Release still runs.
                            world.AppendLine(zl.m_prefabName + (root == null ? "   (did not load)" : ""));
                            if (root != null) Describe(root, world);
                            rt.GetMethod("Release").Invoke(rp, null);
                        }
                        catch (Exception e)
                        {
                            // An exception here is written into that camp's line, and the loop
                            // goes on to the next place.
                            world.AppendLine(zl.m_prefabName + "   (failed: " + e.Message + ")");
                        }
                    }
                }
                // Ordinal ignoring case, so "apple" and "Birch" sort as letters regardless of
                // capitals.
                places.Sort(StringComparer.OrdinalIgnoreCase);

                all.Sort(StringComparer.OrdinalIgnoreCase);

                StringBuilder tables = new StringBuilder();
                tables.Append("BUILD PIECES (").Append(n).AppendLine("), each followed by its meshes");
                tables.AppendLine();
                tables.Append(pieces);
                tables.AppendLine();
                tables.AppendLine("PROPS AND TRADERS, each followed by its meshes");
                tables.AppendLine();
                tables.Append(props);
                tables.AppendLine();
                tables.AppendLine("TRADER CAMPS, each followed by its meshes");
                tables.AppendLine();
                tables.Append(world);
                tables.AppendLine();
                tables.Append("EVERY PLACE (").Append(places.Count).AppendLine(")");
                tables.AppendLine();
                foreach (string name in places) tables.AppendLine(name);

                tables.AppendLine();
                tables.Append("EVERY OBJECT (").Append(all.Count).AppendLine(")");
                tables.AppendLine();
                foreach (string name in all) tables.AppendLine(name);

                string pathTables = System.IO.Path.Combine(Paths.BepInExRootPath, "quavevio-prefabs.txt");
                // Written to BepInEx's root folder, replacing any earlier file of the same name.
                File.WriteAllText(pathTables, tables.ToString());

                QUAVEVIOPlugin.Log.LogInfo("prefab dump: " + all.Count + " objects, " + n + " build pieces, written to " + pathTables);
            }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning("prefab dump failed: " + e);
            }
        }

        // Parts of the names of the props worth describing.
        private static readonly string[] Words =
        {
            "haldor", "hildir", "bogwitch", "trader",
            "candle", "feather", "plate", "book", "scroll",
            "dvergrprops", "corestand", "itemstand", "brazier", "lantern",
            "altar", "skull", "orb", "morkhalla", "mountainkit", "rug_", "crystal",
            "cup"
        };

        /// <summary>
        /// Rejects effect and spawner prefabs even when they hold a wanted word, for example
        /// "sfx_lantern" is refused while "iron_lantern" is accepted.
        /// </summary>
        private static bool Wanted(string name)
        {
            string low = name.ToLowerInvariant();
            if (low.StartsWith("sfx") || low.StartsWith("vfx") || low.StartsWith("fx_")) return false;
            if (low.Contains("spawner") || low.Contains("ragdoll")) return false;

            foreach (string word in Words)
            {
                if (low.Contains(word)) return true;
            }
            return false;
        }

        private static void Describe(GameObject go, StringBuilder into)
        {
            // Passing true includes inactive children, which are tagged "(off)"; a mesh filter is
            // listed only if it has both a mesh and a renderer on the same object.
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || mr == null) continue;

                // The size at the mesh's world scale, and its centre relative to the
                // prefab's root.
                Vector3 size = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                // The bounds centre is taken into world space and then back into the root's local
                // space, so it reads relative to the prefab root.
                Vector3 place = go.transform.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
                into.Append("    ").Append(Path(go.transform, mf.transform))
                    .Append("   mesh ").Append(mf.sharedMesh.name)
                    .Append("   size ").Append(size.ToString("0.00"))
                    .Append("   at ").Append(place.ToString("0.00"))
                    .Append(mf.gameObject.activeSelf ? "" : "   (off)")
                    .Append("   materials:");

                foreach (Material mat in mr.sharedMaterials)
                {
                    // Empty material slots print "null", so the slot count stays visible.
                    into.Append(' ').Append(mat != null ? mat.name : "null");
                }
                into.AppendLine();
            }

            // Skinned meshes get their own lines, with no size or position.
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                into.Append("    ").Append(Path(go.transform, smr.transform))
                    .Append("   skinned mesh ").Append(smr.sharedMesh.name)
                    .Append("   materials:");
                foreach (Material mat in smr.sharedMaterials)
                {
                    into.Append(' ').Append(mat != null ? mat.name : "null");
                }
                into.AppendLine();
            }

        }

        private static string Local(string token)
        {
            // A null or empty token, or no localization yet, returns the token unchanged.
            if (Localization.instance == null || string.IsNullOrEmpty(token)) return token;
            return Localization.instance.Localize(token);
        }

        /// <summary>
        /// Joins the names from just below root down to at, for example root, then Body, then Mesh
        /// gives "Body/Mesh"; at equal to root gives "(root)".
        /// </summary>
        private static string Path(Transform root, Transform at)
        {
            List<string> parts = new List<string>();
            // The walk goes upward through parents, so each name is inserted at the front to keep
            // the path top down.
            for (Transform t = at; t != null && t != root; t = t.parent) parts.Insert(0, t.name);
            return parts.Count == 0 ? "(root)" : string.Join("/", parts.ToArray());
        }
    }
}
