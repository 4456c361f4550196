/*
 * Maps a core tier to its line speed and its reach. Tier n uses index n-1 in both the PerSecond
 * table and the configured caps, and tiers outside the table give 0. Effective combines the floor
 * and the cap to limit a requested radius.
 */
using Niflheim.Cores;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>What each core tier allows: how fast a line moves and how far
    /// a stand reaches.</summary>
    internal static class Tiers
    {
        public static string TooWeak => Txt.T("quavevio_core_too_weak");

        /// <summary>Items per second, scaled by the configured line speed.</summary>
        public static float Rate(CoreTier tier)
        {
            int i = Index(tier);
            // Line speed below 0.1 is treated as 0.1. For example, tier 3 at speed 0.5 moves 3
            // items per second.
            return i >= 0 ? PerSecond[i] * Mathf.Max(0.1f, QUAVEVIOPlugin.LineSpeed.Value) : 0f;
        }

        /// <summary>The furthest a stand with this core may reach.</summary>
        public static float Cap(CoreTier tier)
        {
            int i = Index(tier);
            return i >= 0 ? Mathf.Max(0f, QUAVEVIOPlugin.Caps[i].Value) : 0f;
        }

        private static int Index(CoreTier tier)
        {
            // Tier 1 maps to index 0. Tiers at 0 or below, or past the seven table entries, give
            // -1, so both Rate and Cap return 0 for them.
            int i = (int)tier - 1;
            if (i < 0 || i >= PerSecond.Length)
            {
                return -1;
            }
            return i;
        }

        /// <summary>The least reach, never above the cap.</summary>
        public static float Floor(CoreTier tier) => Mathf.Min(QUAVEVIOPlugin.MinRadius.Value, Cap(tier));

        /// <summary>The asked-for radius held between the floor and the cap;
        /// none at all without a working core.</summary>
        public static float Effective(CoreTier tier, float requested)
        {
            float cap = Cap(tier);
            // A cap of 0 or less means no reach at all, whatever the floor or the request.
            if (cap <= 0f)
            {
                return 0f;
            }
            // With MinRadius 5 and a cap of 20, a request of 3 becomes 5 and a request of 30
            // becomes 20. If MinRadius is above the cap, the floor drops to the cap.
            return Mathf.Clamp(requested, Floor(tier), cap);
        }

        private static readonly float[] PerSecond = { 2f, 4f, 6f, 8f, 12f, 16f, 24f };
    }
}
