/*
 * Merges partial stacks of the same item across a pool of chests. Each chest must first pass
 * Writeback.Claim, and only claimed chests are read or changed. Stackable items are grouped by
 * everything that must match for stacks to join. Within each group, items flow from the
 * lowest-priority, emptiest stacks into the highest-priority, fullest ones. Every chest whose
 * contents changed goes to Writeback.Commit at the end.
 */
using System.Collections.Generic;

namespace QUAVEVIO
{
    /// <summary>Merges partial stacks of one thing across every chest in a pool.</summary>
    internal static class Tidy
    {
        /// <summary>One pass over the pool.</summary>
        /// <remarks>
        /// The stacks are found once, bucketed by what could be stacked
        /// together, so this is linear in the number of items rather than in
        /// the square of it. Returns how many stacks were emptied.
        /// </remarks>
        public static int Run(List<Container> pool)
        {
            // Null chests, chests without an inventory and chests that Claim refuses are left out
            // of the pass entirely.
            List<Container> claimed = new List<Container>();
            foreach (Container c in pool)
            {
                if (c != null && c.GetInventory() != null && Writeback.Claim(c))
                {
                    claimed.Add(c);
                }
            }

            // Bucketed by what could be stacked together: name, quality,
            // variant, world level and custom data make up the key.
            var buckets = new Dictionary<string, List<Slot>>();
            foreach (Container chest in claimed)
            {
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                {
                    if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize <= 1)
                    {
                        continue; // what cannot stack is Sort's business
                    }
                    // The key combines name, quality, variant and world level; custom data is
                    // added only when present.
                    string key = item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_variant + "|" + item.m_worldLevel;
                    if (item.m_customData != null && item.m_customData.Count > 0)
                    {
                        key += "|" + ItemKey.CustomData(item.m_customData);
                    }
                    if (!buckets.TryGetValue(key, out List<Slot> stacks))
                    {
                        buckets[key] = stacks = new List<Slot>();
                    }
                    stacks.Add(new Slot(chest, item));
                }
            }

            int stacksEmptied = 0;
            var touched = new HashSet<Container>();
            // The priority lookup is fetched once and used for every comparison in the pass.
            System.Func<Container, int> priority = Priority.Remembered();
            foreach (List<Slot> stacks in buckets.Values)
            {
                // A stack alone has nothing to merge into.
                if (stacks.Count < 2)
                {
                    continue;
                }
                // Highest priority first and, within one, fullest first: the
                // front is filled and the back is drained.
                stacks.Sort((a, b) =>
                {
                    int pa = priority(a.Container);
                    int pb = priority(b.Container);
                    if (pa != pb)
                    {
                        return pb.CompareTo(pa);
                    }
                    return b.Item.m_stack.CompareTo(a.Item.m_stack);
                });

                // Worked example with a stack size of 50 and stacks 40, 30, 10: the 40 takes 10
                // from the 10-stack, which empties and is removed. The 40-stack is now full, so
                // keep moves on and meets give, which ends the pass at 50 and 30.
                int keep = 0;
                int give = stacks.Count - 1;
                while (keep < give)
                {
                    ItemDrop.ItemData kept = stacks[keep].Item;
                    ItemDrop.ItemData taken = stacks[give].Item;
                    int room = kept.m_shared.m_maxStackSize - kept.m_stack;
                    if (room <= 0)
                    {
                        keep++;
                        continue;
                    }
                    // Moves whichever is smaller: the room in the front stack, or all of the back
                    // stack.
                    int move = room < taken.m_stack ? room : taken.m_stack;
                    kept.m_stack += move;
                    taken.m_stack -= move;
                    touched.Add(stacks[keep].Container);
                    touched.Add(stacks[give].Container);
                    if (taken.m_stack <= 0)
                    {
                        // An emptied stack leaves its chest's inventory, and the next stack back
                        // becomes the giver.
                        stacks[give].Container.GetInventory().RemoveItem(taken);
                        stacksEmptied++;
                        give--;
                    }
                }
            }
            foreach (Container c in touched)
            {
                // Only chests whose stacks changed are committed.
                Writeback.Commit(c);
            }
            return stacksEmptied;
        }
    }
}
