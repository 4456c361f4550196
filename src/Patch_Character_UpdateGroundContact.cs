using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// While soft landing is on, the highest point of the local player's fall is kept at
    /// the current height, so landing does no fall damage.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
    internal static class Patch_Character_UpdateGroundContact
    {
        /// <summary>
        /// Null when the field is not found, and the prefix then does nothing.
        /// </summary>
        private static readonly FieldInfo HighestInAir = GameCode.Field(typeof(Character), "m_maxAirAltitude");

        private static void Prefix(Character __instance)
        {
            if (!TerminalGui.SoftLanding || HighestInAir == null || __instance != Player.m_localPlayer) return;
            // Runs before the game's update, so the height of the fall measured on landing is
            // about zero.
            HighestInAir.SetValue(__instance, __instance.transform.position.y);
        }
    }
}
