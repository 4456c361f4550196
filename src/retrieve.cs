using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// Draws a row's item out of the chests into an inventory, taking the stacks in the
    /// order of each chest's priority and then by stack size.
    /// </summary>
    internal static class Retrieve
    {
        /// <summary>
        /// How many of <paramref name="sample"/> would fit into <paramref name="dest"/>:
        /// the empty slots at full stacks, plus the room left on stacks already there.
        /// </summary>
        public static int Capacity(Inventory dest, ItemDrop.ItemData sample)
        {
            if (dest == null || sample == null || sample.m_shared == null) return 0;

            // At least 1, so an item with a zero max stack still counts one per empty slot.
            int size = Mathf.Max(1, sample.m_shared.m_maxStackSize);
            int room = dest.GetEmptySlots() * size;
            // E.g. 3 empty slots at 50 plus a stack of 40 already there gives 150 + 10 = 160.
            // Unstackable items only count empty slots.
            if (size > 1) room += dest.FindFreeStackSpace(sample.m_shared.m_name, sample.m_worldLevel);
            return room;
        }

        /// <summary>
        /// Moves up to <paramref name="amount"/> of the row's item out of the chests in
        /// <paramref name="ours"/> into <paramref name="dest"/>, clamped to what fits, at
        /// <paramref name="at"/> when the caller has said where it belongs. Returns how
        /// many moved.
        /// </summary>
        public static int Take(Row row, List<Container> ours, Inventory dest, int amount, Vector2i? at = null)
        {
            if (row == null || dest == null || amount <= 0) return 0;

            int capacity = Capacity(dest, row.Sample);
            if (capacity <= 0) return 0;
            amount = Mathf.Min(amount, capacity);

            List<Slot> stacks = new List<Slot>();
            if (ours == null) return 0;

            // The set drops duplicate chests, so no stack is listed twice.
            foreach (Container box in new HashSet<Container>(ours))
            {
                if (box == null || !Writeback.Claim(box)) continue;
                Inventory inv = box.GetInventory();
                if (inv == null) continue;

                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null || item.m_stack <= 0) continue;
                    // Matched on the row's ItemKey, not on the item name alone.
                    if (ItemKey.For(item) == row.Key) stacks.Add(new Slot(box, item));
                }
            }

            Func<Container, int> priority = Priority.Remembered();
            // Ascending: the lowest number is drained first, and within one number the smallest
            // stack first.
            stacks.Sort((a, b) => DrainOrder(a, b, priority));

            int moved = 0;
            HashSet<Container> drained = new HashSet<Container>();

            foreach (Slot slot in stacks)
            {
                if (amount <= 0) break;
                ItemDrop.ItemData item = slot.Item;
                Inventory source = slot.Container.GetInventory();
                // One slot gives at most its own stack.
                int want = Mathf.Min(amount, item.m_stack);

                if (at.HasValue && Accepts(dest, at.Value, item))
                {
                    // The asked for cell first; what it does not take goes wherever
                    // there is room below.
                    int before = item.m_stack;
                    // How many landed is read from the change in the source stack, since the move
                    // may be partial.
                    dest.MoveItemToThis(source, item, want, at.Value.x, at.Value.y);
                    int landed = before - item.m_stack;
                    if (landed > 0)
                    {
                        amount -= landed;
                        moved += landed;
                        want -= landed;
                        drained.Add(slot.Container);
                    }
                    // The rest goes on to the general add only while the stack has items left and
                    // more is wanted.
                    if (item.m_stack <= 0 || want <= 0) continue;
                }

                // A remainder that does not fit whole is skipped, not split smaller. Later slots
                // are still tried.
                if (!dest.CanAddItem(item, want)) continue;

                // The clone keeps quality and world level. Only its count is set.
                ItemDrop.ItemData piece = item.Clone();
                piece.m_stack = want;
                if (!dest.AddItem(piece)) continue;

                // The source is reduced only after AddItem succeeded, so a refused add loses
                // nothing.
                item.m_stack -= want;
                if (item.m_stack <= 0) source.RemoveItem(item);

                amount -= want;
                moved += want;
                drained.Add(slot.Container);
            }

            // One commit per chest touched, after all moves are done.
            foreach (Container box in drained) Writeback.Commit(box);
            if (moved > 0) Writeback.Changed(dest);
            return moved;
        }

        private static bool Accepts(Inventory dest, Vector2i at, ItemDrop.ItemData item)
        {
            // A cell outside the grid is refused, and the item then goes through the general add.
            if (at.x < 0 || at.y < 0 || at.x >= dest.GetWidth() || at.y >= dest.GetHeight()) return false;
            ItemDrop.ItemData there = dest.GetItemAt(at.x, at.y);
            if (there == null) return true;
            // An occupied cell takes the item only with the same name, quality and world level,
            // and while that stack is below full.
            return there.m_shared != null && there.m_shared.m_name == item.m_shared.m_name &&
                   there.m_quality == item.m_quality && there.m_worldLevel == item.m_worldLevel &&
                   there.m_stack < there.m_shared.m_maxStackSize;
        }

        /// <summary>
        /// The chests <see cref="Take"/> would draw from, in order.
        /// </summary>
        public static List<Container> Chests(Row row, int amount)
        {
            List<Container> chests = new List<Container>();
            if (row == null) return chests;

            // Works from the row's own slots, not the chests' live contents, and takes no account
            // of room in the destination.
            List<Slot> stacks = row.Slots.FindAll(s => s.Container != null && s.Item != null);
            Func<Container, int> priority = Priority.Remembered();
            stacks.Sort((a, b) => DrainOrder(a, b, priority));

            HashSet<Container> seen = new HashSet<Container>();
            int got = 0;
            foreach (Slot slot in stacks)
            {
                // E.g. amount 30 with stacks of 10 and 25 in order gives two chests. An amount of
                // 0 or less gives none.
                if (got >= amount) break;
                // A chest holding several stacks is listed once, at its first stack.
                if (seen.Add(slot.Container)) chests.Add(slot.Container);
                got += slot.Item.m_stack;
            }
            return chests;
        }

        private static int DrainOrder(Slot a, Slot b, Func<Container, int> priority)
        {
            int pa = priority(a.Container);
            int pb = priority(b.Container);
            if (pa != pb) return pa.CompareTo(pb);

            // Between equal numbers, the smaller stack first.
            int ga = a.Item != null ? a.Item.m_stack : 0;
            // A missing item counts as a stack of 0.
            int gb = b.Item != null ? b.Item.m_stack : 0;
            return ga.CompareTo(gb);
        }
    }
}
