// Stand-in for the Niflheim.Cores library (core tiers, their items, labels, colours and unlocks): written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Niflheim.Cores
{
    // The seven socketable tiers are 1..7; the rest lie outside that range and reach nothing.
    public enum CoreTier
    {
        None = 0,
        Empty = 0,
        Surtling = 1,
        Guck = 2,
        Rime = 3,
        Tar = 4,
        Black = 5,
        Molten = 6,
        Frost = 7,
        Aa = 8,
        Shinmet = 9,
        Infinity = 10,
        Unknown = 11
    }

    public enum CoreFloatStyle { Tumble = 0, Spin = 1, Hover = 2, Still = 3 }

    public static class CoreInfo
    {
        private static readonly string[] Prefabs = { null, "CoreSurtling", "CoreGuck", "CoreRime", "CoreTar", "CoreBlack", "CoreMolten", "CoreFrost" };

        private static readonly Color[] Colours =
        {
            Color.grey,
            new Color(1f, 0.42f, 0.08f), new Color(0.42f, 0.78f, 0.18f), new Color(0.62f, 0.88f, 1f), new Color(0.42f, 0.3f, 0.2f),
            new Color(0.5f, 0.22f, 0.85f), new Color(1f, 0.16f, 0.05f), new Color(0.2f, 0.48f, 1f),
            new Color(0.9f, 0.85f, 0.55f), new Color(0.78f, 0.22f, 1f), Color.white, new Color(0.45f, 0.45f, 0.45f)
        };

        // Host addition: what other mods said the cores are used for, in the order they said it.
        public static readonly List<string> Uses = new List<string>();

        public static void AddUse(string use)
        {
            if (!string.IsNullOrEmpty(use) && !Uses.Contains(use))
            {
                Uses.Add(use);
            }
        }

        public static string ToPrefab(CoreTier tier) => tier >= CoreTier.Surtling && tier <= CoreTier.Frost ? Prefabs[(int)tier] : null;

        public static CoreTier FromPrefab(string prefabName)
        {
            int i = prefabName == null ? -1 : Array.IndexOf(Prefabs, prefabName);
            return i > 0 ? (CoreTier)i : CoreTier.None;
        }

        public static string Label(CoreTier tier) => tier == CoreTier.None ? "No core"
            : Enum.IsDefined(tier) ? tier + " core" : "Core " + (int)tier;

        public static Color Colour(CoreTier tier) => (int)tier >= 0 && (int)tier < Colours.Length ? Colours[(int)tier] : Color.grey;

        // The game's own surtling core: a core in name, but of no tier.
        public static bool IsOrdinaryCore(string prefabName) => prefabName == "SurtlingCore";
    }

    public static class CoreUnlock
    {
        // Whether a tier unlocks by killing its guardian rather than by finding its core.
        public static bool ByKill;

        private static readonly HashSet<CoreTier> Unlocked = new HashSet<CoreTier> { CoreTier.Surtling };

        public static bool Has(CoreTier tier) => Unlocked.Contains(tier);

        public static bool Killed(CoreTier tier) => Unlocked.Contains(tier);

        public static string Words(CoreTier tier)
        {
            string[] where = { null, "the Black Forest", "the Swamp", "the Mountains", "the Plains", "the Mistlands", "the Ashlands", "the Deep North" };
            if (tier < CoreTier.Surtling || tier > CoreTier.Frost)
            {
                return "This core cannot be unlocked.";
            }
            return ByKill ? "Kill the guardian of " + where[(int)tier] + " to unlock the " + CoreInfo.Label(tier).ToLowerInvariant() + "."
                : "Find a " + CoreInfo.Label(tier).ToLowerInvariant() + " in " + where[(int)tier] + " to unlock it.";
        }
    }
}
