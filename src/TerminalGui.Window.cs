/*
 * Runs the storage terminal's panel as one shared instance: Open creates or rebuilds the single
 * TerminalGui object, Show resets paging and logs and blocks game input, and Hide closes every
 * overlay and releases that block. While open, Update closes the panel once the player walks
 * beyond CloseDistance and routes Escape, Tab, Enter and the scroll wheel through TopLayer, which
 * picks the one overlay that takes input. It also calls Refresh on a timer. Refresh calls
 * ReadNetwork to rebuild the shared state: containers in range, filtered and sorted item rows, and
 * a grid copy of the player's bag. The Paint methods then draw counts, status, empty-grid text and
 * slots from that state. Gamepad callbacks wired in BuildPad reuse the same layer routing.
 */
using BepInEx;
using Jotunn.Managers;
using Niflheim.Cores;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUAVEVIO
{
    // The storage terminal's panel.
    internal partial class TerminalGui : MonoBehaviour
    {
        /// <summary>
        /// Looks up ImageConversion.EncodeToPNG by name through reflection and encodes the texture
        /// with it. Returns the written path, or null after a warning when the type or method can't
        /// be found, encoding gives no bytes, or anything throws. Files go to a quavevio-previews
        /// folder under the BepInEx root as name + ".png", and WriteAllBytes replaces any earlier
        /// file with the same name.
        /// </summary>
        private string WritePicture(Texture2D picture, string name)
        {
            try
            {
                var conv = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                // Asks for the overload that takes exactly one Texture2D.
                var enc = conv != null ? conv.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) }) : null;
                var png = enc != null ? enc.Invoke(null, new object[] { picture }) as byte[] : null;
                if (png == null)
                {
                    QUAVEVIOPlugin.Log.LogWarning("preview: no way to write a picture");
                    return null;
                }
                string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "quavevio-previews");
                // CreateDirectory does nothing when the folder already exists, so calling it
                // before every write is harmless.
                System.IO.Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, name + ".png");
                System.IO.File.WriteAllBytes(path, png);
                return path;
            }
            catch (System.Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning("preview: could not save " + name + ", " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// True only when a terminal is attached and it reports automation. Layout, Refresh, Turn
        /// and PaintStatus use this to choose between the storage grid and the line view.
        /// </summary>
        private bool Auto
        {
            get { return _terminal != null && _terminal.IsAutomation; }
        }
        /// <summary>
        /// A held item is marked by a non-null _dragFrom. While it is set, Update moves the ghost,
        /// Escape cancels the hold, and the window hints change.
        /// </summary>
        private bool Holding
        {
            get { return _dragFrom != null; }
        }
        private bool SplitOpen
        {
            // Either of two split dialogs counts as open. PadLayer follows the same pairing and
            // prefers _vsplit when it is active.
            get { return (_vsplit != null && _vsplit.gameObject.activeSelf) || (_split != null && _split.activeSelf); }
        }

        private bool PickerOpen
        {
            get { return _picker != null && _picker.Showing; }
        }
        private bool Carrying
        {
            get { return _picker != null && _picker.Carrying; }
        }

        public static bool IsOpen
        {
            // Open means the shared instance currently holds the input block, not merely that a
            // panel exists.
            get { return _instance != null && _instance._blocked; }
        }

        public static void Open(StorageTerminal terminal)
        {
            // A null terminal is ignored. Otherwise, the existing instance is discarded in two
            // cases before it is reused.
            if (terminal == null)
            {
                return;
            }
            // Unity's overloaded == reports a destroyed object as null while ReferenceEquals does
            // not. This pair is true only when the panel was built and has since been destroyed,
            // so the stale instance is dropped and Build runs again.
            if (_instance != null && !ReferenceEquals(_instance._panel, null) && _instance._panel == null)
            {
                Destroy(_instance.gameObject);
                _instance = null;
            }
            // A closed panel built for a different bag-row count than the current BagRows setting
            // is rebuilt from scratch. An open one is left alone, so the new setting takes effect
            // on a later opening.
            if (_instance != null && _instance._panel != null && !IsOpen && _instance.BagRowsShown != QUAVEVIOPlugin.BagRows.Value)
            {
                Destroy(_instance._panel);
                Destroy(_instance.gameObject);
                _instance = null;
            }
            if (_instance == null)
            {
                _instance = new GameObject("QUAVEVIO_Gui").AddComponent<TerminalGui>();
            }
            // Show also runs when the panel is already open, which switches the panel to the new
            // terminal.
            _instance.Show(terminal);
        }

        public static void CloseIfOpen()
        {
            if (IsOpen)
            {
                _instance.Hide();
            }
        }

        // The E key that closed the menu opens an NPC's dialogue in the same breath.
        public static bool SuppressMenu
        {
            // Covers the frame of closing and the one after it. If _closedFrame is 100, this holds
            // through frame 101 and turns false at 102.
            get { return IsOpen || Time.frameCount <= _closedFrame + 1; }
        }

        private void Show(StorageTerminal terminal)
        {
            // Before a different terminal replaces the attached one, DropUnsaved runs for the old
            // one.
            if (_terminal != null && _terminal != terminal)
            {
                DropUnsaved();
            }
            _terminal = terminal;

            // The panel is built lazily, the first time it is needed. If Build fails, nothing is
            // shown and input isn't blocked, but _terminal has already been set.
            if (_panel == null && !Build())
            {
                return;
            }

            _panel.SetActive(true);
            // The guard keeps BlockInput calls paired, so reopening while already open doesn't
            // block twice.
            if (!_blocked)
            {
                _blocked = true;
                GUIManager.BlockInput(true);
            }
            _page = 0;
            _bagTop = 0;
            _wasAtCap = false;
            SyncReading();
            // Tier 0 means offline throughout this code. Refresh compares the live tier against
            // this value to detect waking or sleeping.
            _online = (int)terminal.Tier != 0;
            _line.SupplyPage = _line.OutputPage = _line.MachinePage = 0;
            if (_title != null)
            {
                _title.text = terminal.Title;
            }
            _log.Clear();
            if (_logText != null)
            {
                _logText.text = "";
            }
            // _online must be set before Layout and Refresh run, because Refresh only calls Layout
            // again when the online state changes.
            SyncRadius();
            Layout();
            Refresh();
            PlaceSettingsButton();
            EndTips(false);
            CloseSettings();
            WantIntro();
            WantLayout("opened");
        }

        /// <summary>
        /// Overlays, drags and hover are closed before the panel is deactivated. _pool is cleared
        /// so that no stale container list outlives the session.
        /// </summary>
        private void Hide()
        {
            CancelDrag();
            CloseSplit();
            ClosePicker();
            HideHoverPanels();
            HidePeek();
            if (_panel != null)
            {
                // HoverExit only runs while the panel object still exists.
                HoverExit();
            }
            _hover = null;
            EndTips(false);
            DropUnsaved();
            CloseSettings();
            _tipWanted = null;
            TipLeave();
            UITooltip.HideTooltip();
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
            if (_blocked)
            {
                _blocked = false;
                // Recording the frame starts the short window in which SuppressMenu stays true
                // after closing.
                _closedFrame = Time.frameCount;
                GUIManager.BlockInput(false);
            }
            _terminal = null;
            _pool = null;
        }

        private void OnApplicationQuit()
        {
            // Lets OnDestroy skip releasing the block during shutdown.
            _quitting = true;
        }

        private void OnDestroy()
        {
            // When the object is destroyed while still holding the block, the block is released
            // and the close frame is stamped, the same way Hide does it.
            if (_blocked && !_quitting)
            {
                // Release the input block if the panel goes away while still open.
                _blocked = false;
                _closedFrame = Time.frameCount;
                GUIManager.BlockInput(false);
            }
            DropPreview();
        }

        private void Update()
        {
            // Only the live shared instance does any work, and only while open. An instance that
            // Open has discarded stays inert until Unity destroys it.
            if (!ReferenceEquals(_instance, this) || !_blocked)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (_terminal == null || player == null)
            {
                Hide();
                return;
            }
            // Walking more than CloseDistance from the terminal closes the panel.
            if (Vector3.Distance(player.transform.position, _terminal.transform.position) > CloseDistance)
            {
                Hide();
                return;
            }

            // Labels are reworded whenever gamepad activity flips, so prompts match the input
            // device in use.
            if (VeltaVex.Pad.Active != _wordedForPad)
            {
                Reword();
            }
            FollowPeek();
            StepTips();
            if (ReadingOpen)
            {
                StepReading(false);
            }
            StepPreview();
            StepLayoutLog();
            // While a search field, colour entry or picker text field has focus, Tab counts as
            // typing and doesn't close the panel.
            bool typing = (_search != null && _search.isFocused) || (_lookSearch != null && _lookSearch.isFocused) || TypingColour || (_picker != null && _picker.Typing);
            // Escape pops one layer through BackOut. The next test groups as (!typing && Tab) ||
            // Menu.IsVisible(), so the game menu appearing closes the panel even while typing.
            // Enter confirms an open split.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                BackOut();
                return;
            }
            else if (!typing && Input.GetKeyDown(KeyCode.Tab) || Menu.IsVisible())
            {
                CloseOut();
                return;
            }
            else if (SplitOpen && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                SplitOk();
            }
            Animate();
            _line.Animate();
            _picker.Step();
            StepTipBox();
            // While an item is held, the ghost follows the pointer. A click with no slot under the
            // pointer drops the hold, unless a real drag is under way.
            if (Holding)
            {
                _dragGhost.position = VeltaVex.Pad.Pointer;
                if (!_dragging && _hover == null && Input.GetMouseButtonDown(0))
                {
                    CancelDrag();
                }
            }
            if (Input.mouseScrollDelta.y != 0f)
            {
                // Wheel up has a positive delta, so dir becomes -1. The bag gets the wheel first,
                // and Turn only runs when the bag could not scroll.
                int dir = -(int)Mathf.Sign(Input.mouseScrollDelta.y);
                if (!ScrollBag(dir))
                {
                    Turn(dir, true);
                }
            }
            // Refresh runs on a fixed cadence, and RefreshSoon can pull _nextRefresh earlier.
            if (Time.time >= _nextRefresh)
            {
                Refresh();
            }
        }

        // Only the topmost layer takes input: reading, tips, dialog, split, customize or settings, picker, window — in that order.
        private Layer TopLayer()
        {
            if (ReadingOpen)
            {
                return Layer.Reading;
            }
            if (TipsOpen)
            {
                return Layer.Tips;
            }
            if (ConfirmOpen)
            {
                return Layer.Confirm;
            }
            if (SplitOpen)
            {
                return Layer.Split;
            }
            if (SettingsOpen)
            {
                // The customize view counts as its own layer only while _customBox is showing
                // inside the settings.
                return _customBox != null && _customBox.activeSelf ? Layer.Customize : Layer.Settings;
            }
            if (PickerOpen)
            {
                return Layer.Picker;
            }
            return Layer.Window;
        }

        private void BackOut()
        {
            // Each press undoes only the top layer. Reading ignores it, customize returns to the
            // main settings page, and settings asks before closing. The picker drops a carried
            // item before closing. The bare window cancels a held item before hiding.
            switch (TopLayer())
            {
                case Layer.Reading:
                    break;
                case Layer.Tips:
                    EndTips(false);
                    break;
                case Layer.Confirm:
                    CloseConfirm();
                    break;
                case Layer.Split:
                    CloseSplit();
                    break;
                case Layer.Customize:
                    ShowSettingsMain();
                    break;
                case Layer.Settings:
                    AskToCloseSettings();
                    break;
                case Layer.Picker:
                    if (Carrying)
                    {
                        _picker.CancelCarry();
                    }
                    else
                    {
                        ClosePicker();
                    }
                    break;
                default:
                    if (Holding)
                    {
                        CancelDrag();
                    }
                    else
                    {
                        Hide();
                    }
                    break;
            }
        }

        private void CloseOut()
        {
            // On the bare window, Tab does nothing unless the game menu has appeared. If the
            // confirm, customize or settings layer is on top and the terminal has unsaved changes,
            // it asks instead of closing. When the game menu has appeared, it always hides.
            Layer layer = TopLayer();
            bool landed = Menu.IsVisible();
            if (layer == Layer.Window && !landed)
            {
                return;
            }
            if ((layer == Layer.Confirm || layer == Layer.Customize || layer == Layer.Settings) && _terminal != null && _terminal.Unsaved && !landed)
            {
                AskToCloseSettings();
            }
            else
            {
                Hide();
            }
        }

        private void Reword()
        {
            _wordedForPad = VeltaVex.Pad.Active;
            // Switching to gamepad ends the mouse hover state.
            if (_wordedForPad && _panel != null)
            {
                HoverExit();
            }
            if (_dormant != null)
            {
                _dormant.Reword();
            }
            if (ReadingOpen)
            {
                PaintReading();
            }
            foreach (Pager pager in _pagers)
            {
                pager.Reword();
            }
        }

        private bool Turn(int step, bool wheel)
        {
            // Returns whether the step was used, and Update falls back on that. The wheel doesn't
            // page the customize view. The picker moves 3 per wheel notch and 12 per pad page. The
            // window scrolls the line view in automation and otherwise pages storage. Every other
            // layer returns false.
            switch (TopLayer())
            {
                case Layer.Customize:
                    if (wheel)
                    {
                        return false;
                    }
                    TurnPage(step);
                    return true;
                case Layer.Picker:
                    _picker.Scroll(step * (wheel ? 3 : 12));
                    return true;
                case Layer.Window:
                    if (Auto)
                    {
                        _line.Scroll(step);
                        return true;
                    }
                    return PageStorage(step);
                default:
                    return false;
            }
        }

        private bool PageStorage(int step)
        {
            // Storage pages hold 112 rows. With 112 rows or fewer, the method returns false and
            // leaves the page unchanged.
            int cap = 112;
            if (_rows.Count <= cap)
            {
                return false;
            }
            // The page is clamped between 0 and Widgets.Pages(count, 112) - 1.
            _page = Mathf.Clamp(_page + step, 0, Widgets.Pages(_rows.Count, cap) - 1);
            Paint();
            return true;
        }

        private void BuildPad(Transform t, float width)
        {
            // The pad component sits on the panel and drives its focus, hints and paging through
            // the callbacks wired below.
            _pad = _panel.AddComponent<VeltaVex.Pad>();
            _pad.Layer = PadLayer;
            _pad.Back = BackOut;
            _pad.Close = CloseOut;
            _pad.Confirm = SplitOk;
            _pad.Page = PadPage;
            _pad.Hints = PadHints;
            _pad.Default = PadDefault;
            _pad.AtEnd = PadEdge;
            _pad.Steer = PadSteer;
            var area = new GameObject("pad_hint_area", typeof(RectTransform));
            area.transform.SetParent(t, false);
            _pad.HintArea = (RectTransform)area.transform;
            // The hint strip is anchored bottom-centre, 140 narrower than the window, 26 tall, and
            // raised by SliderGap.
            Widgets.Place(_pad.HintArea, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, SliderGap), new Vector2(width - 140f, 26f));
        }

        private Transform PadLayer()
        {
            // A hidden or unbuilt panel gives the pad no layer to navigate. Otherwise the pad gets
            // the root of whichever layer TopLayer reports.
            if (_panel == null || !_panel.activeSelf)
            {
                return null;
            }
            switch (TopLayer())
            {
                case Layer.Reading:
                    return _reading.transform;
                case Layer.Tips:
                    return _tipBox;
                case Layer.Confirm:
                    return _confirm.transform;
                case Layer.Split:
                    return _vsplit != null && _vsplit.gameObject.activeSelf ? _vsplit.transform : _split.transform;
                case Layer.Customize:
                case Layer.Settings:
                    return _settings.transform;
                case Layer.Picker:
                    return _picker.Root.transform;
                default:
                    return _panel.transform;
            }
        }

        private GameObject PadDefault(Transform layer)
        {
            // Chooses the control the pad focuses first on each layer. Tips get the Next button,
            // reading gets the yes button, confirm gets the keep button, and a split gets its
            // slider. Every other layer gets null.
            switch (TopLayer())
            {
                case Layer.Tips:
                    return _tipNext != null ? ButtonOf(_tipNext) : null;
                case Layer.Reading:
                    return _readingYesButton != null ? _readingYesButton.gameObject : null;
                case Layer.Confirm:
                    return _confirmKeep != null ? _confirmKeep.gameObject : null;
                case Layer.Split:
                    Slider dial = layer != null ? layer.GetComponentInChildren<Slider>() : null;
                    return dial != null ? dial.gameObject : null;
                default:
                    return null;
            }
        }

        private static GameObject ButtonOf(Text label)
        {
            // _tipNext is a Text label, so the focus target is the Button above it.
            Button b = label.GetComponentInParent<Button>();
            return b != null ? b.gameObject : null;
        }

        private bool PadPage(GameObject at, int step)
        {
            return Turn(step, false);
        }

        private bool PadEdge(GameObject at, Vector2 dir)
        {
            return _picker != null && _picker.PadEdge(at, dir);
        }

        private bool PadSteer(Vector2 dir)
        {
            // The picker gets the first chance at the steer. Only if it declines can the stick
            // scroll the bag.
            return (_picker != null && _picker.PadSteer(dir)) || PadScrollBag(dir);
        }

        private bool PadScrollBag(Vector2 dir)
        {
            // Scrolls only on the bare window, only when the bag has hidden rows, and only while
            // the pad focus sits inside an inventory slot of this panel.
            if (dir.y == 0f || BagRoom() == 0 || TopLayer() != Layer.Window || _pad == null || _pad.Focus == null)
            {
                return false;
            }
            QuavevioSlot slot = _pad.Focus.GetComponentInParent<QuavevioSlot>();
            if (slot == null || !ReferenceEquals(slot.Owner, this) || slot.Kind != SlotKind.Inventory)
            {
                return false;
            }
            // Scrolling happens only when focus is on an edge row and moving outward. For example,
            // with 8 columns and 32 slots, last is 3. Focus on slot 27 is in row 3, so down (dir.y
            // < 0) raises _bagTop while it is below BagRoom().
            int row = slot.Index / InventoryColumns;
            int last = _inventorySlots.Count / InventoryColumns - 1;
            if (dir.y < 0f && row == last && _bagTop < BagRoom())
            {
                _bagTop++;
            }
            else if (dir.y > 0f && row == 0 && _bagTop > 0)
            {
                _bagTop--;
            }
            else
            {
                return false;
            }
            Paint();
            return true;
        }

        private string PadHints()
        {
            // The settings page reuses the dialog hints. Layers not listed here fall through to
            // the window hints: holding, dormant, line view or storage.
            switch (TopLayer())
            {
                case Layer.Reading:
                    return Txt.T("quavevio_pad_reading");
                case Layer.Tips:
                    return Txt.T("quavevio_pad_tips");
                case Layer.Confirm:
                    return Txt.T("quavevio_pad_dialog");
                case Layer.Split:
                    return Txt.T("quavevio_pad_split");
                case Layer.Customize:
                    return Txt.T("quavevio_pad_customize");
                case Layer.Settings:
                    return Txt.T("quavevio_pad_dialog");
                case Layer.Picker:
                    return Txt.T(Carrying ? "quavevio_pad_carrying" : _picker.Orderable ? "quavevio_pad_picker_order" : "quavevio_pad_picker");
            }
            if (Holding)
            {
                return Txt.T("quavevio_pad_holding");
            }
            if (!_online)
            {
                return Txt.T("quavevio_pad_dormant");
            }
            return Txt.T(Auto ? "quavevio_pad_line" : "quavevio_pad_storage");
        }

        private void Refresh()
        {
            // The next refresh is scheduled before the early return, so a missing player or
            // terminal doesn't retry every frame.
            _nextRefresh = Time.time + RefreshSeconds;
            Player player = Player.m_localPlayer;
            if (_terminal == null || player == null || _panel == null)
            {
                return;
            }
            if (_terminal.Tier != _sliderTier)
            {
                SyncRadius();
            }
            PaintLight();
            bool online = (int)_terminal.Tier != 0;
            // When the terminal wakes or sleeps, the layout is redone and the intro and layout
            // requests are reissued. Only waking also restarts the lights and refusals and resyncs
            // the reading.
            if (online != _online)
            {
                _online = online;
                Layout();
                if (online)
                {
                    Wake(CoreInfo.Colour(_terminal.Tier));
                    ForgetRefusals();
                    SyncReading();
                }
                WantIntro();
                WantLayout(online ? "woke" : "slept");
            }
            if (!_online)
            {
                _dormant.Paint();
            }
            if (PickerOpen)
            {
                _terminal.ShowRing(1f);
            }

            // ReadNetwork must run before the painters below, because they read the _inRange,
            // _rows and _bag it rebuilds.
            List<Container> containers = ReadNetwork(player);
            PaintCounts(containers);
            if (Auto)
            {
                _line.Read(_terminal);
                _line.Paint();
            }
            if (PickerOpen)
            {
                PaintPicker();
            }
            PaintStatus(containers);
            PaintEmpty(containers);
            Paint();
            PaintPeek();
        }

        // After a move the sum is changing; don't sit out the cadence before looking at it.
        private void RefreshSoon()
        {
            // Min only ever moves the refresh earlier, so a refresh already due sooner is kept.
            _nextRefresh = Mathf.Min(_nextRefresh, Time.time + RefreshSoonSeconds);
        }

        private List<Container> ReadNetwork(Player player)
        {
            _inRange = Indexer.AllInRange(_terminal.transform.position, _terminal.EffectiveRadius, player.GetPlayerID(), false);
            // _pool is taken before the sort below, so it keeps the indexer's order while _inRange
            // becomes nearest-first.
            _pool = _inRange.FindAll(c => !Exclude.IsExcluded(c));

            Vector3 here = _terminal.transform.position;
            _inRange.Sort((a, b) =>
            {
                // Squared distance gives the same order as distance without a square root.
                return (a.transform.position - here).sqrMagnitude.CompareTo((b.transform.position - here).sqrMagnitude);
            });

            // Filtering again after the sort gives the row builder the kept containers in
            // nearest-first order.
            List<Container> containers = _inRange.FindAll(c => !Exclude.IsExcluded(c));
            _rows = Indexer.Build(containers);

            string needle = _search != null ? _search.text : null;
            if (!string.IsNullOrEmpty(needle))
            {
                // Search is a trimmed, case-insensitive substring match on the localised item
                // name.
                needle = needle.Trim().ToLowerInvariant();
                _rows = _rows.FindAll(r => NameOf(r).ToLowerInvariant().Contains(needle));
            }
            if (_filter > 0)
            {
                // A _filter of 0 means every category.
                _rows = _rows.FindAll(r => (int)Categories.Of(r.Sample) == _filter);
            }
            _rows.Sort(Compare);

            Inventory bag = player.GetInventory();
            int width = Mathf.Max(1, bag.GetWidth());
            int height = Mathf.Max(1, bag.GetHeight());
            // A list of width*height nulls, so empty cells stay null and Paint can index any cell.
            // With 8 columns, an item at (3,2) lands at 2*8+3 = 19. The Max(1, …) guards keep the
            // grid at least 1 by 1.
            _bag = new List<ItemDrop.ItemData>(new ItemDrop.ItemData[width * height]);
            _bagRows = height;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item == null)
                {
                    continue;
                }
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                // Items whose grid position falls outside the bag's size are left out.
                if (x >= 0 && y >= 0 && x < width && y < height)
                {
                    _bag[y * width + x] = item;
                }
            }
            return containers;
        }

        private void PaintLight()
        {
            if (_light == null)
            {
                return;
            }
            bool on = (int)_terminal.Tier != 0;
            Color c = CoreInfo.Colour(_terminal.Tier);
            // Scales the tier colour so its brightest channel is 1; (0.2, 0.4, 0.1) becomes (0.5,
            // 1, 0.25). The 0.001 floor avoids dividing by zero for black.
            c *= 1f / Mathf.Max(0.001f, c.maxColorComponent);
            if (_terminal.Tier == CoreTier.Aa)
            {
                c *= 0.58f;
            }
            if (_terminal.Tier == CoreTier.Shinmet)
            {
                c = new Color(0.78f, 0.22f, 1f);
            }
            // Alpha comes from the FrameLight setting clamped to 0..1, or 0 while offline. It
            // replaces whatever alpha the scaling produced.
            c.a = on ? Mathf.Clamp01(QUAVEVIOPlugin.FrameLight.Value) : 0f;
            // The colour is only assigned when it changes.
            if (_light.color != c)
            {
                _light.color = c;
            }
        }

        private void PaintCounts(List<Container> containers)
        {
            int room = 0;
            int held = 0;
            foreach (Container container in containers)
            {
                Inventory inv = container.GetInventory();
                if (inv == null)
                {
                    continue;
                }
                int count = inv.GetAllItems().Count;
                // A Picky container counts only its current items as room, while others count
                // their full width*height. With 30 held of 120 room, the text gets 30, 120, 25%
                // and 90 free. With no room, the label is emptied.
                room += Picky.Is(container) ? count : inv.GetWidth() * inv.GetHeight();
                held += count;
            }
            if (_capacity != null)
            {
                _capacity.text = room > 0 ? Txt.T("quavevio_capacity", held, room, Mathf.RoundToInt(100f * held / room), room - held) : "";
            }
            if (_chestsLabel != null)
            {
                // The chest count uses _inRange, so excluded containers are included in it.
                _chestsLabel.text = _inRange.Count == 0 ? Txt.T("quavevio_chests_none") : Txt.N("quavevio_chests", _inRange.Count);
            }
        }

        private void PaintStatus(List<Container> containers)
        {
            if (_status == null)
            {
                return;
            }
            if (Auto)
            {
                // Counts every container in range by its line marks. One container can count as
                // both input and output.
                int feeders = 0;
                int drawers = 0;
                foreach (Container container in _inRange)
                {
                    LineMark mark = Line.Get(_terminal, container);
                    if ((mark & LineMark.Input) != 0)
                    {
                        feeders++;
                    }
                    if ((mark & LineMark.Output) != 0)
                    {
                        drawers++;
                    }
                }
                _status.text = feeders + drawers == 0
                    ? Txt.T("quavevio_line_empty")
                    : Txt.N("quavevio_count_machines", _line.MachineCount) + "   " + Txt.N("quavevio_count_inputs", feeders) + "   " + Txt.N("quavevio_count_outputs", drawers) + "   " + Txt.T("quavevio_feeds", Tiers.Rate(_terminal.Tier));
            }
            else
            {
                int items = 0;
                foreach (Row row in _rows)
                {
                    items += row.Total;
                }
                // Ignored containers are those in range that were filtered out. With 10 in range
                // and 7 kept, the status shows 3 ignored.
                int ignored = _inRange.Count - containers.Count;
                _status.text = Txt.N("quavevio_count_containers", containers.Count) + (ignored > 0 ? "  " + Txt.T("quavevio_ignored", ignored) : "") + "   " + Txt.N("quavevio_count_rows", _rows.Count) + "   " + Txt.N("quavevio_count_items", items);
            }
        }

        private void PaintEmpty(List<Container> containers)
        {
            if (_noStorage == null)
            {
                return;
            }
            bool filtered = (_search != null && !string.IsNullOrEmpty(_search.text)) || _filter != 0;
            // The message shows only on the online storage view when there are no rows.
            bool empty = _online && !Auto && _rows.Count == 0;
            _noStorage.gameObject.SetActive(empty);
            if (empty)
            {
                // Priority order: no chests in range, then every chest excluded, then a search or
                // category filter hiding everything, then genuinely empty storage.
                _noStorage.text = _inRange.Count == 0
                    ? Txt.T("quavevio_grid_no_chests")
                    : containers.Count == 0 ? Txt.T("quavevio_grid_all_unticked") : filtered ? Txt.T("quavevio_grid_no_match") : Txt.T("quavevio_grid_empty");
            }
        }

        private void Layout()
        {
            bool online = _online;
            if (_dormant != null)
            {
                _dormant.Root.SetActive(!online);
            }
            if (_coreSlot != null)
            {
                _coreSlot.gameObject.SetActive(online);
            }
            if (online)
            {
                HideHoverPanels();
            }
            bool auto = Auto;
            if (_storageArea != null)
            {
                _storageArea.gameObject.SetActive(online && !auto);
            }
            if (_line != null)
            {
                _line.Root.gameObject.SetActive(online && auto);
            }
            if (!online)
            {
                ClosePicker();
            }
            if (_radius != null)
            {
                _radius.gameObject.SetActive(online);
            }
            if (_radiusText != null)
            {
                _radiusText.gameObject.SetActive(online);
            }
            // The radius readout is centred left of the socket. In the line view it sits at
            // -62-39.2-12 = -113.2, and in storage at -62-56-12 = -130. The slider goes further
            // left by ReadoutW + SliderGap.
            float centre = -62f - (auto ? 39.2f : 56f) - 12f;
            if (_coreSlot != null)
            {
                RectTransform socket = (RectTransform)_coreSlot.transform;
                // The core socket is shrunk by SocketScaleLine and moved in the line view.
                socket.localScale = auto ? new Vector3(SocketScaleLine, SocketScaleLine, 1f) : Vector3.one;
                socket.anchoredPosition = new Vector2(-62f, auto ? SocketYLine : SocketY);
            }
            if (_radiusText != null)
            {
                ((RectTransform)_radiusText.transform).anchoredPosition = new Vector2(centre, auto ? ReadoutYLine : ReadoutY);
            }
            if (_radius != null)
            {
                ((RectTransform)_radius.transform).anchoredPosition = new Vector2(centre - ReadoutW - SliderGap, auto ? SliderYLine : SliderY);
            }
            if (_status != null)
            {
                _status.gameObject.SetActive(online);
            }
            if (_capacity != null)
            {
                _capacity.gameObject.SetActive(online && !auto);
            }
            foreach (GameObject item in _toolbar)
            {
                if (item != null)
                {
                    item.SetActive(online && !auto);
                }
            }
            if (_stashButton != null)
            {
                _stashButton.gameObject.SetActive(online && !auto);
            }
            if (_combineButton != null)
            {
                _combineButton.gameObject.SetActive(online && !auto);
            }
            if (_noStorage != null && (!online || auto))
            {
                _noStorage.gameObject.SetActive(false);
            }
        }

        private static string NameOf(Row r)
        {
            if (r == null || r.Sample == null || r.Sample.m_shared == null)
            {
                // A row without a sample or shared data gets an empty name, so search and sort
                // treat it as "".
                return "";
            }
            return Localization.instance.Localize(r.Sample.m_shared.m_name);
        }

        private int Compare(Row a, Row b)
        {
            // Sorts by total count or by case-insensitive localised name. Ties fall back to the
            // ordinal Key, so equal rows keep a fixed order across refreshes. Descending negates
            // the whole result, including the tiebreak.
            int result = _sort == SortByCount ? a.Total.CompareTo(b.Total) : string.Compare(NameOf(a), NameOf(b), System.StringComparison.OrdinalIgnoreCase);
            if (result == 0)
            {
                result = string.Compare(a.Key, b.Key, System.StringComparison.Ordinal);
            }
            return _descending ? -result : result;
        }

        private void Paint()
        {
            int pages = PaintPool(_storageSlots, _rows, ref _page);

            if (_storagePager != null)
            {
                // Offline or in the line view, the pager shows a single page.
                _storagePager.Show(_page, _online && !Auto ? pages : 1);
            }

            int room = BagRoom();
            // _bagTop stays between 0 and BagRoom(), the number of rows that can scroll.
            _bagTop = Mathf.Clamp(_bagTop, 0, room);
            if (_bagScroll != null)
            {
                _bagScroll.gameObject.SetActive(room > 0);
                // The scrollbar handle shows the visible share of the bag, so 4 of 6 rows gives
                // about 0.67. Its value is _bagTop / room, set without firing change events.
                _bagScroll.size = Mathf.Clamp01(BagRowsShown / (float)Mathf.Max(1, _bagRows));
                _bagScroll.SetValueWithoutNotify(room > 0 ? _bagTop / (float)room : 0f);
            }
            for (int i = 0; i < _inventorySlots.Count; i++)
            {
                int source = BagIndex(i);
                // Slots that map past the end of the bag are hidden, not shown empty.
                _inventorySlots[i].gameObject.SetActive(source < _bag.Count);
                ItemDrop.ItemData item = source < _bag.Count ? _bag[source] : null;
                ShowItem(_inventorySlots[i], item, item != null ? item.m_stack : 0);
            }
            if (_hover != null)
            {
                TipFor(_hover);
            }

            if (_coreSlot != null)
            {
                ShowItem(_coreSlot, CoreItem(), 0);
                // An online socket clears its tip, while an empty socket asks for a core.
                if (_terminal != null && (int)_terminal.Tier != 0)
                {
                    Tip(_coreSlot, "", "");
                }
                else
                {
                    Tip(_coreSlot, Txt.T("quavevio_socket_empty"), Txt.T("quavevio_socket_place"));
                }
            }
        }

        // Lays a pool of items out over its slots, clamping the page into range. Returns the page count.
        private static int PaintPool(List<QuavevioSlot> slots, List<Row> rows, ref int page)
        {
            // The page is clamped into range before use and the caller's copy is updated through
            // ref. With 30 slots, page 2 starts at row 60, and slots past the last row show
            // nothing with a count of 0.
            int pages = Widgets.Pages(rows.Count, slots.Count);
            page = Mathf.Clamp(page, 0, pages - 1);
            int start = page * slots.Count;
            for (int i = 0; i < slots.Count; i++)
            {
                int index = start + i;
                ShowItem(slots[i], index < rows.Count ? rows[index].Sample : null, index < rows.Count ? rows[index].Total : 0);
            }
            return pages;
        }
    }
}
