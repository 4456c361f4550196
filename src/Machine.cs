using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// A station (smelter, charcoal kiln, fire, oven, grill or shield generator) that a line serves without being
    /// pressed by hand. It is the game's own station plus this component, which feeds it and empties it.
    /// </summary>
    public class Machine : MonoBehaviour
    {
        private ZNetView _view;
        private Smelter _smelter;
        private Fireplace _fire;
        private CookingStation _cooking;
        private ShieldGenerator _shield;
        private bool _collectFirst;
        private bool _inputFirst;
        /// <summary>
        /// The last trace and its time let a repeated message be dropped.
        /// </summary>
        private string _lastTrace;
        private float _lastTraceAt;
        /// <summary>
        /// Once set, this stays set for the life of the component, and its cooking station is never
        /// collected from again.
        /// </summary>
        private bool _cannotEmpty;

        internal Sprite MovedIn;
        internal Sprite MovedOut;
        /// <summary>
        /// -1 means nothing has been moved in yet.
        /// </summary>
        internal float MovedInAt = -1f;
        internal float MovedOutAt = -1f;

        private static readonly Action<Smelter, long> SmelterFuel =
            GameCode.Method<Action<Smelter, long>>(typeof(Smelter), "RPC_AddFuel");

        private static readonly Action<Smelter, long, string, bool> SmelterOre =
            GameCode.Method<Action<Smelter, long, string, bool>>(typeof(Smelter), "RPC_AddOre");

        private static readonly Action<Fireplace, long> FireFuel =
            GameCode.Method<Action<Fireplace, long>>(typeof(Fireplace), "RPC_AddFuel");

        private static readonly Action<CookingStation, long> CookingFuel =
            GameCode.Method<Action<CookingStation, long>>(typeof(CookingStation), "RPC_AddFuel");

        private static readonly Action<ShieldGenerator, long> ShieldFuel =
            GameCode.Method<Action<ShieldGenerator, long>>(typeof(ShieldGenerator), "RPC_AddFuel");

        // The game's SetSlot is private and its arguments after the slot are filled with empty values, so it is
        // taken through reflection and is null when it is absent, which leaves that station to be emptied by hand.
        private static readonly System.Reflection.MethodInfo SetCookingSlot =
            GameCode.Info(typeof(CookingStation), "SetSlot");

        // Every machine this side knows about, so a line can find the ones in its range.
        internal static readonly List<Machine> Instances = new List<Machine>();

        /// <summary>
        /// The network view can sit on the station itself or on a parent, and the machine is looked
        /// up on the view's object.
        /// </summary>
        internal static Machine From(Component station)
        {
            if (station == null) return null;
            var view = station.GetComponent<ZNetView>() ?? station.GetComponentInParent<ZNetView>();
            return view == null ? null : view.GetComponent<Machine>();
        }

        internal bool Valid => _view != null && _view.IsValid();

        internal bool Mine => Valid && _view.IsOwner();

        /// <summary>
        /// Empty while the view is invalid or before the owner has given it an id.
        /// </summary>
        internal string Id
        {
            get { return Valid ? _view.GetZDO().GetString("quavevio_id", "") : ""; }
        }

        internal void EnsureId()
        {
            // Only the owner writes the id, so two clients never make different ones. The "N"
            // format gives 32 hex digits with no hyphens.
            if (!Valid || !_view.IsOwner()) return;
            var zdo = _view.GetZDO();
            if (zdo.GetString("quavevio_id", "").Length == 0)
                zdo.Set("quavevio_id", Guid.NewGuid().ToString("N"));
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            // A machine without a valid network view is switched off here. It is never listed, and
            // its RPC is never registered.
            if (_view == null || !_view.IsValid()) { enabled = false; return; }

            _smelter = GetComponentInChildren<Smelter>(true);
            _fire = GetComponentInChildren<Fireplace>(true);
            _cooking = GetComponentInChildren<CookingStation>(true);
            _shield = GetComponentInChildren<ShieldGenerator>(true);

            _view.Register<string, bool>("QUAVEVIO_MachineFlag", RPC_Flag);
            Instances.Add(this);
        }

        private void OnDestroy() { Instances.Remove(this); }

        /// <summary>
        /// Serves this machine from the first awake line that has it switched on. Collecting and refilling take
        /// turns on each call, so neither one keeps the other waiting.
        /// </summary>
        internal bool Serve()
        {
            // This flips on every call, so whether collecting or refilling goes first changes from
            // one call to the next.
            _collectFirst = !_collectFirst;
            // The first line that serves this machine ends the call, and later lines are not
            // tried.
            foreach (var line in StorageTerminal.All)
            {
                if (!OnAwakeLine(line)) continue;
                bool fill = CanRefill && Flag(Line.FillKey(line));
                bool take = CanCollect && Flag(Line.TakeKey(line));
                if (!fill && !take) continue;
                // Short-circuiting means the second move runs only when the first one did nothing.
                bool served = _collectFirst
                    ? (take && TryCollect(line)) || (fill && TryRefill(line))
                    : (fill && TryRefill(line)) || (take && TryCollect(line));
                if (served) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether this station takes anything at all: fuel or ore for a smelter or a kiln, fuel for a fire,
        /// an oven or a shield generator. A station with neither is never topped up here.
        /// </summary>
        internal bool CanRefill
        {
            get
            {
                if (_smelter != null && ((_smelter.m_maxFuel > 0 && _smelter.m_fuelItem != null)
                    || (_smelter.m_maxOre > 0 && _smelter.m_conversion.Count > 0))) return true;
                if (_fire != null && _fire.m_canRefill && !_fire.m_infiniteFuel && _fire.m_maxFuel > 0
                    && _fire.m_fuelItem != null) return true;
                if (_cooking != null && _cooking.m_useFuel && _cooking.m_maxFuel > 0 && _cooking.m_fuelItem != null)
                    return true;
                return _shield != null && _shield.m_maxFuel > 0 && _shield.m_fuelItems.Count > 0;
            }
        }

        /// <summary>
        /// Whether this station makes something a container can take away (smelts ore into bars, cooks food).
        /// </summary>
        internal bool CanCollect
        {
            get
            {
                // A smelter decides on its own recipes and is never treated as a cooking station.
                if (_smelter != null)
                {
                    foreach (Smelter.ItemConversion conversion in _smelter.m_conversion)
                        if (conversion.m_to != null) return true;
                    return false;
                }
                // A cooking station can only be emptied when its slots are there and the method that empties
                // them was found, otherwise its food would be stored without leaving the station.
                if (_cooking != null && _cooking.m_slots != null && _cooking.m_slots.Length > 0
                    && SetCookingSlot != null)
                {
                    foreach (CookingStation.ItemConversion conversion in _cooking.m_conversion)
                        if (conversion.m_to != null) return true;
                }
                return false;
            }
        }

        private ItemDrop FuelItem
        {
            get
            {
                if (_smelter != null) return _smelter.m_fuelItem;
                if (_fire != null) return _fire.m_fuelItem;
                if (_cooking != null) return _cooking.m_fuelItem;
                return null;
            }
        }

        private ItemDrop FirstFuel
        {
            // A shield generator shows the first item in its fuel list.
            get { return _smelter != null || _fire != null || _cooking != null ? FuelItem : _shield != null && _shield.m_fuelItems.Count > 0 ? _shield.m_fuelItems[0] : null; }
        }

        private bool Burns(string itemName)
        {
            var fuel = FuelItem;
            if (fuel != null) return fuel.m_itemData.m_shared.m_name == itemName;
            if (_shield != null)
            {
                foreach (var candidate in _shield.m_fuelItems)
                    if (candidate != null && candidate.m_itemData.m_shared.m_name == itemName) return true;
            }
            return false;
        }

        /// <summary>How many whole fuel items still fit. Zero means full.</summary>
        private static int FuelRoom(float fuel, float maximum, bool ceil)
        {
            // A fire counts a part-burnt log as a whole one, so it is not offered more than it can take.
            return Math.Max(0, Mathf.FloorToInt(maximum - (ceil ? Mathf.Ceil(fuel) : fuel)));
        }

        private int Room(Feed kind)
        {
            if (!Valid) return 0;
            var zdo = _view.GetZDO();
            if (kind == Feed.Fuel)
            {
                // A shield generator has no single fuel item, only its list, so it is only filled when that list
                // has something in it.
                if (FuelItem == null && (_shield == null || _shield.m_fuelItems.Count == 0)) return 0;
                return FuelRoom(FuelNow, FuelMax, _fire != null);
            }
            // Room for ore is the maximum minus what is queued, never below zero, so a queue over
            // the maximum reads as full.
            if (_smelter != null) return Math.Max(0, _smelter.m_maxOre - zdo.GetInt(ZDOVars.s_queued, 0));
            return 0;
        }

        private static string Prefab(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        private bool Allows(ItemDrop.ItemData item, Feed kind)
        {
            if (item == null || item.m_shared == null || item.m_stack <= 0) return false;
            // Items from a lower world level are refused.
            if (item.m_worldLevel < Game.m_worldLevel) return false;
            // Fuel is matched by the item's shared name. Input is matched by its prefab name
            // against a recipe's source.
            return kind == Feed.Fuel ? Burns(item.m_shared.m_name) : SmelterRecipe(Prefab(item)) != null;
        }

        /// <summary>
        /// Fuel is read as a fraction and scaled by 10000 before rounding, so part of a log still
        /// shows as a change in the whole number (0.5 fuel reads as 5000). Input is the queue
        /// length, and any other station measures zero.
        /// </summary>
        private int Measure(Feed kind)
        {
            var zdo = _view.GetZDO();
            return kind == Feed.Fuel ? Mathf.RoundToInt(zdo.GetFloat(ZDOVars.s_fuel, 0f) * 10000f)
                : _smelter != null ? zdo.GetInt(ZDOVars.s_queued) : 0;
        }

        /// <summary>
        /// Feeds one copy of <paramref name="item"/> in through the same RPC the station's own hotkey uses.
        /// True only when the station's stored fuel or queue went up.
        /// </summary>
        private bool AddOne(ItemDrop.ItemData item, Feed kind)
        {
            // Only the owner changes the station, and a full station is not called at all.
            if (!_view.IsOwner() || Room(kind) <= 0) return false;
            int before = Measure(kind);
            // The owner's own id is passed as the sender, just as if this client had pressed the
            // station.
            long me = _view.GetZDO().GetOwner();
            try
            {
                if (kind == Feed.Input)
                {
                    if (_smelter != null && SmelterOre != null) SmelterOre(_smelter, me, Prefab(item), item.m_cheated);
                }
                else if (_smelter != null)
                {
                    if (SmelterFuel != null) SmelterFuel(_smelter, me);
                }
                else if (_fire != null)
                {
                    if (FireFuel != null) FireFuel(_fire, me);
                }
                else if (_cooking != null)
                {
                    if (CookingFuel != null) CookingFuel(_cooking, me);
                }
                else if (_shield != null && ShieldFuel != null)
                {
                    ShieldFuel(_shield, me);
                }
            }
            catch (Exception e) { QUAVEVIOPlugin.Log.LogError(e); }
            // Success is judged by the station's own state going up, not by the call returning, so
            // a missing method, a refused item or a thrown error all count as nothing added.
            return Measure(kind) > before;
        }

        private bool TryRefill(StorageTerminal line)
        {
            // With no allowance left on this line, no chest is searched.
            int allowance = Automation.Allowance(line);
            if (allowance <= 0) return false;

            // Fuel and input take turns at going first, so one kind does not keep the other waiting.
            var order = _inputFirst ? new[] { Feed.Input, Feed.Fuel } : new[] { Feed.Fuel, Feed.Input };
            List<Container> inputs = null;
            foreach (Feed kind in order)
            {
                if (Room(kind) <= 0) continue;
                // The input chests are gathered at most once, and only when some kind has room.
                if (inputs == null) inputs = Automation.Inputs(line);
                Container source = null;
                foreach (var chest in inputs)
                {
                    // A chest that is already in use is passed over rather than shared.
                    if (chest == null || Writeback.InUse(chest)) continue;
                    foreach (var stored in chest.GetInventory().GetAllItems())
                        if (Allows(stored, kind)) { source = chest; break; }
                    if (source != null) break;
                }
                if (source == null)
                {
                    Trace("refill " + kind + ": room for " + Room(kind) + ", nothing usable in " + inputs.Count + " input chest(s)");
                    continue;
                }
                // The kind that just found a source goes last next time. When no source is found
                // the order stays as it is.
                _inputFirst = kind == Feed.Fuel;
                // Busy stays set until the handover callback ends. The finally clears it even when
                // storing throws.
                Automation.Busy = true;
                var chosen = new List<Container> { source };
                Handoff.With(chosen, ours => { try
                {
                    if (ours.Contains(source)) Supply(source, kind, line);
                    else Trace("refill " + kind + ": the input chest was not handed over");
                } finally { Automation.Busy = false; } });
                // True means a handover was started, not that anything has been moved yet.
                return true;
            }
            return false;
        }

        private void Supply(Container chest, Feed kind, StorageTerminal line)
        {
            // The handover can finish after this machine has gone, so Unity's destroyed check and
            // ownership are tested again here.
            if (this == null || !Valid || !_view.IsOwner() || line == null) return;
            // The allowance is read again because it may have been spent while the chest was being
            // handed over.
            int allowance = Automation.Allowance(line);
            // The claim keeps every other station from taking the same chest, which would write its contents
            // back twice and copy everything in it.
            if (allowance <= 0 || !Writeback.Claim(chest)) return;
            var inventory = chest.GetInventory();
            int moved = 0;
            // A copy of the list is walked, because RemoveOneItem changes the inventory underneath
            // it.
            foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                // ContainsItem is checked again because the last copy of a stack can go while the
                // loop still holds it.
                while (moved < allowance && Room(kind) > 0 && inventory.ContainsItem(item) && Allows(item, kind))
                {
                    // The station takes the item before the chest gives it up, so a refused add
                    // leaves the chest untouched.
                    if (!AddOne(item, kind)) break;
                    inventory.RemoveOneItem(item);
                    moved++;
                    MovedIn = item.GetIcon();
                    MovedInAt = Time.unscaledTime;
                }
                if (moved >= allowance || Room(kind) <= 0) break;
            }
            Automation.Spend(line, moved);
            // The chest is written back only when something left it.
            if (moved > 0) Writeback.Commit(chest);
            Trace("refill " + kind + ": added " + moved);
        }

        /// <summary>
        /// The finished food in a cooking station slot as one item ready to be stored, or null when the slot is
        /// empty or not done.
        /// </summary>
        private ItemDrop.ItemData CookedOutput(int slot)
        {
            if (!Valid || _cooking == null) return null;
            var zdo = _view.GetZDO();
            string held = zdo.GetString("slot" + slot, "");
            int status = zdo.GetInt("slotstatus" + slot, 0);
            // A slot holding something with status 0 is treated as not done.
            if (string.IsNullOrEmpty(held) || status == 0) return null;
            var drop = CookedDrop(held);
            if (drop == null) return null;

            // The stored item is built from the drop's data with a stack of 1, stamped with the
            // current world level and this slot's cheated mark.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            item.m_stack = 1;
            item.m_equipped = false;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_cheated = zdo.GetBool(ZDOVars.s_cheatedQueued + slot, false);
            if (_cooking.m_spawnFullDurability) item.m_durability = item.m_shared.m_maxDurability;
            return item;
        }

        private void ClearSlot(int slot)
        {
            if (SetCookingSlot == null) return;
            try
            {
                // Only the slot index is known, so every later argument gets an empty value: an
                // empty string, the zero enum value, a default struct, or null.
                var parameters = SetCookingSlot.GetParameters();
                var arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    var type = parameters[i].ParameterType;
                    arguments[i] = i == 0 ? (object)slot
                        : type == typeof(string) ? (object)"" : type.IsEnum ? Enum.ToObject(type, 0)
                        : type.IsValueType ? Activator.CreateInstance(type) : null;
                }
                SetCookingSlot.Invoke(_cooking, arguments);
                // The slot's look is cleared on every client as well as its data.
                _view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
            }
            catch (Exception e) { QUAVEVIOPlugin.Log.LogError("automation: emptying a cooking slot failed: " + e); }
        }

        /// <summary>
        /// Puts <paramref name="amount"/> of the item into the handed-over chests, nearest to
        /// <paramref name="origin"/> first, and returns how many were stored.
        /// </summary>
        internal static int Deliver(ItemDrop.ItemData item, int amount,
            List<Container> ours, Vector3 origin)
        {
            // A 1x1 holding inventory carries the item, so Deposit.Push can move it as it would
            // move any item from a chest.
            var carrier = new Inventory("QUAVEVIO machine output", null, 1, 1);
            carrier.GetAllItems().Add(item);
            return Deposit.Push(carrier, item, amount, ours, origin, Deposit.Band.FreeSlot, false);
        }

        private bool TryCollect(StorageTerminal line)
        {
            var origin = transform.position;

            if (_cooking != null)
            {
                // A station whose slot would not empty is no longer collected from, so its food is not copied.
                if (_cannotEmpty) return false;
                // Only the first ready slot is handled on each call. The rest wait for later
                // calls.
                for (int slot = 0; slot < _cooking.m_slots.Length; slot++)
                {
                    var item = CookedOutput(slot);
                    if (item == null)
                    {
                        var z = _view.GetZDO();
                        string held = z.GetString("slot" + slot, "");
                        if (!string.IsNullOrEmpty(held))
                            Trace("collect: slot " + slot + " holds '" + held + "' status " + z.GetInt("slotstatus" + slot, 0) + ", not ready");
                        continue;
                    }
                    // The output chests are only gathered once a slot is ready.
                    var all = Automation.Outputs(line);
                    if (all.Count == 0) { Trace("collect: no output chest on this line"); return false; }
                    var ranked = Deposit.Rank(item, all, origin, Deposit.Band.FreeSlot);
                    Trace("collect: slot " + slot + " has " + item.m_shared.m_name + " ready, " + ranked.Count + " of " + all.Count + " output chest(s) can take it");
                    if (ranked.Count == 0) return false;
                    // At most the three best-ranked chests are handed over.
                    if (ranked.Count > 3) ranked.RemoveRange(3, ranked.Count - 3);
                    // A for loop has one variable for the whole loop, so the lambda is given its
                    // own copy of the slot index.
                    int s = slot;
                    Automation.Busy = true;
                    Handoff.With(ranked, ours => { try { CollectSlot(s, ours, origin); } finally { Automation.Busy = false; } });
                    return true;
                }
                return false;
            }

            // Any other station puts what it makes on the ground, where it is marked as this machine's output.
            var outputs = MachineOutput.For(Id);
            if (outputs.Count == 0) { Trace("collect: no marked output on the ground"); return false; }
            List<Container> pool = null;
            foreach (MachineOutput output in outputs)
            {
                if (output == null || !output.Eligible(this)) { Trace("collect: a marked drop is not ready or not ours"); continue; }
                if (pool == null)
                {
                    pool = Automation.Outputs(line);
                    if (pool.Count == 0) { Trace("collect: no output chest on this line"); return false; }
                }
                var ranked = Deposit.Rank(output.Item.m_itemData, pool, origin, Deposit.Band.FreeSlot);
                Trace("collect: " + output.Item.m_itemData.m_stack + " " + output.Item.m_itemData.m_shared.m_name
                    + " on the ground, " + ranked.Count + " of " + pool.Count + " output chest(s) can take it");
                if (ranked.Count == 0) continue;
                if (ranked.Count > 3) ranked.RemoveRange(3, ranked.Count - 3);
                Automation.Busy = true;
                Handoff.With(ranked, ours =>
                {
                    try
                    {
                        Sprite icon = output != null && output.Item != null
                            ? output.Item.m_itemData.GetIcon() : null;
                        // Eligibility is checked again because the drop may have changed or gone
                        // while the chests were handed over.
                        bool stored = this != null && output != null && output.Eligible(this) && output.Commit(ours, origin);
                        if (stored)
                        {
                            MovedOut = icon;
                            MovedOutAt = Time.unscaledTime;
                        }
                        Trace("collect: " + ours.Count + " chest(s) handed over, " + (stored ? "stored" : "nothing stored"));
                    }
                    finally { Automation.Busy = false; }
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// The chests were handed over only now, so the food may have gone since it was asked about. It is
        /// stored first and the slot is emptied only when all of it was stored.
        /// </summary>
        private void CollectSlot(int slot, List<Container> ours, Vector3 origin)
        {
            // The handover can finish later, so the machine, its ownership and the latch are all
            // checked again.
            if (this == null || !Valid || !_view.IsOwner() || _cannotEmpty) return;
            ItemDrop.ItemData item = CookedOutput(slot);
            if (item == null) { Trace("collect: slot " + slot + " changed before the chest arrived"); return; }
            int stored = Deliver(item, 1, ours, origin);
            Trace("collect: " + ours.Count + " chest(s) handed over, delivered " + stored);
            // Anything short of the one item being stored leaves the slot full, so nothing is
            // lost.
            if (stored != 1) return;
            // Cleared through the game's own slot method, so nothing is dropped on the ground.
            ClearSlot(slot);
            // The slot is read again after clearing, because the method found by reflection may
            // leave it as it was.
            if (CookedOutput(slot) != null)
            {
                // The food was stored, so leaving the slot full would copy it on every pass.
                _cannotEmpty = true;
                QUAVEVIOPlugin.Log.LogError("automation: a cooking slot on " + name + " would not empty after its food"
                    + " was stored; this station is no longer collected from, so the food is not copied");
                return;
            }
            MovedOut = item.GetIcon();
            MovedOutAt = Time.unscaledTime;
        }

        /// <summary>
        /// Why a line left a station unserved, for the screen: no input chest, no fuel, or nothing to process.
        /// Null when none of these holds.
        /// </summary>
        internal string Starved(List<Container> inputs)
        {
            if (inputs == null || inputs.Count == 0) return Txt.T("quavevio_machine_no_input");
            // Fuel is only reported missing below one whole unit, when there is room for more, and
            // when no input chest has fuel.
            if (UsesFuel && FuelNow < 1f && Room(Feed.Fuel) > 0 && !AnyFor(inputs, Feed.Fuel))
                return Txt.T("quavevio_machine_no_fuel", FuelName);
            // Nothing to process is reported only for an empty queue with no usable ore in the
            // inputs.
            if (HasQueue && Queued == 0 && !AnyFor(inputs, Feed.Input)) return Txt.T("quavevio_machine_nothing");
            return null;
        }

        /// <summary>
        /// Why a finished product cannot be carried away, for the screen. Null when there is nothing waiting or
        /// an output chest can take it.
        /// </summary>
        internal string Blocked(List<Container> outputs)
        {
            if (outputs == null || outputs.Count == 0) return Txt.T("quavevio_machine_no_output");
            ItemDrop.ItemData waiting = null;
            // Only the first ready slot or the first marked drop is tested against the outputs.
            if (_cooking != null && _cooking.m_slots != null)
            {
                for (int slot = 0; slot < _cooking.m_slots.Length && waiting == null; slot++)
                    waiting = CookedOutput(slot);
            }
            else
            {
                foreach (MachineOutput output in MachineOutput.For(Id))
                    if (output != null && output.Item != null) { waiting = output.Item.m_itemData; break; }
            }
            if (waiting == null) return null;
            return Deposit.Rank(waiting, outputs, transform.position, Deposit.Band.FreeSlot).Count > 0 ? null
                : Txt.T("quavevio_machine_output_full");
        }

        internal void Trace(string message)
        {
            if (!QUAVEVIOPlugin.DevTools) return;
            // The same message is logged at most once every 5 seconds. A different message is
            // logged at once.
            if (message == _lastTrace && Time.unscaledTime - _lastTraceAt < 5f) return;
            _lastTrace = message;
            _lastTraceAt = Time.unscaledTime;
            QUAVEVIOPlugin.Log.LogInfo("line: " + name + " " + message);
        }

        #region What the station is holding right now

        internal bool UsesFuel { get { return FuelMax > 0f; } }

        internal float FuelMax
        {
            get
            {
                if (_smelter != null) return _smelter.m_fuelItem != null ? _smelter.m_maxFuel : 0f;
                if (_fire != null) return _fire.m_canRefill && !_fire.m_infiniteFuel ? _fire.m_maxFuel : 0f;
                if (_cooking != null) return _cooking.m_useFuel ? _cooking.m_maxFuel : 0f;
                return _shield != null ? _shield.m_maxFuel : 0f;
            }
        }

        internal float FuelNow
        {
            get
            {
                // Before any fuel is saved, a shield generator reports its default fuel and any
                // other station reports zero.
                return Valid ? _view.GetZDO().GetFloat(ZDOVars.s_fuel, _shield != null ? _shield.m_defaultFuel : 0f) : 0f;
            }
        }

        internal bool HasQueue { get { return _smelter != null && _smelter.m_maxOre > 0; } }

        internal int QueueMax { get { return _smelter != null ? _smelter.m_maxOre : 0; } }

        internal int Queued
        {
            get { return Valid && _smelter != null ? _view.GetZDO().GetInt(ZDOVars.s_queued, 0) : 0; }
        }

        /// <summary>
        /// Whether an automatic move is switched on for this machine. Switching goes through the owner by RPC.
        /// </summary>
        internal bool Flag(string key)
        {
            return Valid && _view.GetZDO().GetBool(key, false);
        }

        internal void SetFlag(string key, bool on)
        {
            if (Valid) _view.InvokeRPC("QUAVEVIO_MachineFlag", key, on);
        }

        private void RPC_Flag(long sender, string key, bool on)
        {
            // Only the owner applies a switch. Keys longer than 80 characters or without a known
            // prefix are ignored.
            if (!Valid || !_view.IsOwner() || string.IsNullOrEmpty(key) || key.Length > 80) return;
            string prefix = key.StartsWith("quavevio_fill_") ? "quavevio_fill_" : key.StartsWith("quavevio_take_") ? "quavevio_take_"
                : key.StartsWith("quavevio_on_") ? "quavevio_on_" : null;
            // A bare prefix with nothing after it is refused.
            if (prefix == null || key.Length == prefix.Length) return;
            var zdo = _view.GetZDO();
            zdo.Set(key, on);
            // The change is sent at once so other clients see the switch without waiting.
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            Trace("switch " + key + " = " + on);
        }

        /// <summary>
        /// The nearest awake line that takes output from this machine, or null when there is none.
        /// </summary>
        internal StorageTerminal CollectingLine()
        {
            StorageTerminal best = null;
            float nearest = float.MaxValue;
            foreach (var t in StorageTerminal.All)
            {
                if (!OnAwakeLine(t) || !Flag(Line.TakeKey(t))) continue;
                float d = (t.transform.position - transform.position).sqrMagnitude;
                // A line at exactly the same distance does not replace one found earlier.
                if (d >= nearest) continue;
                best = t;
                nearest = d;
            }
            return best;
        }

        /// <summary>True when a line has its core seated, this machine is in its range and it is switched on.</summary>
        internal bool OnAwakeLine(StorageTerminal line)
        {
            // A line counts only when it is an automation line with a core seated, this machine is
            // within its radius, and its on switch is set.
            if (line == null || !line.IsAutomation || line.Tier == Niflheim.Cores.CoreTier.None) return false;
            float range = line.EffectiveRadius;
            // Squared distances are compared, so no square root is needed.
            return (line.transform.position - transform.position).sqrMagnitude <= range * range
                && Flag(Line.OnKey(line));
        }

        /// <summary>
        /// Every machine in a line's range that is switched on for that line.
        /// </summary>
        internal static List<Machine> OnLine(StorageTerminal line)
        {
            var found = InRange(line);
            if (line == null) return found;
            string key = Line.OnKey(line);
            found.RemoveAll(m => !m.Flag(key));
            return found;
        }

        /// <summary>
        /// Every machine close enough to a line to be served by it that can be refilled or collected from,
        /// nearest first, without asking whether the player has it on.
        /// </summary>
        internal static List<Machine> InRange(StorageTerminal line)
        {
            var found = new List<Machine>();
            if (line == null || line.Tier == Niflheim.Cores.CoreTier.None) return found;
            var centre = line.transform.position;
            float range = line.EffectiveRadius;
            foreach (var m in Instances)
            {
                if (m == null || !m.Valid) continue;
                if (!m.CanRefill && !m.CanCollect) continue;
                if ((m.transform.position - centre).sqrMagnitude > range * range) continue;
                found.Add(m);
            }
            // Squared distance sorts in the same order as distance.
            found.Sort((a, b) =>
            {
                var pa = a.transform.position - centre;
                var pb = b.transform.position - centre;
                return pa.sqrMagnitude.CompareTo(pb.sqrMagnitude);
            });
            return found;
        }

        internal string DisplayName
        {
            get
            {
                var piece = GetComponent<Piece>() ?? GetComponentInParent<Piece>();
                string raw = piece != null ? piece.m_name : _smelter != null ? _smelter.m_name : name;
                return Localization.instance.Localize(raw);
            }
        }

        internal Sprite Icon
        {
            get
            {
                var piece = GetComponent<Piece>() ?? GetComponentInParent<Piece>();
                return piece != null ? piece.m_icon : null;
            }
        }

        /// <summary>
        /// Everything the station is holding, as icons with a count. Fuel comes first, then each queued or
        /// cooking item, with the same items counted together.
        /// </summary>
        internal List<KeyValuePair<Sprite, int>> Contents()
        {
            var items = new List<KeyValuePair<Sprite, int>>();
            if (!Valid) return items;
            var zdo = _view.GetZDO();

            // Fuel below 0.01 is not shown. Otherwise the count rounds up, so 2.3 shows as 3.
            if (UsesFuel && FuelNow >= 0.01f)
            {
                var fuel = FirstFuel;
                if (fuel != null) items.Add(new KeyValuePair<Sprite, int>(IconOf(fuel), Mathf.CeilToInt(FuelNow)));
            }

            var names = new List<string>();
            var counts = new List<int>();
            Action<string> tally = held =>
            {
                if (string.IsNullOrEmpty(held)) return;
                int at = names.IndexOf(held);
                if (at >= 0) counts[at]++;
                else { names.Add(held); counts.Add(1); }
            };

            if (_smelter != null)
            {
                int queued = zdo.GetInt(ZDOVars.s_queued, 0);
                // The queue is held as item0 up to item(queued - 1).
                for (int i = 0; i < queued; i++) tally(zdo.GetString("item" + i, ""));
            }
            if (_cooking != null && _cooking.m_slots != null)
                for (int i = 0; i < _cooking.m_slots.Length; i++) tally(zdo.GetString("slot" + i, ""));

            for (int i = 0; i < names.Count; i++)
            {
                ItemDrop shown = null;
                if (_smelter != null)
                {
                    // The ore, which is what went in, is the one shown.
                    var conversion = SmelterRecipe(names[i]);
                    if (conversion != null) shown = conversion.m_from;
                }
                else if (_cooking != null)
                {
                    // The overcooked item is checked before the recipes.
                    if (_cooking.m_overCookedItem != null && _cooking.m_overCookedItem.name == names[i])
                        shown = _cooking.m_overCookedItem;
                    else
                    {
                        bool cooked;
                        var conversion = CookingRecipe(names[i], out cooked);
                        if (conversion != null) shown = cooked ? conversion.m_to : conversion.m_from;
                    }
                }
                if (shown != null) items.Add(new KeyValuePair<Sprite, int>(IconOf(shown), counts[i]));
            }
            return items;
        }

        private static Sprite IconOf(ItemDrop drop)
        {
            return drop != null && drop.m_itemData != null ? drop.m_itemData.GetIcon() : null;
        }

        /// <summary>The fuel and queue levels as text, for the hover text.</summary>
        internal string Status
        {
            get
            {
                if (!Valid) return "";
                var zdo = _view.GetZDO();
                var parts = new List<string>();
                float fuelMax = _smelter != null ? _smelter.m_maxFuel
                    : _fire != null ? _fire.m_maxFuel
                    : _cooking != null && _cooking.m_useFuel ? _cooking.m_maxFuel
                    : _shield != null ? _shield.m_maxFuel : 0f;
                // A smelter shows fuel only when it has a fuel item. Other stations show it
                // whenever their maximum is above zero.
                bool hasFuel = _smelter != null ? _smelter.m_fuelItem != null : fuelMax > 0f;
                if (hasFuel && fuelMax > 0f)
                    parts.Add(Txt.T("quavevio_fuel_amount", Mathf.CeilToInt(FuelNow),
                        Mathf.RoundToInt(fuelMax)));
                if (_smelter != null && _smelter.m_maxOre > 0)
                    parts.Add(Txt.T("quavevio_queue_amount", zdo.GetInt(ZDOVars.s_queued, 0), _smelter.m_maxOre));
                return string.Join("   ", parts.ToArray());
            }
        }

        private string FuelName
        {
            get
            {
                var fuel = FuelItem;
                return fuel != null ? Localization.instance.Localize(fuel.m_itemData.m_shared.m_name).ToLowerInvariant()
                    : Txt.T("quavevio_fuel_word");
            }
        }

        private bool AnyFor(List<Container> chests, Feed kind)
        {
            foreach (var chest in chests)
            {
                var inventory = chest != null ? chest.GetInventory() : null;
                if (inventory == null) continue;
                foreach (var item in inventory.GetAllItems())
                    if (Allows(item, kind)) return true;
            }
            return false;
        }

        #endregion
        #region What the station is doing right now

        private Smelter.ItemConversion SmelterRecipe(string input)
        {
            if (_smelter == null || string.IsNullOrEmpty(input)) return null;
            foreach (var conversion in _smelter.m_conversion)
                if (conversion.m_from != null && conversion.m_from.name == input) return conversion;
            return null;
        }

        private CookingStation.ItemConversion CookingRecipe(string held, out bool cooked)
        {
            cooked = false;
            if (_cooking == null || string.IsNullOrEmpty(held)) return null;
            foreach (var conversion in _cooking.m_conversion)
            {
                if (conversion.m_from != null && conversion.m_from.name == held) return conversion;
                // Within each recipe the raw item is matched before the cooked one.
                if (conversion.m_to != null && conversion.m_to.name == held) { cooked = true; return conversion; }
            }
            return null;
        }

        /// <summary>
        /// The item a slot holds once it is done: the overcooked item or a recipe's result, matched by name.
        /// </summary>
        private ItemDrop CookedDrop(string held)
        {
            if (_cooking == null || string.IsNullOrEmpty(held)) return null;
            if (_cooking.m_overCookedItem != null && _cooking.m_overCookedItem.name == held) return _cooking.m_overCookedItem;
            foreach (var conversion in _cooking.m_conversion)
                if (conversion.m_to != null && conversion.m_to.name == held) return conversion.m_to;
            return null;
        }

        /// <summary>What is smelting or cooking right now, and how far along it is.</summary>
        internal bool Making(out Sprite from, out Sprite to, out float progress)
        {
            from = null; to = null; progress = 0f;
            if (!Valid) return false;
            var zdo = _view.GetZDO();
            if (_smelter != null)
            {
                if (zdo.GetInt(ZDOVars.s_queued) <= 0) return false;
                var conversion = SmelterRecipe(zdo.GetString(ZDOVars.s_item0, ""));
                if (conversion != null) { from = IconOf(conversion.m_from); to = IconOf(conversion.m_to); }
                // For example, 15 seconds into a 30-second product shows 0.5. A zero time leaves
                // progress at 0.
                if (_smelter.m_secPerProduct > 0f)
                    progress = Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_bakeTimer, 0f) / _smelter.m_secPerProduct);
                return from != null || to != null;
            }
            if (_cooking != null && _cooking.m_slots != null)
            {
                for (int i = 0; i < _cooking.m_slots.Length; i++)
                {
                    bool cooked;
                    var conversion = CookingRecipe(zdo.GetString("slot" + i, ""), out cooked);
                    if (conversion == null) continue;
                    // The first slot holding finished food is reported as done and stops the
                    // search.
                    if (cooked) { to = IconOf(conversion.m_to); progress = 1f; return true; }
                    from = IconOf(conversion.m_from);
                    to = IconOf(conversion.m_to);
                    // For example, 12 seconds into a 25-second cook shows 0.48.
                    progress = conversion.m_cookTime > 0f
                        ? Mathf.Clamp01(zdo.GetFloat("slot" + i, 0f) / conversion.m_cookTime) : 0f;
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
