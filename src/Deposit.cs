using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace QUAVEVIO
{
    // Push items into many containers in one pass.
    internal static class Deposit
    {
        // The levels a pull is allowed to settle for.
        internal enum Band { None = 0, FreeSlot = 1, SameKind = 2, TopUp = 3 }

        // Affinity value Role.Affinity gives a chest that is this item's home.
        private const int HomeAffinity = 2;

        // One chest's standing as a destination, worked out once per item.
        private struct Candidate
        {
            public Container Container;
            public int Priority;
            public Band Band;
            public int Affinity;
            public int Held;
            public float SqrDist;
            public float X, Z;
        }

        // Same kind: the same shared item name.
        private static bool SameKind(ItemData a, ItemData b)
        {
            // Null items or null shared data never count as the same kind, so the tallies in Rank
            // skip them.
            if (a == null || b == null || a.m_shared == null || b.m_shared == null)
                return false;
            return a.m_shared.m_name == b.m_shared.m_name;
        }

        private static bool Mergeable(ItemData existing, ItemData incoming)
        {
            if (!SameKind(existing, incoming))
                return false;
            // Unstackable items never merge.
            if (existing.m_shared.m_maxStackSize <= 1)
                return false;
            // Only a stack that still has room and matches quality, variant and world level can
            // merge. A full stack of the same kind counts towards Held but not towards merge
            // space.
            return existing.m_quality == incoming.m_quality
                && existing.m_variant == incoming.m_variant
                && existing.m_worldLevel == incoming.m_worldLevel
                && existing.m_stack < existing.m_shared.m_maxStackSize;
        }

        // Rank the pool for `item`. Only chests that can take some of it come back; a chest that
        // can take nothing is dropped.
        //
        // When `homes` is set, a chest that is this item's home is kept even below `min`.
        public static List<Container> Rank(ItemData item, List<Container> pool, Vector3 origin,
            Band min, bool homes = false)
        {
            List<Container> list = new List<Container>();
            if (item == null || item.m_shared == null || pool == null)
                return list;

            List<Candidate> cand = new List<Candidate>(pool.Count);
            foreach (Container container in pool)
            {
                // A chest with no inventory is skipped.
                if (container.GetInventory() is not { } inv)
                    continue;

                int held = 0;
                int mergeSpace = 0;
                foreach (ItemData d in inv.GetAllItems())
                {
                    // Held counts every stack of the name whatever its quality, while mergeSpace
                    // counts only stacks this item could join. A chest can therefore hold the kind
                    // and still offer no top-up.
                    if (SameKind(d, item)) held += d.m_stack;
                    if (Mergeable(d, item)) mergeSpace += d.GetSpaceLeftInStack();
                }

                // Room needs both an empty slot and the inventory agreeing to take at least one.
                bool room = inv.GetEmptySlots() > 0 && inv.CanAddItem(item, 1);

                Band band;
                // TopUp wins even with no empty slot, because merge space alone is enough to take
                // some.
                if (mergeSpace > 0) band = Band.TopUp;
                else if (held > 0 && room) band = Band.SameKind;
                else if (room) band = Band.FreeSlot;
                else continue;                          // cannot take any of it

                // HomeAffinity (2) marks a home; any other non-zero value is only a hint.
                int affinity = Role.Affinity(container, item);

                // Below the minimum level, unless this chest is the item's home.
                if (band < min && !(homes && affinity == HomeAffinity)) continue;
                Vector3 p = container.transform.position;
                cand.Add(new Candidate
                {
                    Container = container,
                    Priority = Priority.Get(container),
                    Band = band,
                    Affinity = affinity,
                    Held = held,
                    SqrDist = (p - origin).sqrMagnitude,
                    X = p.x,
                    Z = p.z
                });
            }

            // The last keys, X then Z, keep the order fixed between calls for chests at distinct
            // positions.
            cand.Sort(Compare);
            foreach (Candidate c in cand) list.Add(c.Container);
            return list;
        }

        // A chest counts as home when it already holds the kind or is marked home for the item.
        private static bool Home(Candidate c)
        {
            // TopUp also counts, since it is above SameKind.
            return c.Band >= Band.SameKind || c.Affinity == HomeAffinity;
        }

        private static int Compare(Candidate a, Candidate b)
        {
            // A chest with any hint for this item comes before one with none.
            bool hintA = a.Affinity != 0;
            bool hintB = b.Affinity != 0;
            // Any non-zero affinity counts as a hint, so a hinted chest outranks a higher-priority
            // chest with no hint.
            if (hintA != hintB) return hintA ? -1 : 1;

            bool homeA = Home(a);
            bool homeB = Home(b);
            if (homeA != homeB) return homeA ? -1 : 1;      // home chests first

            if (a.Priority != b.Priority) return b.Priority.CompareTo(a.Priority);   // higher first
            if (a.Affinity != b.Affinity) return b.Affinity.CompareTo(a.Affinity);     // a hint beats none
            if (a.Band != b.Band) return b.Band.CompareTo(a.Band);                     // top-up before new slot
            if (a.Held != b.Held) return b.Held.CompareTo(a.Held);                     // fuller first
            // Nearer first, by squared distance, so no square root is taken.
            int c = a.SqrDist.CompareTo(b.SqrDist);
            if (c != 0) return c;
            c = a.X.CompareTo(b.X);
            return c != 0 ? c : a.Z.CompareTo(b.Z);
        }

        // Push some of `item` (a live inventory item) into the pool. Takes down to `min` -
        // push asks TopUp, filling asks SameKind, quickstack passes anything it still holds -
        // and moves what it took. Returns how many left `from`.
        //
        // Every chest in `pool` is claimed before any of them is read.
        public static int Push(Inventory from, ItemData item, int amount, List<Container> pool,
            Vector3 origin, Band min, bool homes = false)
        {
            if (from == null || item == null || item.m_shared == null) return 0;
            // Equipped items, and items not in `from`, are never pushed.
            if (!from.ContainsItem(item) || item.m_equipped) return 0;

            // Zero or negative means the whole stack. With a stack of 50, asking 0 gives 50 and
            // asking 80 is cut to 50.
            if (amount <= 0) amount = item.m_stack;
            amount = Mathf.Min(amount, item.m_stack);
            if (amount <= 0) return 0;

            // Claim the whole pool before reading a single chest.
            var claimed = new List<Container>();
            if (pool != null)
                foreach (Container c in pool)
                    if (c != null && c.GetInventory() != null && Writeback.Claim(c)) claimed.Add(c);

            List<Container> ranked = Rank(item, claimed, origin, min, homes);

            int moved = 0;
            foreach (Container c in ranked)
            {
                if (amount <= 0) break;
                int gave = Fill(c.GetInventory(), item, amount);
                if (gave > 0)
                {
                    amount -= gave;
                    moved += gave;
                    // Only chests that received something are committed.
                    Writeback.Commit(c);
                }
            }

            if (moved > 0)
            {
                // The source stack is reduced once, by the total, after every chest has been
                // filled.
                item.m_stack -= moved;
                if (item.m_stack <= 0) from.RemoveItem(item);
                Writeback.Changed(from);
            }

            return moved;
        }

        // Every stack in the player's inventory, offered to the chests that already have its
        // kind or are its home. Anything worn and the top row stay put. Returns how many moved.
        public static int QuickStack(Inventory from, List<Container> pool, Vector3 origin)
        {
            if (from == null) return 0;

            int moved = 0;
            // Iterates a copy because Push can remove the item from `from`.
            foreach (ItemData d in new List<ItemData>(from.GetAllItems()))
            {
                if (d == null || d.m_shared == null) continue;
                if (d.m_equipped || d.m_gridPos.y == 0) continue;   // worn, or on the top row
                // SameKind with homes set: a home chest that only has a free slot still qualifies.
                moved += Push(from, d, d.m_stack, pool, origin, Band.SameKind, homes: true);
            }

            return moved;
        }

        // Merge into existing stacks first, then open a slot per stack of what will not fit.
        private static int Fill(Inventory inv, ItemData item, int amount)
        {
            int filled = 0;
            foreach (ItemData d in inv.GetAllItems())
            {
                if (amount <= 0) break;
                if (!Mergeable(d, item)) continue;
                int n = Mathf.Min(amount, d.GetSpaceLeftInStack());
                if (n > 0) { d.m_stack += n; amount -= n; filled += n; }
            }

            // At least 1, so a zero max stack size cannot give n = 0 and keep adding empty stacks.
            int cap = Mathf.Max(1, item.m_shared.m_maxStackSize);
            while (amount > 0 && inv.GetEmptySlots() > 0)
            {
                int n = Mathf.Min(amount, cap);
                // Each new slot gets its own clone; the source item keeps its identity until Push
                // reduces it.
                ItemData clone = item.Clone();
                clone.m_stack = n;
                // If the inventory refuses, stop rather than loop on the same empty slot.
                if (!inv.AddItem(clone)) break;
                amount -= n;
                filled += n;
            }
            return filled;
        }
    }
}
