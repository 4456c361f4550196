using System.Collections.Generic;
using UnityEngine;

namespace QUAVEVIO
{
    // (container, slot) back to the live item. Both halves are needed: the container alone
    // cannot tell two stacks of the same kind apart, and a transfer or withdraw needs the
    // exact ItemData to move.
    internal struct Slot
    {
        public Container Container;
        public ItemDrop.ItemData Item;
        /// <summary>
        /// Item is the live ItemData, not a copy, so later changes to the chest show through.
        /// </summary>
        public Slot(Container c, ItemDrop.ItemData i) { Container = c; Item = i; }
    }

    // One distinct item across every chest. Total over Slots gives the count. Sample is kept
    // for its icon and name.
    internal class Row
    {
        public string Key;
        public ItemDrop.ItemData Sample;
        /// <summary>
        /// Total is the sum of m_stack over every slot added in Build.
        /// </summary>
        public int Total;
        public readonly List<Slot> Slots = new List<Slot>();
    }
}
