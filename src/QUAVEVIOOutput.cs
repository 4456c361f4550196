using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace QUAVEVIO;

/// <summary>
///   Something a machine made, marked with the id of that machine, until one of the machine's lines takes it up.
/// </summary>
public class MachineOutput : MonoBehaviour
{
    internal const string SourceKey = "quavevio_output_from";

    /// <summary>
    ///   The machine a smelter is at this moment inside Spawn, so whatever that smelter makes while being asked is
    ///     attributed to it.
    /// </summary>
    internal static Machine Spawning;

    /// <summary>
    /// Holds the live marked drops for each machine id; a set is removed as soon as it is empty.
    /// </summary>
    private static readonly Dictionary<string, HashSet<MachineOutput>> Outputs = new Dictionary<string, HashSet<MachineOutput>>();

    private static readonly Action<ItemDrop> LoadFn = GameCode.Method<Action<ItemDrop>>(typeof(ItemDrop), "Load");
    private static readonly Action<ItemDrop> SaveFn = GameCode.Method<Action<ItemDrop>>(typeof(ItemDrop), "Save");

    internal ItemDrop Item;

    private string _source = "";
    private ZNetView _view;

    private void Awake()
    {
        Item = GetComponent<ItemDrop>();
        _view = GetComponent<ZNetView>();
        if (_view == null || !_view.IsValid())
        {
            return;
        }

        _source = _view.GetZDO().GetString(SourceKey);
        if (_source.Length == 0)
        {
            return;
        }

        if (!Outputs.TryGetValue(_source, out var held))
        {
            Outputs[_source] = held = new HashSet<MachineOutput>();
        }

        held.Add(this);
    }

    private void OnDestroy()
    {
        // A drop that was unmarked when it woke kept an empty source and was never indexed.
        if (string.IsNullOrEmpty(_source) || !Outputs.TryGetValue(_source, out var held))
        {
            return;
        }

        held.Remove(this);
        if (held.Count == 0)
        {
            Outputs.Remove(_source);
        }
    }

    internal static List<MachineOutput> For(string machine)
    {
        // A copy is handed out because committing a drop destroys it, and OnDestroy then removes
        // it from the very set being read.
        return !string.IsNullOrEmpty(machine) && Outputs.TryGetValue(machine, out var held) ? new List<MachineOutput>(held) : new List<MachineOutput>();
    }

    internal static bool Tagged(ItemDrop item)
    {
        var view = item != null ? item.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() && view.GetZDO().GetString(SourceKey).Length > 0;
    }

    /// <summary>
    ///   A machine's output is taken up one item at a time and handed towards each line's own destination, so it must never
    ///     be packed down into fewer, fuller piles behind the machine's back.
    /// </summary>
    public static ItemDrop StackCandidate(ItemDrop item)
    {
        return Tagged(item) ? null : item;
    }

    internal static void Track(ItemDrop item)
    {
        if (Tagged(item) && item.GetComponent<MachineOutput>() == null)
        {
            item.gameObject.AddComponent<MachineOutput>();
        }
    }

    /// <summary>
    ///   Whether this is still the machine's output, close to the machine, owned here and not empty once loaded. A drop
    ///     owned elsewhere has its ownership requested and is tried again later.
    /// </summary>
    internal bool Eligible(Machine machine)
    {
        // Without both Load and Save the stack can be neither read nor written back, so nothing is
        // ever taken.
        if (LoadFn == null || SaveFn == null)
        {
            return false;
        }

        if (Item == null || !gameObject.activeInHierarchy || _view == null || !_view.IsValid())
        {
            return false;
        }

        // A mark changed or cleared since waking no longer matches the machine this drop was
        // indexed under.
        if (_view.GetZDO().GetString(SourceKey) != _source)
        {
            return false;
        }

        // 100 is ten squared, so the drop must lie within ten units of the machine.
        if ((transform.position - machine.transform.position).sqrMagnitude > 100f)
        {
            return false;
        }

        // Only the owner changes the stack; this pass refuses, and a later pass retries once
        // ownership has arrived.
        if (!_view.IsOwner())
        {
            Item.RequestOwn();
            return false;
        }

        LoadFn(Item);
        return Item.m_itemData.m_stack > 0;
    }

    internal bool Commit(List<Container> ours, Vector3 origin)
    {
        var data = Item.m_itemData;
        // When nothing is delivered, the drop is left untouched and false is returned.
        if (Machine.Deliver(data, data.m_stack, ours, origin) <= 0)
        {
            return false;
        }

        // A fully delivered drop is destroyed for everyone, while a partly delivered one saves its
        // smaller stack back.
        if (data.m_stack <= 0)
        {
            _view.Destroy();
        }
        else
        {
            SaveFn(Item);
        }

        return true;
    }
}

/// <summary>
///   Remembers which machine is making something while a smelter's Spawn runs.
/// </summary>
[HarmonyPatch(typeof(Smelter), "Spawn")]
internal static class Patch_Smelter_Spawn
{
    /// <summary>
    /// The previous machine is kept in __state so that a nested Spawn restores the outer one
    /// afterwards.
    /// </summary>
    private static void Prefix(Smelter __instance, out Machine __state)
    {
        __state = MachineOutput.Spawning;
        MachineOutput.Spawning = Machine.From(__instance);
    }

    /// <summary>
    /// This runs even when Spawn throws, so Spawning always falls back to the outer value;
    /// returning the exception rethrows it unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception, Machine __state)
    {
        MachineOutput.Spawning = __state;
        return __exception;
    }
}

/// <summary>
///   Marks what a machine makes while a line is collecting from it, so that line picks it up instead of it being left
///     as an ordinary drop.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew), typeof(ItemDrop), typeof(bool))]
internal static class Patch_ItemDrop_OnCreateNew
{
    private static void Postfix(ItemDrop item)
    {
        var machine = MachineOutput.Spawning;
        if (machine == null || item == null || !machine.Valid)
        {
            return;
        }

        if (machine.CollectingLine() == null)
        {
            machine.Trace("made something; no line is collecting from it, left as an ordinary drop");
            return;
        }

        var zone = machine.GetComponent<ZNetView>();
        var view = item.GetComponent<ZNetView>();
        // The mark is written only when this client owns both the machine and the drop.
        if (zone == null || !zone.IsOwner() || view == null || !view.IsValid() || !view.IsOwner())
        {
            machine.Trace("made something but the drop could not be marked");
            return;
        }

        machine.EnsureId();
        var id = machine.Id;
        // An empty id cannot be used, because a drop with an empty mark counts as unmarked and is
        // never indexed.
        if (id.Length == 0)
        {
            machine.Trace("made something but the machine has no name yet");
            return;
        }

        view.GetZDO().Set(MachineOutput.SourceKey, id);
        // The drop's own Awake ran before the mark was set, so it has to be tracked here.
        MachineOutput.Track(item);
        machine.Trace("made " + item.m_itemData.m_shared.m_name + ", marked for collection");
    }
}

/// <summary>
///   Tracks marked drops whenever they wake, load or update.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), "Awake")]
internal static class Patch_ItemDrop_Awake
{
    /// <summary>
    /// Tracking is repeated on wake, load and update because a drop may only get its mark with
    /// later data; Track never adds a second component.
    /// </summary>
    private static void Postfix(ItemDrop __instance)
    {
        MachineOutput.Track(__instance);
    }
}

[HarmonyPatch(typeof(ItemDrop), "Load")]
internal static class Patch_ItemDrop_Load
{
    private static void Postfix(ItemDrop __instance)
    {
        MachineOutput.Track(__instance);
    }
}

[HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
internal static class Patch_ItemDrop_SlowUpdate
{
    private static void Prefix(ItemDrop __instance)
    {
        MachineOutput.Track(__instance);
    }
}

[HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
internal static class Patch_ItemDrop_AutoStackItems
{
    private static bool Prefix(ItemDrop __instance)
    {
        return !MachineOutput.Tagged(__instance);
    }

    /// <summary>
    /// Every GetComponent call that returns an ItemDrop is followed by StackCandidate, so a marked
    /// neighbour comes back as null.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            yield return instruction;

            if (instruction.operand is MethodInfo method && method.Name == "GetComponent" && method.ReturnType == typeof(ItemDrop))
            {
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MachineOutput), nameof(MachineOutput.StackCandidate)));
            }
        }
    }
}
