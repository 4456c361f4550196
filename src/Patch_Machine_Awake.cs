/*
 * Attaches one Machine component to the networked object of each smelter, fireplace, cooking
 * station and shield generator as it starts up.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace QUAVEVIO;

[HarmonyPatch]
internal static class Patch_Machine_Awake
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Smelter), "Awake");
        yield return AccessTools.Method(typeof(Fireplace), "Awake");
        yield return AccessTools.Method(typeof(CookingStation), "Awake");
        yield return AccessTools.Method(typeof(ShieldGenerator), "Start");
    }

    private static void Postfix(Component __instance)
    {
        // The network view can be on the same object or on a parent.
        var view = __instance.GetComponent<ZNetView>() ?? __instance.GetComponentInParent<ZNetView>();
        // The check against an existing Machine stops a second one being added when several
        // patched components share a view.
        if (view != null && view.IsValid() && view.GetComponent<Machine>() == null)
        {
            view.gameObject.AddComponent<Machine>();
        }
    }
}
