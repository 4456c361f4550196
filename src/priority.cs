using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// The order chests are drawn from, as a number kept on the chest itself.
    ///
    /// Left unset it reads 0 on every chest, which leaves the order as it was.
    /// </summary>
    internal static class Priority
    {
        /// <summary>
        /// The key under which the number is stored on each chest. Renaming it makes every existing
        /// chest read 0.
        /// </summary>
        public const string Key = "quavevio_priority";
        public const int Min = -100000;
        public const int Max = 100000;

        /// <summary>
        /// Read live, not remembered, because the number lives on the chest and can be
        /// changed at any time, also while the chest is open.
        /// </summary>
        public static int Get(Container c)
        {
            ZDO zdo = Writeback.Zdo(c);
            // A stored value out of range is clamped on read, e.g. 250000 reads as 100000.
            return zdo == null ? 0 : Mathf.Clamp(zdo.GetInt(Key, 0), Min, Max);
        }

        /// <summary>
        /// Reads each chest at most once. A sort reads the same chest more than once while
        /// it runs, so the first number read is the one it uses.
        /// </summary>
        public static Func<Container, int> Remembered()
        {
            // A new cache on each call, so every sort sees numbers changed since the last one.
            Dictionary<Container, int> known = new Dictionary<Container, int>();
            return c =>
            {
                int p;
                // Also gives the comparer one value per chest for the whole sort, even if the
                // stored number changes while it runs.
                if (!known.TryGetValue(c, out p)) known[c] = p = Get(c);
                return p;
            };
        }

        /// <summary>
        /// Writes a whole order at once, the first chest getting the highest number, and
        /// calls <paramref name="then"/> when it is done.
        /// </summary>
        public static void SetOrder(List<Container> order, Action then = null)
        {
            // What each chest gets is worked out before anything is sent.
            Dictionary<ZDO, int> numbers = new Dictionary<ZDO, int>();
            for (int i = 0; i < order.Count; i++)
            {
                ZDO zdo = Writeback.Zdo(order[i]);
                // With three chests, the first gets 3, then 2, then 1. A chest without a ZDO is
                // skipped but still uses up its number.
                if (zdo != null) numbers[zdo] = Mathf.Clamp(order.Count - i, Min, Max);
            }

            Handoff.Flags(order, zdo =>
            {
                int p;
                if (numbers.TryGetValue(zdo, out p)) zdo.Set(Key, p);
            }, then);
        }
    }
}
