using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Niflheim.Cores;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;

namespace QUAVEVIO;

// Craft anywhere near a Niflheim storage core. The recipe counts network items as though they
// were in your backpack, and when you press a craft button it pulls what is missing before it
// crafts.
//
// That order is the whole point: the game builds the recipe rows and greys the buttons during
// InventoryGui.Show, and nothing after that probes the bag until the instant you press. So the
// count patch alone would light up craftable but would die on the press. We fetch when a row is
// set up with a shortfall, and we recount on the way in anyway.

// The chests in reach of every active terminal you stand near, and what they hold.
internal static partial class Network
{
    private static readonly List<StorageTerminal> Terminals = new List<StorageTerminal>();
    private static List<Container> _pool = new List<Container>();
    private static List<Container> _ours = new List<Container>();
    /// <summary>
    /// Each entry has two slots: [0] counts all stacks, [1] counts only stacks at or above the
    /// world level.
    /// </summary>
    private static Dictionary<string, int[]> _totals = new Dictionary<string, int[]>();
    private static readonly Dictionary<string, float> NextAsk = new Dictionary<string, float>();
    private static float _freshUntil;

    public static void Register(StorageTerminal t)
    {
        if (t != null && !Terminals.Contains(t)) Terminals.Add(t);
    }

    public static void Unregister(StorageTerminal t)
    {
        Terminals.Remove(t);
    }

    public static void Invalidate()
    {
        _freshUntil = 0f;
    }

    // A look at the network holds for half a second; totals keep all stacks and, apart, those at
    // or above the world level.
    private static void Refresh()
    {
        // Invalidate zeroes this time so the next call looks again at once.
        if (Time.time < _freshUntil) return;
        _freshUntil = Time.time + 0.5f;

        // The lists are replaced before the player check, so with no local player the network
        // reads as empty.
        _pool = new List<Container>();
        _ours = new List<Container>();
        _totals = new Dictionary<string, int[]>();

        Player player = Player.m_localPlayer;
        if (player == null) return;

        Vector3 position = player.transform.position;
        long playerId = player.GetPlayerID();
        HashSet<Container> seen = new HashSet<Container>();

        // Walking backwards lets destroyed terminals be removed without skipping the next one.
        for (int i = Terminals.Count - 1; i >= 0; i--)
        {
            StorageTerminal terminal = Terminals[i];
            if (terminal == null)
            {
                Terminals.RemoveAt(i);
                continue;
            }
            if (terminal.Tier == default(CoreTier)) continue;

            float radius = terminal.EffectiveRadius;
            // You must stand within a terminal's radius, and its chests are then gathered around
            // the terminal itself.
            if (Vector3.Distance(position, terminal.transform.position) > radius) continue;

            foreach (Container container in Indexer.Containers(terminal.transform.position, radius, playerId, false))
            {
                // A chest in reach of two terminals is counted once.
                if (seen.Add(container)) _pool.Add(container);
            }
        }

        foreach (Container container in _pool)
        {
            // Only claimed chests are counted and taken from. Unclaimed ones stay in _pool so
            // AskIfShort can find them.
            if (!Writeback.Claim(container)) continue;
            Inventory inventory = container.GetInventory();
            if (inventory == null) continue;

            _ours.Add(container);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                if (!_totals.TryGetValue(item.m_shared.m_name, out int[] total))
                    _totals[item.m_shared.m_name] = total = new int[2];
                total[0] += item.m_stack;
                if (item.m_worldLevel >= Game.m_worldLevel) total[1] += item.m_stack;
            }
        }
    }

    // When the bag is short of an item, hand over the chests that hold it; each name is asked
    // about at most once every three seconds.
    public static void AskIfShort(string name, int needed)
    {
        Player player = Player.m_localPlayer;
        if (player == null || needed <= 0) return;
        // BagCount counts the bag alone, because the network total must not hide the shortfall.
        if (CraftContext.BagCount(player.GetInventory(), name, -1, true) >= needed) return;

        if (NextAsk.TryGetValue(name, out float next) && Time.time < next) return;
        // The next time is set before looking, so a search that finds nothing is throttled too.
        NextAsk[name] = Time.time + 3f;

        Refresh();
        List<Container> holding = new List<Container>();
        foreach (Container container in _pool)
        {
            if (container == null || Writeback.Mine(container)) continue;
            Inventory inventory = container.GetInventory();
            if (inventory != null && inventory.ContainsItemByName(name)) holding.Add(container);
        }

        if (holding.Count > 0)
            Handoff.With(holding, _ => Invalidate(), true);
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel)
    {
        if (item == null || item.m_shared == null || item.m_shared.m_name != name) return false;
        // A quality of -1 matches any quality.
        if (quality >= 0 && item.m_quality != quality) return false;
        return !worldLevel || item.m_worldLevel >= Game.m_worldLevel;
    }

    // Take up to amount from the claimed chests, in remembered priority order; returns how many
    // were taken.
    public static int Take(string name, int amount, int quality, bool worldLevel)
    {
        Refresh();
        int taken = 0;

        // Sorting works on a copy, so _ours keeps its order.
        List<Container> ordered = new List<Container>(_ours);
        ordered.RemoveAll(c => c == null);
        Func<Container, int> priority = Priority.Remembered();
        ordered.Sort((a, b) => priority(a).CompareTo(priority(b)));

        foreach (Container container in ordered)
        {
            if (amount <= 0) break;
            // Each chest is claimed again right before it is emptied.
            if (container == null || container.GetInventory() == null || !Writeback.Claim(container)) continue;

            Inventory inventory = container.GetInventory();
            bool changed = false;
            // This walks a copy, because RemoveItem changes the list underneath.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (amount <= 0) break;
                if (!Matches(item, name, quality, worldLevel)) continue;

                int part = Mathf.Min(amount, item.m_stack);
                item.m_stack -= part;
                if (item.m_stack <= 0) inventory.RemoveItem(item);
                amount -= part;
                taken += part;
                changed = true;
            }

            if (changed) Writeback.Commit(container);
        }

        // The totals are stale once anything has been taken.
        Invalidate();
        return taken;
    }

    // What the claimed chests hold of an item, counted as Take would find it.
    public static int Count(string name, int quality, bool matchWorldLevel)
    {
        Refresh();
        // The totals ignore quality, so only a particular quality is tallied afresh.
        if (quality < 0) return _totals.TryGetValue(name, out int[] total) ? total[matchWorldLevel ? 1 : 0] : 0;
        int count = 0;
        foreach (Container container in _ours)
        {
            Inventory inventory = container != null ? container.GetInventory() : null;
            if (inventory == null) continue;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        }
        return count;
    }
}

// Whether a count or removal on the bag is being asked inside a recipe or piece check, and not
// by our own look at what the bag alone holds.
internal static class CraftContext
{
    public static int Depth;
    public static int Raw;

    /// <summary>
    /// Raw is nonzero during our own bag-only counts, and those must not have the network added.
    /// Depth counts nested patched calls.
    /// </summary>
    public static bool Active => Depth > 0 && Raw == 0 && QUAVEVIOPlugin.CraftFromNetwork.Value;

    public static bool IsLocalBag(Inventory inv)
    {
        Player player = Player.m_localPlayer;
        return player != null && inv != null && inv == player.GetInventory();
    }

    public static int BagCount(Inventory inv, string name, int quality, bool matchWorldLevel)
    {
        // The finally puts Raw back even when CountItems throws.
        Raw++;
        try
        {
            return inv.CountItems(name, quality, matchWorldLevel);
        }
        finally
        {
            Raw--;
        }
    }
}

// The count: while a recipe or piece is checked, paid for or shown, asking whether you hold 3
// counts your backpack plus what the network reaches.
[HarmonyPatch]
internal static class Patch_CraftContext
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Player), "HaveRequirements",
            new[] { typeof(Piece), AccessTools.Inner(typeof(Player), "RequirementMode") });
        yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems));
        yield return AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources));
        // This is what greys a recipe's button: the row shows green or red depending on what it
        // finds here at the moment the window opens, and nothing is consulted again until a row
        // is set up.
        yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement));
    }

    private static void Prefix() => CraftContext.Depth++;
    /// <summary>
    /// A finalizer runs even when the original throws, so Depth stays balanced.
    /// </summary>
    private static void Finalizer() => CraftContext.Depth--;
}

// Fetch when a recipe row is set up short. The row is checked with the same count the greying
// uses, so this is asked of exactly the recipes about to be greyed.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
internal static class Patch_InventoryGui_SetupRequirement
{
    private static void Prefix(Piece.Requirement req, Player player, int quality, int craftMultiplier)
    {
        if (!QUAVEVIOPlugin.CraftFromNetwork.Value || player == null || player != Player.m_localPlayer) return;
        if (req == null || req.m_resItem == null) return;
        // The need is the per-quality amount times the multiplier, so 4 × 2 asks for 8.
        Network.AskIfShort(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality) * craftMultiplier);
    }
}

// Crafting starts from a fresh look at the network.
[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class Patch_InventoryGui_DoCrafting
{
    private static void Prefix() => Network.Invalidate();
}

// Placing a piece: refuse with the usual message when neither the bag nor the network covers
// the cost.
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class Patch_Player_TryPlacePiece
{
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (!QUAVEVIOPlugin.CraftFromNetwork.Value || __instance != Player.m_localPlayer) return true;
        // Start from a fresh look before the check.
        Network.Invalidate();
        // HaveRequirements is itself patched to count the network. When it passes, the game places
        // the piece and pays through the patched ConsumeResources.
        if (__instance.NoCostCheat() || __instance.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return true;
        __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
        // Setting the result and returning false skips the original and refuses the placement.
        __result = false;
        return false;
    }
}

// Add what the network holds of this item to the backpack's count.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
internal static class Patch_Inventory_CountItems
{
    private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
    {
        if (!CraftContext.Active || !CraftContext.IsLocalBag(__instance)) return;
        __result += Network.Count(name, quality, matchWorldLevel);
    }
}

// A recipe counts what it finds in the backpack; when that comes to less than the recipe asks
// for, it removes the rest through here. Only the shortfall is ours to take.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
internal static class Patch_Inventory_RemoveItemByName
{
    private static bool Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
    {
        if (!CraftContext.Active || !CraftContext.IsLocalBag(__instance)) return true;

        int fromBag = CraftContext.BagCount(__instance, name, itemQuality, worldLevelBased);
        // When the bag covers everything, the original runs untouched.
        if (fromBag >= amount) return true;

        int shortfall = amount - fromBag;
        int took = Network.Take(name, shortfall, itemQuality, worldLevelBased);
        if (took < shortfall)
            QUAVEVIOPlugin.Log.LogWarning($"wanted {shortfall} more {name} from the network and found {took}; a chest changed or is in use");

        // What the bag alone covers is the game's to take; we took the rest already.
        amount = fromBag;
        return fromBag > 0;
    }
}
