using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace QUAVEVIO
{
    // One equivalence key per item identity. This is what decides whether two entries are
    // "the same" across chests. Stackable items key on their name alone; unstackable ones
    // also on quality, variant, world level, durability, crafter and custom data.
    internal static class ItemKey
    {
        public static string For(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return string.Empty;

            string key = item.m_shared.m_name;
            // Stackable items of different quality share one key, and so one row.
            if (item.m_shared.m_maxStackSize > 1) return key;

            var sb = new System.Text.StringBuilder(key);
            sb.Append('#').Append(item.m_quality);
            sb.Append('#').Append(item.m_variant);
            sb.Append('#').Append(item.m_worldLevel);

            if (item.m_shared.m_useDurability)
                sb.Append('#').Append(Mathf.FloorToInt(item.GetDurabilityPercentage() * 10f));

            if (!string.IsNullOrEmpty(item.m_crafterName))
                sb.Append('#').Append(item.m_crafterName);

            // Two items that differ only in their custom data are still different items.
            if (item.m_customData != null && item.m_customData.Count > 0)
                sb.Append('#').Append(CustomData(item.m_customData));

            return sb.ToString();
        }

        // Hashes in key-sorted order rather than dictionary order, and keeps no randomized
        // string hash of its own: a System.String.GetHashCode can differ between two runs of
        // the same game.
        internal static string CustomData(Dictionary<string, string> data)
        {
            var keys = new List<string>(data.Keys);
            keys.Sort(StringComparer.Ordinal);

            // Overflow wraps, since arithmetic is unchecked by default. "x8" gives a fixed
            // eight-digit hex string for the same data on every run.
            int hash = 17;
            foreach (string k in keys)
            {
                foreach (char c in k) hash = hash * 31 + c;
                hash = hash * 31 + '=';
                // A null value hashes the same as an empty one.
                string v = data[k] ?? "";
                foreach (char c in v) hash = hash * 31 + c;
                hash = hash * 31 + ';';
            }
            return hash.ToString("x8");
        }
    }

    // Gathering chests into rows. Recognition is by behaviour (has a Container with an
    // inventory), not by prefab name, so it reaches modded chests without a registry to maintain.
    internal static class Indexer
    {
        private static Collider[] _hits = new Collider[512];
        private static int _mask = -1;
        /// <summary>
        /// Computed on first use and cached.
        /// </summary>
        private static int Mask => _mask == -1
            ? (_mask = LayerMask.GetMask("piece", "piece_nonsolid")) : _mask;

        // The game's own rule for whether this player may use this container.
        internal static bool CheckAccess(Container c, long playerId)
        {
            // If the game method did not bind, access is always denied.
            return CheckAccessFn != null && CheckAccessFn(c, playerId);
        }

        // Snapshot of the placed wards, or null. The caller decides whether to pay this once per
        // batch or once per chest.
        private static List<PrivateArea> Wards()
        {
            return WardsField != null ? WardsField.GetValue(null) as List<PrivateArea> : null;
        }

        // Whether the wards covering `point` let `playerId` in. `wards` may be null (none placed).
        internal static bool WardAllows(UnityEngine.Vector3 point, long playerId)
        {
            return WardAllows(Wards(), point, playerId);
        }

        private static bool WardAllows(List<PrivateArea> wards, UnityEngine.Vector3 point, long playerId)
        {
            if (WardsField == null || WardEnabled == null || WardCovers == null || WardPermits == null)
                return false;          // a reflection handle did not bind: refuse
            // No ward list means nothing covers the point.
            if (wards == null) return true;

            bool covered = false;
            foreach (PrivateArea area in wards)
            {
                if (area == null || !WardEnabled(area) || !WardCovers(area, point, 0f)) continue;

                Piece p = area.GetComponent<Piece>();
                // One covering ward that lets the player in is enough, even if another covering
                // ward would refuse.
                if ((p != null && p.GetCreator() == playerId) || WardPermits(area, playerId)) return true;
                covered = true;
            }

            // Allowed when no enabled ward covers the point.
            return !covered;
        }

        public static List<Container> Containers(Vector3 center, float radius, long playerId,
            bool wardForPlayerId = false)
        {
            var list = new List<Container>();
            foreach (Container c in AllInRange(center, radius, playerId, wardForPlayerId))
                if (!Exclude.IsExcluded(c)) list.Add(c);
            return list;
        }

        // Every container with an inventory, opt-outs included. Scanning takes no ownership.
        public static List<Container> AllInRange(Vector3 center, float radius, long playerId,
            bool wardForPlayerId = false)
        {
            var list = new List<Container>();
            if (radius <= 0f) return list;

            int n;
            // A full buffer may mean hits were cut off: double it (512 to 1024) and scan again.
            while ((n = Physics.OverlapSphereNonAlloc(center, radius, _hits, Mask)) == _hits.Length)
                _hits = new Collider[_hits.Length * 2];

            // A chest with several colliders is listed once.
            var seen = new HashSet<Container>();
            // Wards are taken once per scan when judged for a given player.
            List<PrivateArea> wards = QUAVEVIOPlugin.RespectWards.Value && wardForPlayerId ? Wards() : null;
            for (int i = 0; i < n; i++)
            {
                var c = _hits[i].GetComponentInParent<Container>();
                if (c == null || !seen.Add(c)) continue;
                // Chests without a network view or an inventory cannot be indexed.
                if (Writeback.View(c) == null || c.GetInventory() == null) continue;

                // Private is judged by its own rule (CheckAccess), not by ward coverage.
                if (QUAVEVIOPlugin.RespectPrivateChests.Value && !CheckAccess(c, playerId)) continue;

                if (QUAVEVIOPlugin.RespectWards.Value)
                {
                    bool allowed = wardForPlayerId
                        ? WardAllows(wards, c.transform.position, playerId)
                        : PrivateArea.CheckAccess(c.transform.position, 0f, false, false);
                    if (!allowed) continue;
                }

                list.Add(c);
            }
            return list;
        }

        public static List<Row> Build(List<Container> containers)
        {
            var map = new Dictionary<string, Row>();
            var rows = new List<Row>();

            foreach (Container container in containers)
            {
                Inventory inv = container.GetInventory();
                if (inv == null) continue;

                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    string key = ItemKey.For(item);
                    // Items with a null shared part give an empty key and are skipped.
                    if (key.Length == 0) continue;

                    if (!map.TryGetValue(key, out Row row))
                    {
                        // The first item met becomes the row's sample.
                        row = new Row { Key = key, Sample = item };
                        map[key] = row;
                        rows.Add(row);
                    }
                    row.Total += item.m_stack;
                    row.Slots.Add(new Slot(container, item));
                }
            }
            return rows;
        }

        // ---- reflection handles (fail gracefully) -------
        private static readonly Func<Container, long, bool> CheckAccessFn =
            GameCode.Method<Func<Container, long, bool>>(typeof(Container), "CheckAccess", new[] { typeof(long) });
        private static readonly FieldInfo WardsField =
            GameCode.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly Func<PrivateArea, bool> WardEnabled =
            GameCode.Method<Func<PrivateArea, bool>>(typeof(PrivateArea), "IsEnabled");
        private static readonly Func<PrivateArea, Vector3, float, bool> WardCovers =
            GameCode.Method<Func<PrivateArea, Vector3, float, bool>>(typeof(PrivateArea), "IsInside");
        private static readonly Func<PrivateArea, long, bool> WardPermits =
            GameCode.Method<Func<PrivateArea, long, bool>>(typeof(PrivateArea), "IsPermitted");
    }
}
