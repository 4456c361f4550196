using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUAVEVIO
{
    // Which chests reach which terminals. Membership is a per-line flag in each chest's ZDO.
    internal enum LineMark
    {
        None = 0,
        Input = 1,              // this line may be filled from
        Output = 2              // this line may be taken from
    }

    internal static class Line
    {
        // Per-line restock keys on the chest: "quavevio_on_<id>", "quavevio_fill_<id>", "quavevio_take_<id>".
        public const string OnPrefix = "quavevio_on_";
        public const string FillPrefix = "quavevio_fill_";
        public const string TakePrefix = "quavevio_take_";

        // The per-line membership key on a chest.
        private static string ChestKey(StorageTerminal line) => "quavevio_line_" + line.Id;

        public static string OnKey(StorageTerminal line) => OnPrefix + line.Id;
        public static string FillKey(StorageTerminal line) => FillPrefix + line.Id;
        public static string TakeKey(StorageTerminal line) => TakePrefix + line.Id;

        public static LineMark Get(StorageTerminal line, Container c)
        {
            ZDO zdo = Writeback.Zdo(c);
            // Only the low two bits count. A missing key reads as 0, which is None.
            return line == null || zdo == null ? LineMark.None : (LineMark)(zdo.GetInt(ChestKey(line)) & 3);
        }

        // Flip one membership flag of a chest on a line; the other flag is kept.
        public static void Toggle(StorageTerminal line, Container c, LineMark which, Action then)
        {
            // On an early return `then` is never called.
            if (line == null || c == null || line.Id.Length == 0) return;
            string key = ChestKey(line);
            Handoff.Flag(c, zdo =>
            {
                int flags = zdo.GetInt(key);
                // XOR flips only `which`, and masking drops any higher bits. Flags 3 toggled by
                // Input give 2.
                zdo.Set(key, (flags & 3) ^ (int)which);
            }, then);
        }

        // Set one line-membership flag on every chest in the batch.
        public static void Set(StorageTerminal line, List<Container> chests, LineMark which, bool on, Action then)
        {
            // An empty batch or a line with no id does nothing, and `then` is not called.
            if (line == null || chests.Count == 0 || line.Id.Length == 0) return;
            string key = ChestKey(line);
            Handoff.Flags(chests, zdo =>
            {
                int flags = zdo.GetInt(key);
                // Unlike Toggle, Set keeps any bits above the two flags.
                zdo.Set(key, on ? flags | (int)which : flags & ~(int)which);
            }, then);
        }

        public static List<Container> Chests(StorageTerminal line, LineMark mark)
        {
            var list = new List<Container>();
            // A line at tier 0 reaches no chests.
            if (line == null || line.Tier == Niflheim.Cores.CoreTier.None) return list;
            // The scan uses the line creator's access and wards, not the local player's. Opt-outs
            // are still included.
            foreach (Container c in Indexer.AllInRange(line.transform.position, line.EffectiveRadius,
                line.Creator, true))
                if ((Get(line, c) & mark) != 0)
                    list.Add(c);
            return list;
        }
    }
}
