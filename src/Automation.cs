using System.Collections.Generic;
using UnityEngine;

namespace QUAVEVIO;

// Line automation. Tick runs at most once every half second; each run
// serves one machine that is mine and active. Machines are ordered by id
// and the starting point rotates on a cursor, so each gets its turn.
// Busy is held to keep other scans out of the middle of a cycle.
internal static class Automation
{
    internal static bool Busy;

    private static float _next;
    private static readonly Dictionary<string, float> _budget = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> _budgetAt = new Dictionary<string, float>();

    private static readonly Dictionary<StorageTerminal, List<Container>> _inputs =
        new Dictionary<StorageTerminal, List<Container>>();

    private static readonly Dictionary<StorageTerminal, List<Container>> _outputs =
        new Dictionary<StorageTerminal, List<Container>>();

    private static int _cursor;

    // How many more items this line may begin now. Replenished by elapsed
    // time at the tier's rate, banked and capped at one second of intake
    // (at least one item) so a station never bursts on a stockpile.
    internal static int Allowance(StorageTerminal line)
    {
        float rate = Tiers.Rate(line.Tier);
        // A rate of zero or less never accrues and leaves the bank untouched.
        if (rate <= 0f) return 0;

        string id = line.Id;
        float now = Time.unscaledTime;
        float banked;
        // A line seen for the first time starts with one item banked, so it can begin at once.
        if (!_budget.TryGetValue(id, out banked)) banked = 1f;
        float last;
        if (!_budgetAt.TryGetValue(id, out last)) last = now;
        // Example: rate 4, banked 1.5, 0.5 s elapsed gives min(3.5, 4) = 3.5, so 3 items. At rate
        // 0.25 the cap is still 1.
        banked = Mathf.Min(banked + (now - last) * rate, Mathf.Max(1f, rate));
        _budget[id] = banked;
        _budgetAt[id] = now;
        return Mathf.FloorToInt(banked);
    }

    internal static void Spend(StorageTerminal line, int items)
    {
        float banked;
        // Spend only reduces a bank that Allowance has created, and never goes below zero.
        if (items > 0 && _budget.TryGetValue(line.Id, out banked))
            _budget[line.Id] = Mathf.Max(0f, banked - items);
    }

    // The containers a line stages from, ranked by the remembered priority;
    // cached until the next tick.
    internal static List<Container> Inputs(StorageTerminal line)
    {
        List<Container> chests;
        if (_inputs.TryGetValue(line, out chests)) return chests;
        chests = Line.Chests(line, LineMark.Input);
        System.Func<Container, int> priority = Priority.Remembered();
        // Lower priority values come first. Equal priorities may appear in any order, since
        // List.Sort is not stable.
        chests.Sort((a, b) => priority(a).CompareTo(priority(b)));
        _inputs[line] = chests;
        return chests;
    }

    internal static List<Container> Outputs(StorageTerminal line)
    {
        List<Container> chests;
        if (!_outputs.TryGetValue(line, out chests)) _outputs[line] = chests = Line.Chests(line, LineMark.Output);
        return chests;
    }

    internal static void Tick()
    {
        if (Busy || Time.unscaledTime < _next || ZNetScene.instance == null) return;
        // The next run is scheduled before any work, so a run that throws still waits half a
        // second.
        _next = Time.unscaledTime + 0.5f;
        // Chest lists are rebuilt at most once per tick.
        _inputs.Clear();
        _outputs.Clear();
        // unregistration is lazy, so destroyed machines can linger in the list
        Machine.Instances.RemoveAll(m => m == null);
        if (StorageTerminal.All.Count == 0) return;

        List<Machine> machines = new List<Machine>();
        Dictionary<Machine, string> ids = new Dictionary<Machine, string>();
        foreach (Machine machine in Machine.Instances)
        {
            if (!machine.Mine || !machine.gameObject.activeInHierarchy) continue;
            machine.EnsureId();
            ids[machine] = machine.Id;
            machines.Add(machine);
        }

        if (machines.Count == 0) return;
        // Ordinal ordering by id keeps the cursor pointing at the same machine from tick to tick.
        machines.Sort((a, b) => string.CompareOrdinal(ids[a], ids[b]));
        for (int k = 0; k < machines.Count; k++)
        {
            // Example: with 3 machines and the cursor at 2, machines are tried in the order 2, 0,
            // 1.
            int index = (_cursor + k) % machines.Count;
            if (!machines[index].Serve()) continue;
            // If no machine serves, the cursor stays put.
            _cursor = (index + 1) % machines.Count;
            return;
        }
    }
}
