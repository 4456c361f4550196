/*
 * Lets the terminal take over input. While it is open, the inventory reports itself as visible and
 * the inventory and hotkey bar updates are skipped. Opening the inventory first closes the
 * terminal, and the menu update is skipped while SuppressMenu holds.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVEVIO;

/// <summary>
///   Keeps the game from reacting to the same keys while the terminal is open.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsVisible))]
internal static class Patch_InventoryGui_IsVisible
{
    private static void Postfix(ref bool __result)
    {
        if (TerminalGui.IsOpen)
        {
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "Update")]
internal static class Patch_InventoryGui_Update
{
    private static bool Prefix()
    {
        return !TerminalGui.IsOpen;
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class Patch_InventoryGui_Show
{
    private static void Prefix()
    {
        TerminalGui.CloseIfOpen();
    }
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class Patch_Menu_Update
{
    private static bool Prefix()
    {
        return !TerminalGui.SuppressMenu;
    }
}

[HarmonyPatch(typeof(HotkeyBar), "Update")]
internal static class Patch_HotkeyBar_Update
{
    private static bool Prefix()
    {
        return !TerminalGui.IsOpen;
    }
}

[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class Patch_Hud_UpdateCrosshair
{
    /// <summary>
    /// The hover label is a private field, so it is reached through a field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<Hud, TextMeshProUGUI> HoverName = AccessTools.FieldRefAccess<Hud, TextMeshProUGUI>("m_hoverName");

    private static void Postfix(Hud __instance)
    {
        if (!TerminalGui.IsOpen)
        {
            return;
        }

        var label = HoverName(__instance);
        if (label != null)
        {
            // Runs after UpdateCrosshair has filled in the label, so the name of whatever is under
            // the crosshair is cleared while the terminal is open.
            label.text = "";
        }
    }
}
