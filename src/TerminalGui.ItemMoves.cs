using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Niflheim.Cores;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Logger = Jotunn.Logger;

namespace QUAVEVIO
{
    internal partial class TerminalGui : MonoBehaviour
    {
        private void TipFor(QuavevioSlot slot)
        {
            if (slot.Kind == SlotKind.Inventory)
            {
                int bi = BagIndex(slot.Index);
                // A slot past the end of the bag gets an empty tip.
                ItemDrop.ItemData item = bi < _bag.Count ? _bag[bi] : null;
                if (item != null && item.m_shared != null) Tip(slot, item.m_shared.m_name, item.GetTooltip(-1));
                else Tip(slot, "", "");
                return;
            }
            if (IsPool(slot.Kind))
            {
                Row r = RowFor(slot);
                if (r != null)
                    Tip(slot, r.Sample.m_shared.m_name,
                        r.Sample.GetTooltip(-1) + "\n\n" + Txt.N("quavevio_across_stacks", r.Slots.Count, r.Total));
                else Tip(slot, "", "");
            }
        }

        /// <summary>Icon and count only. The hover panel is where the tooltip goes.</summary>
        private static void ShowItem(QuavevioSlot slot, ItemDrop.ItemData item, int total = 0)
        {
            Sprite icon = item != null ? item.GetIcon() : null;
            if (slot.Icon != null)
            {
                slot.Icon.sprite = icon;
                slot.Icon.enabled = icon != null;
            }
            // Counts of 0 and 1 show as blank, the way single items look in the game's own bag.
            if (slot.Count != null) slot.Count.text = total > 1 ? total.ToString() : "";
        }

        private ItemDrop.ItemData CoreItem()
        {
            // An empty socket has no item to show.
            return _terminal == null || _terminal.Tier == CoreTier.Empty ? null :
                ItemOf(CoreInfo.ToPrefab(_terminal.Tier));
        }

        private static ItemDrop.ItemData ItemOf(string prefabName)
        {
            // ZNetScene is null outside a loaded world, so there is no prefab to look up.
            if (ZNetScene.instance == null || string.IsNullOrEmpty(prefabName)) return null;
            GameObject go = ZNetScene.instance.GetPrefab(prefabName);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData : null;
        }

        /// <summary>The prefab an item drops as, for telling one ingredient from another.</summary>
        private static string PrefabOf(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        /// <summary>Whether the item is a core.</summary>
        private static bool IsCore(ItemDrop.ItemData item)
        {
            return CoreInfo.FromPrefab(PrefabOf(item)) != CoreTier.Empty;
        }

        // ------------------------------------------------------------------
        //  Mouse.
        // ------------------------------------------------------------------

        /// <summary>Left picks up or places, right puts back, uses or eats. Shift splits a stack, Ctrl moves it straight across.</summary>
        public void SlotClicked(QuavevioSlot slot, PointerEventData e)
        {
            Player player = Player.m_localPlayer;
            // Clicks are ignored while the split dialog is open, so it cannot be opened twice or
            // left pointing at a stale item.
            if (player == null || SplitOpen) return;
            if (e.button == PointerEventData.InputButton.Middle) return;

            // The display case: a left click on a rung makes that core.
            if (slot.Kind == SlotKind.Display)
            {
                // A click on the display case while something is held only puts the item back.
                if (Holding) { CancelDrag(); return; }
                int rung = _dormant.Rung(slot);
                if (rung >= 0 && e.button == PointerEventData.InputButton.Left) _dormant.MakeCore(player, rung);
                return;
            }

            bool right = e.button == PointerEventData.InputButton.Right;

            if (Holding)
            {
                if (right) CancelDrag();                      // matches the game: the right button puts things back
                else PlaceHeld(slot, player);
                return;
            }

            if (slot.Kind == SlotKind.Core)
            {
                // The core comes out on a left click.
                if (!right) EjectCore(player);
                return;
            }

            bool split = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || VeltaVex.Pad.Split;
            bool move = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || VeltaVex.Pad.Move;

            if (IsPool(slot.Kind))
            {
                Row r = RowFor(slot);
                if (r == null) return;
                if (right) { ConsumeFromStorage(player, r); return; }

                // This is one stack, capped by what the network holds. With a stack size of 50, a
                // total of 130 gives 50 and a total of 7 gives 7. A stack size of 0 counts as 1.
                int one = StackOf(r);
                if (move) Withdraw(player, r, one);            // straight into the bag
                else if (split)
                {
                    // When splitting, the choice is capped by both the network total and the room
                    // left in the bag. With a total of 200, room for 80 and a stack size of 50,
                    // the dialog runs from 1 to 80 and starts at 50.
                    int room = Retrieve.Capacity(player.GetInventory(), r.Sample);
                    int max = Math.Min(r.Total, room);
                    if (max <= 0) { Say(player, Txt.T("quavevio_say_no_room")); return; }
                    // The dialog only opens when there is more than one amount to choose from.
                    if (max > 1) OpenSplit(slot, r, r.Sample, max, Math.Min(one, max));
                    else Hold(slot, r, r.Sample, max);
                }
                else Hold(slot, r, r.Sample, one);
                return;
            }

            int bagSlot = BagIndex(slot.Index);
            if (bagSlot >= _bag.Count) return;
            ItemDrop.ItemData item = _bag[bagSlot];
            if (item == null || item.m_shared == null) return;

            if (right)
            {
                // Equip or use, the way the game does it with the right button.
                if (item.IsEquipable() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                {
                    player.UseItem(player.GetInventory(), item, true);
                    Refresh();
                }
                return;
            }

            if (move)
            {
                // With an empty socket, a core goes straight into it. An ordinary core is refused,
                // and equipped items are never stored. Auto sends everything else to the input row
                // instead of general storage.
                if (IsCore(item) && _terminal.Tier == CoreTier.Empty) { _terminal.SocketFrom(player, item); Refresh(); }
                else if (_terminal.Tier == CoreTier.Empty && CoreInfo.IsOrdinaryCore(PrefabOf(item))) Refuse(player);
                else if (item.m_equipped) Say(player, Txt.T("quavevio_say_unequip"));
                else Store(player, item, item.m_stack, Auto ? SlotKind.Supply : SlotKind.Storage);
            }
            else if (split && item.m_stack > 1)
            {
                // The split starts at half the stack, rounded up, so a stack of 7 starts at 4.
                OpenSplit(slot, null, item, item.m_stack, Mathf.CeilToInt(item.m_stack / 2f));
            }
            else Hold(slot, null, item, item.m_stack);
        }

        /// <summary>Tells the player the core offered is too weak.</summary>
        public static void Refuse(Player player)
        {
            Say(player, Tiers.TooWeak);
            CountRefusal();
            if (!IsOpen) return;
            TerminalGui gui = _instance;
            // The refusal still counts and is still said while the book is open. Only the panel
            // reactions are skipped.
            if (gui.ReadingOpen) return;                     // the book is what the player is reading
            gui._dormant.Refused();
            // The wrong-core tip is only queued while the terminal is offline.
            if (gui._online) return;
            gui.WantTips(WrongCore);
        }

        /// <summary>Take the item off the slot and follow the mouse with it until the next click.</summary>
        private void Hold(QuavevioSlot from, Row row, ItemDrop.ItemData item, int amount)
        {
            if (from == null || item == null || amount <= 0) return;
            _dragFrom = from;
            _dragRow = row;
            _dragItem = item;
            _dragAmount = amount;

            // The ghost is moved to the front so it draws above the slots. Both tooltips are
            // hidden so they do not cover it.
            _dragGhost.gameObject.SetActive(true);
            _dragGhost.SetAsLastSibling();
            _dragIcon.sprite = item.GetIcon();
            _dragIcon.enabled = _dragIcon.sprite != null;
            if (_dragCount != null) _dragCount.text = amount > 1 ? amount.ToString() : "";
            _dragGhost.position = VeltaVex.Pad.Pointer;
            TipLeave();
            UITooltip.HideTooltip();
        }

        /// <summary>Put the held item into the slot the cursor is over, or back where it came from if there is nowhere legal to put it.</summary>
        private void PlaceHeld(QuavevioSlot target, Player player)
        {
            SlotKind fromKind = _dragFrom.Kind;
            Row fromRow = _dragRow;
            ItemDrop.ItemData item = _dragItem;
            int amount = _dragAmount;
            // The held item is read into locals and the drag is cleared before anything else, so
            // every return below leaves nothing held, and the Store, Withdraw and Refresh calls
            // never see a half-finished drag.
            CancelDrag();

            if (target.Kind == SlotKind.Display) return;
            Inventory bag = player.GetInventory();

            if (IsPool(fromKind))
            {
                // Over the bag it is a withdraw. Over another line it does nothing, there is no such thing as moving a row.
                if (target.Kind != SlotKind.Inventory || fromRow == null) return;
                // The rows can be rebuilt while something is held, so the row is found again by
                // its key. The held copy is used only when that key has gone.
                Row row = RowsOf(fromKind).Find(r => r.Key == fromRow.Key) ?? fromRow;
                Withdraw(player, row, amount, BagPos(bag, BagIndex(target.Index)));
                return;
            }

            // The item can leave the bag while it is held, by being eaten, dropped or moved by the
            // game. Acting on it then would touch an item the bag no longer owns.
            if (item == null || !bag.GetAllItems().Contains(item))
            {
                Refresh();                               // it left the bag while we held it. Nothing to do.
                return;
            }
            // The stack may also have shrunk while it was held, so the amount is capped to what is
            // there now.
            amount = Mathf.Min(amount, item.m_stack);
            if (amount <= 0) { Refresh(); return; }
            if (target.Kind == SlotKind.Core)
            {
                if (IsCore(item) && _terminal.Tier == CoreTier.Empty) _terminal.SocketFrom(player, item);
                else if (CoreInfo.IsOrdinaryCore(PrefabOf(item))) Refuse(player);
            }
            else if (IsPool(target.Kind))
            {
                if (item.m_equipped) Say(player, Txt.T("quavevio_say_unequip"));
                else Store(player, item, amount, target.Kind);
            }
            else MoveInBag(player, bag, item, amount, BagPos(bag, BagIndex(target.Index)));
            Refresh();
        }

        /// <summary>Which cell of the bag a slot is on, counting the row it is scrolled to.</summary>
        private int BagIndex(int slotIndex) { return slotIndex + _bagTop * InventoryColumns; }

        /// <summary>How many rows of the bag are out of sight below the window.</summary>
        private int BagRoom() { return Mathf.Max(0, _bagRows - BagRowsShown); }

        /// <summary>The wheel scrolls the bag while the pointer is over it and nothing lies on top of the window.</summary>
        private bool ScrollBag(int step)
        {
            if (BagRoom() == 0 || _inventoryArea == null || TopLayer() != Layer.Window) return false;
            Canvas canvas = _inventoryArea.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the hit test. Other render modes need the
            // canvas camera.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_inventoryArea, Input.mousePosition, cam) &&
                !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_bagScroll.transform, Input.mousePosition, cam)) return false;

            // The clamp stops the wheel at the top row and at the last full window.
            _bagTop = Mathf.Clamp(_bagTop + step, 0, BagRoom());
            Paint();
            return true;
        }

        private static Vector2i BagPos(Inventory bag, int index)
        {
            // The Max(1) keeps a width of zero from dividing by zero. With a width of 8, index 19
            // is cell (3, 2).
            int w = Mathf.Max(1, bag.GetWidth());
            return new Vector2i(index % w, index / w);
        }

        /// <summary>Move it, stack it into a slot of the same item, or swap with the one that is there.</summary>
        private static void MoveInBag(Player player, Inventory bag, ItemDrop.ItemData item, int amount, Vector2i at)
        {
            // An index past the end of the bag becomes a row below the grid, which this rejects.
            if (at.x < 0 || at.y < 0 || at.x >= bag.GetWidth() || at.y >= bag.GetHeight()) return;

            ItemDrop.ItemData there = bag.GetItemAt(at.x, at.y);
            // Dropping an item on its own cell does nothing.
            if (there == item) return;
            bool whole = amount >= item.m_stack;

            if (there == null)
            {
                // A whole stack onto an empty cell only changes m_gridPos, so the bag has to be
                // told it changed. A part stack needs MoveItemToThis to make the new stack.
                if (whole) { item.m_gridPos = at; Writeback.Changed(bag); }
                else bag.MoveItemToThis(bag, item, amount, at.x, at.y);
                return;
            }

            // Stacks join only if the item is stackable and both name and quality match. Different
            // qualities are swapped or refused instead.
            bool join = there.m_shared != null && there.m_shared.m_maxStackSize > 1 &&
                        there.m_shared.m_name == item.m_shared.m_name && there.m_quality == item.m_quality;
            if (join) { bag.MoveItemToThis(bag, item, amount, at.x, at.y); return; }

            // A swap is only possible with the whole stack. Swapping part of one would leave the
            // rest sharing the cell with the other item.
            if (whole)
            {
                // A full swap.
                Vector2i was = item.m_gridPos;
                item.m_gridPos = there.m_gridPos;
                there.m_gridPos = was;
                Writeback.Changed(bag);
                return;
            }

            Say(player, Txt.T("quavevio_say_slot_taken"));
        }

        /// <summary>"How many" for something off the network or split out of the bag.</summary>
        private void OpenSplit(QuavevioSlot from, Row row, ItemDrop.ItemData item, int max, int start)
        {
            // The game's stack dialog, or ours. Without either the start amount is simply held.
            if (_vsplit == null && _split == null)
            {
                // The start amount is kept between 1 and max whichever way the dialog is shown.
                Hold(from, row, item, Mathf.Clamp(start, 1, max));
                return;
            }
            _splitFrom = from;
            _splitRow = row;
            _splitItem = item;
            if (_vsplit != null)
            {
                _vsplit.UpdateLimits(max, false);                  // false: do not take all of our inventory
                _vsplit.UpdateIcon(item.GetIcon(), Localization.instance.Localize(item.m_shared.m_name));
                _vsplit.transform.SetAsLastSibling();
                _vsplit.SetActive(true);
                // Over the terminal instead of over the middle of the screen.
                RectTransform panel = SplitPanel != null ? SplitPanel.GetValue(_vsplit) as RectTransform : null;
                if (panel != null) panel.position = _panel.transform.position;
                return;
            }
            _splitTitle.text = Localization.instance.Localize(item.m_shared.m_name);
            _splitSlider.minValue = 1f;
            _splitSlider.maxValue = max;
            _splitSlider.value = Mathf.Clamp(start, 1, max);
            // This is called by hand so the amount label is right on opening, whatever value the
            // slider held before.
            SplitChanged(_splitSlider.value);
            _split.transform.SetAsLastSibling();
            _split.SetActive(true);
        }

        private void SplitChanged(float value)
        {
            if (_splitAmount != null)
                _splitAmount.text = Mathf.RoundToInt(value) + " / " + Mathf.RoundToInt(_splitSlider.maxValue);
        }

        private void SplitOk()
        {
            if (_splitFrom == null) return;
            QuavevioSlot from = _splitFrom;
            Row row = _splitRow;
            ItemDrop.ItemData item = _splitItem;
            // The item and slot fields are copied out and the amount is read before CloseSplit,
            // because CloseSplit nulls the fields that Hold needs.
            int amount = Mathf.RoundToInt(_vsplit != null ? _vsplit.SliderValue : _splitSlider.value);
            CloseSplit();
            Hold(from, row, item, amount);
        }

        private void CloseSplit()
        {
            if (_split != null) _split.SetActive(false);
            // The copied dialog is only switched off if it is actually showing.
            if (_vsplit != null && _vsplit.gameObject.activeSelf) _vsplit.SetActive(false);
            _splitFrom = null;
            _splitRow = null;
            _splitItem = null;
        }

        private void BuildSplit(Transform t)
        {
            // A copy of the game's stack dialog, so it looks and behaves the way Valheim takes a quantity everywhere else.
            try
            {
                InventoryGui gui = InventoryGui.instance;
                SplitDialog source = gui != null ? gui.m_splitDialog : null;
                if (source != null)
                {
                    GameObject clone = Instantiate(source.gameObject, t.parent, false);
                    clone.name = "quavevio_split";
                    _vsplit = clone.GetComponent<SplitDialog>();
                    // The copy raises its own accept and cancel events, which are routed to this
                    // terminal's handlers.
                    _vsplit.SplitAccepted += SplitOk;
                    _vsplit.SplitCanceled += CloseSplit;
                    clone.SetActive(false);
                    // On success this return skips building our own dialog. Any exception falls
                    // through to it instead.
                    return;
                }
            }
            catch (Exception ex)
            {
                _vsplit = null;
                QUAVEVIOPlugin.Log.LogWarning("could not copy the game's split dialog, using our own: " + ex.Message);
            }

            _split = new GameObject("split", typeof(RectTransform));
            _split.transform.SetParent(t, false);
            Widgets.Stretch((RectTransform)_split.transform);

            // The dim backdrop is a button, so a click outside the box cancels the split.
            Image dim = Widgets.Fill("dim", _split.transform, new Color(0f, 0f, 0f, 0.55f), true);
            Widgets.Stretch(dim.rectTransform);
            Button close = dim.gameObject.AddComponent<Button>();
            close.transition = Selectable.Transition.None;
            close.onClick.AddListener(CloseSplit);

            Transform panel = Widgets.Dialog("box", _split.transform, new Vector2(380f, 176f), out _).transform;
            _splitTitle = Widgets.LabelAt("", panel, new Vector2(0.5f, 1f), new Vector2(0f, -14f), 18,
                GUIManager.Instance.ValheimOrange, 340f);
            _splitAmount = Widgets.LabelAt("", panel, new Vector2(0.5f, 1f), new Vector2(0f, -46f), 16,
                GUIManager.Instance.ValheimBeige, 340f);

            _splitSlider = Widgets.MakeSlider(panel, 300f, -96f, SplitChanged);
            // Whole numbers keep the chosen amount an item count.
            _splitSlider.wholeNumbers = true;

            SplitButton(panel, Txt.T("quavevio_button_cancel"), -70f, CloseSplit);
            SplitButton(panel, Txt.T("quavevio_button_ok"), 70f, SplitOk);
            _split.SetActive(false);
        }

        private static void SplitButton(Transform parent, string text, float x, UnityAction run)
        {
            Button b = GUIManager.Instance.CreateButton(text, parent,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(x, 30f), 120f, 30f)
                .GetComponent<Button>();
            GUIManager.Instance.ApplyButtonStyle(b, 15);
            b.onClick.AddListener(run);
        }

        // ------------------------------------------------------------------
        //  The actions.
        // ------------------------------------------------------------------

        /// <summary>Eat or drink something that is out in the network.</summary>
        private void ConsumeFromStorage(Player player, Row row)
        {
            if (player == null || row == null || row.Sample == null || row.Sample.m_shared == null) return;
            if (row.Sample.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return;
            // This is checked before anything is taken, so nothing leaves the chests for food the
            // player cannot eat right now.
            if (!player.CanConsumeItem(row.Sample, false)) return;

            Inventory bag = player.GetInventory();
            string key = row.Key;
            Handoff.With(Retrieve.Chests(row, 1), delegate(List<Container> ours)
            {
                // One item is brought into the bag first and then eaten from there. When the take
                // fails, the message tells a full bag from a busy chest.
                if (Retrieve.Take(row, ours, bag, 1) <= 0)
                {
                    Say(player, Retrieve.Capacity(bag, row.Sample) <= 0 ? Txt.T("quavevio_say_no_room") : Txt.T("quavevio_say_chest_busy"));
                    Refresh();
                    return;
                }
                // Eat the smallest stack the bag has of it, so a big pile is not opened for one.
                ItemDrop.ItemData eat = null;
                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                {
                    // Stacks are matched by the row's key, so only the same item as the storage
                    // row counts.
                    if (item == null || ItemKey.For(item) != key) continue;
                    if (eat == null || item.m_stack < eat.m_stack) eat = item;
                }
                if (eat != null) player.UseItem(bag, eat, true);
                Refresh();
            }, true);
        }

        /// <summary>This terminal's boxes, read from the network and used until something changes, so the status line and the next
        /// action do not go and read the chests again.</summary>
        private List<Container> Pool()
        {
            Player player = Player.m_localPlayer;
            if (_terminal == null || player == null) return new List<Container>();
            // A copy is returned so callers may change their list without touching the cached one.
            if (_pool != null) return new List<Container>(_pool);
            // Reading the chests fresh does not fill the cache here.
            return Indexer.Containers(_terminal.transform.position, _terminal.EffectiveRadius, player.GetPlayerID(), false);
        }

        /// <summary>Combine the stacks in this terminal's boxes.</summary>
        private void RunCombine()
        {
            Handoff.With(Pool(), delegate(List<Container> ours)
            {
                int clumps = Tidy.Run(ours);
                Note(clumps > 0 ? Txt.N("quavevio_combined", clumps) : Txt.T("quavevio_combine_nothing"), true);
                Refresh();
            }, true);
        }

        /// <summary>Quick stack the bag into this terminal's boxes.</summary>
        private void RunStash()
        {
            Player player = Player.m_localPlayer;
            if (_terminal == null || player == null) return;
            Vector3 origin = _terminal.transform.position;
            Handoff.With(Pool(), delegate(List<Container> ours)
            {
                int moved = Deposit.QuickStack(player.GetInventory(), ours, origin);
                Say(player, moved > 0 ? Txt.N("quavevio_stored_items", moved) : Txt.T("quavevio_store_nothing"), moved > 0);
                Refresh();
            }, true);
        }

        // ------------------------------------------------------------------
        //  Rows and slots.
        // ------------------------------------------------------------------

        private static bool IsPool(SlotKind kind) { return kind == SlotKind.Storage || kind == SlotKind.Supply || kind == SlotKind.Output; }

        /// <summary>The rows an inventory of one kind has, in the order its slots show them.</summary>
        private List<Row> RowsOf(SlotKind kind)
        {
            // Storage, and any other kind, shares the terminal's main row list. Only the line's
            // input and output rows have their own.
            if (kind != SlotKind.Supply && kind != SlotKind.Output) return _rows;
            return _line.RowsOf(kind);
        }

        private Row RowFor(QuavevioSlot slot)
        {
            if (slot.Kind == SlotKind.Storage) return RowAt(slot.Index);
            return _line.RowFor(slot);
        }

        /// <summary>The row a storage slot shows on the current page.</summary>
        private Row RowAt(int slotIndex) { return Widgets.OnPage(_rows, _page, 112, slotIndex); }

        /// <summary>A storage slot takes out one stack of what it shows, even when that spreads over several chests: the network is
        /// one inventory, and the player does not choose whose number comes down.</summary>
        private static int StackOf(Row row) { return Mathf.Min(row.Total, Mathf.Max(1, row.Sample.m_shared.m_maxStackSize)); }

        // ------------------------------------------------------------------
        //  Moving things.
        // ------------------------------------------------------------------

        /// <summary>The boxes behind one line's slot kind: Inventory is the network, Supply its input row, Output its output row.</summary>
        private List<Container> PoolOf(SlotKind kind)
        {
            if (kind == SlotKind.Supply) return Line.Chests(_terminal, LineMark.Input);
            if (kind == SlotKind.Output) return Line.Chests(_terminal, LineMark.Output);
            // Any kind other than input or output uses the whole network.
            return Pool();
        }

        private void Store(Player player, ItemDrop.ItemData item, int amount, SlotKind into = SlotKind.Storage)
        {
            List<Container> pool = PoolOf(into);
            Vector3 origin = _terminal.transform.position;

            List<Container> best = Deposit.Rank(item, pool, origin, Deposit.Band.FreeSlot);
            // Only the four best-ranked chests are handed off. Push then chooses among the ones
            // that actually opened.
            if (best.Count > 4) best.RemoveRange(4, best.Count - 4);

            Handoff.With(best, delegate(List<Container> ours)
            {
                // Push's own choice again, among the chests we are sure are open.
                int put = Deposit.Push(player.GetInventory(), item, amount, ours, origin, Deposit.Band.FreeSlot);
                if (put <= 0)
                {
                    // An empty ranking means no chest can take the item. Otherwise the chests were
                    // there but could not be opened.
                    Say(player, best.Count == 0 ? Txt.T("quavevio_say_nowhere") : Txt.T("quavevio_say_chests_busy"));
                }
                else Say(player, Txt.T("quavevio_note_stored", put, Localization.instance.Localize(item.m_shared.m_name)), true);
                Refresh();
            }, true);
        }

        private void Withdraw(Player player, Row row, int amount, Vector2i? at = null)
        {
            if (player == null || row == null) return;
            Inventory bag = player.GetInventory();
            Handoff.With(Retrieve.Chests(row, amount), delegate(List<Container> ours)
            {
                int took = Retrieve.Take(row, ours, bag, amount, at);
                if (took <= 0)
                {
                    Say(player, Retrieve.Capacity(bag, row.Sample) <= 0 ? Txt.T("quavevio_say_no_room") : Txt.T("quavevio_say_chest_busy"));
                }
                else Say(player, Txt.T("quavevio_note_took", took, NameOf(row)), true);
                Refresh();
            }, true);
        }
        // ------------------------------------------------------------------
        //  Core.
        // ------------------------------------------------------------------

        private void EjectCore(Player player)
        {
            if (_terminal == null || _terminal.Tier == CoreTier.Empty) return;
            _terminal.EjectTo(player);
            Refresh();
        }

        /// <summary>Say something. Into the message log while the panel is open, above the player's head otherwise.</summary>
        public static void Say(Player player, string text, bool ok = false)
        {
            if (IsOpen && _instance._logText != null) _instance.Note(text, ok);
            else if (player != null) player.Message(MessageHud.MessageType.Center, text);
        }

        private void Note(string text, bool ok)
        {
            if (_logText == null || string.IsNullOrEmpty(text)) return;
            _log.Insert(0, new LogLine { Text = text, Ok = ok });
            // The newest line goes in at the top and the log keeps at most 9, so the oldest falls
            // off the bottom.
            if (_log.Count > LogLines) _log.RemoveAt(_log.Count - 1);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _log.Count; i++)
            {
                // Newest is brightest.
                string fade = i == 0 ? "ff" : i < 3 ? "b0" : "68";
                sb.Append("<color=#").Append(_log[i].Ok ? "d9c9a3" : "ff8a70").Append(fade).Append(">")
                  .Append(_log[i].Text).Append("</color>\n");
            }
            _logText.text = sb.ToString();
        }

        // ------------------------------------------------------------------
        //  Dragging.
        // ------------------------------------------------------------------

        /// <summary>A left drag: pick it up, and put it down on the slot the mouse is over when the button comes up.</summary>
        public void DragBegin(QuavevioSlot slot, PointerEventData e)
        {
            if (Holding || SplitOpen) return;
            if (slot.Kind == SlotKind.Core || slot.Kind == SlotKind.Display) return;     // the core comes out on a click only
            if (e.button != PointerEventData.InputButton.Left) return;

            if (IsPool(slot.Kind))
            {
                Row row = RowFor(slot);
                if (row == null) return;
                Hold(slot, row, row.Sample, StackOf(row));
            }
            else
            {
                if (BagIndex(slot.Index) >= _bag.Count) return;
                ItemDrop.ItemData item = _bag[BagIndex(slot.Index)];
                if (item == null) return;
                Hold(slot, null, item, item.m_stack);
            }
            // This is true only if Hold accepted the item. Hold refuses a null item or an amount
            // of zero.
            _dragging = Holding;
        }

        public void DragMove(PointerEventData e)
        {
        }

        public void DragEnd(PointerEventData e)
        {
            // DroppedOn runs first and PlaceHeld clears _dragging, so this only cancels when the
            // button comes up over something that is not a slot.
            if (_dragging) CancelDrag();                 // let go over nothing and the item goes back
        }

        /// <summary>Something was placed on this slot. OnDrop fires before the matching OnEndDrag, so the held item is still
        /// held here and this is the one that does the work.</summary>
        public void DroppedOn(QuavevioSlot target)
        {
            if (!Holding) return;
            Player player = Player.m_localPlayer;
            if (player == null) { CancelDrag(); return; }

            // Let go over the slot it came from and it stays held, to be placed with a click.
            if (_dragging && target == _dragFrom) { _dragging = false; return; }

            PlaceHeld(target, player);
        }

        /// <summary>Forget the held item and hide the ghost.</summary>
        private void CancelDrag()
        {
            _dragging = false;
            _dragFrom = null;
            _dragItem = null;
            _dragRow = null;
            _dragAmount = 0;
            if (_dragGhost != null) _dragGhost.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------------
        //  Hover.
        // ------------------------------------------------------------------

        public void HoverEnter(QuavevioSlot slot)
        {
            // Unhovering the previous slot first stops two slots from staying highlighted when the
            // exit event is missed.
            if (_hover != null && _hover != slot) Unhover(_hover);
            _hover = slot;
            TipHover(slot);
            TipFor(slot);
            int rung = slot.Kind == SlotKind.Display ? _dormant.Rung(slot) : -1;
            // The core cost panel only shows while the terminal is online.
            if (slot == _coreSlot && _online) ShowCorePop();
            if (rung >= 0) _dormant.Hover(rung);
            if (slot.Highlight != null) slot.Highlight.SetActive(true);
            else slot.Background.color = Widgets.SlotHover;
        }

        public void HoverExit()
        {
            if (_hover != null) Unhover(_hover);
            _hover = null;
            TipLeave();
            HideHoverPanels();
        }

        private static void Unhover(QuavevioSlot s)
        {
            if (s.Highlight != null) s.Highlight.SetActive(false);
            s.Background.color = s.Idle;
        }

        /// <summary>Leaving the area closes any cost panel still open.</summary>
        private void HideHoverPanels()
        {
            if (_dormant != null) _dormant.HidePops();
            if (_corePop != null) _corePop.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------------
        //  Filter list, cost panels, peek panels.
        // ------------------------------------------------------------------

        private void OpenPicker(int kind)
        {
            if (_picker != null) _picker.Show((PickKind)kind);
        }

        private void ClosePicker()
        {
            if (_picker != null) _picker.Close();
        }

        private void PaintPicker()
        {
            if (_picker != null) _picker.Paint();
        }

        private void PickAll()
        {
            if (_picker != null) _picker.All();
        }

        private void Flip(MachineCard card, bool refill)
        {
            if (_line != null) _line.Flip(card, refill);
        }

        private void ShowRecipe(int rung)
        {
            if (_dormant != null) _dormant.ShowRecipe(rung);
        }

        private void ShowHint(int rung)
        {
            if (_dormant != null) _dormant.ShowHint(rung);
        }

        private void BuildCorePop(Transform t)
        {
            _corePop = Widgets.PopBox("corepop", t, new Vector2(1f, 1f));
            _corePopTitle = Widgets.Label(_corePop, Vector2.zero, new Vector2(300f, PeekHead), 15,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            _corePopTitle.horizontalOverflow = HorizontalWrapMode.Overflow;
            _corePopLine = Widgets.Label(_corePop, Vector2.zero, new Vector2(300f, 20f), 14,
                GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            _corePopLine.horizontalOverflow = HorizontalWrapMode.Overflow;
            _corePop.gameObject.SetActive(false);
        }
    }
}
