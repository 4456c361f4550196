/*
 * Builds the storage terminal's panel and runs its smaller interactive parts: a tooltip for the
 * core slot, a hover popup listing a machine's or container's contents, a colour ripple across the
 * storage grid, the radius slider and the sort controls. Build creates the scaled wood panel and
 * then each section in turn, filling fields such as _peekCells, _storageSlots and _toolbar that
 * later paint methods index into. The peek popup is driven by shared state: Peekable records which
 * object is hovered and how to fetch its component, and PaintPeek and HidePeek read or clear that
 * pair. SyncRadius raises _quiet while it sets slider values, so OnRadius ignores those changes.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Niflheim.Cores;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVEVIO
{
    internal partial class TerminalGui : MonoBehaviour
    {
        /// <summary>
        /// Shows a tooltip for the terminal's core, or does nothing if the popup is not built or no
        /// core tier is set. The width comes from whichever text line is wider plus 28 of padding.
        /// The popup is placed 8 below the slot's bottom-right corner, converted to world space,
        /// then moved to last sibling so it draws above other panel elements.
        /// </summary>
        private void ShowCorePop()
        {
            if (_corePop == null || _terminal == null || _coreSlot == null)
            {
                return;
            }

            CoreTier tier = _terminal.Tier;
            if (tier == CoreTier.None)
            {
                return;
            }

            ItemDrop.ItemData core = CoreItem();
            // Uses the inserted core item's localized name when CoreItem returns one, otherwise a
            // label for the tier alone.
            _corePopTitle.text = core != null ? Localization.instance.Localize(core.m_shared.m_name) : CoreInfo.Label(tier);
            _corePopLine.text = Txt.T("quavevio_core_tip", Tiers.Cap(tier).ToString("0"));

            float width = Mathf.Max(_corePopTitle.preferredWidth, _corePopLine.preferredWidth) + 28f;
            _corePopTitle.rectTransform.anchoredPosition = new Vector2(SliderGap, -10f);
            _corePopLine.rectTransform.anchoredPosition = new Vector2(SliderGap, -34f);
            _corePop.sizeDelta = new Vector2(width, 62f);

            RectTransform slot = (RectTransform)_coreSlot.transform;
            _corePop.position = slot.TransformPoint(new Vector3(slot.rect.xMax, slot.rect.yMin - 8f, 0f));
            _corePop.SetAsLastSibling();
            _corePop.gameObject.SetActive(true);
            WantLayout("core tooltip");
        }

        /// <summary>
        /// Makes a UI object open the contents popup on hover. The component is fetched through the
        /// delegate on each paint rather than stored, so PaintPeek always reads the current object.
        /// Exit hides the popup only if this root is still the owner, so a late Exit from a
        /// previous object cannot close a popup another object has just opened.
        /// </summary>
        private void Peekable(GameObject root, Func<Component> source)
        {
            QuavevioHover hover = root.AddComponent<QuavevioHover>();
            hover.Enter = delegate
            {
                _peekOwner = root;
                _peekSource = source;
                PaintPeek();
            };
            hover.Exit = delegate
            {
                if (_peekOwner == root)
                {
                    HidePeek();
                }
            };
        }

        /// <summary>
        /// Creates the popup and its PeekMax cells once; PaintPeek later only shows, hides and
        /// fills them. Cells sit on a 37-unit grid, column i % PeekCols and row i / PeekCols,
        /// starting 30 below the top to leave room for the title.
        /// </summary>
        private void BuildPeek(Transform t)
        {
            _peek = Widgets.PopBox("peek", t, new Vector2(0f, 1f));

            _peekTitle = Widgets.Label(_peek, new Vector2(PeekPad, -6f), new Vector2(300f, 18f), 13, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, 0f);
            _peekTitle.horizontalOverflow = HorizontalWrapMode.Overflow;

            float step = 37f;
            for (int i = 0; i < PeekMax; i++)
            {
                Image cell = Widgets.Fill("cell", _peek, new Color(0f, 0f, 0f, 0.45f), false);
                Widgets.Place(cell.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PeekPad + (i % PeekCols) * step, -30f - (i / PeekCols) * step), new Vector2(PeekCell, PeekCell));

                Image icon = Widgets.Fill("icon", cell.transform, Color.white, false);
                Widgets.Place(icon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30f, 30f));
                icon.preserveAspect = true;

                // The count label is stretched over the whole cell and inset 2 from the right so
                // stack sizes sit in the lower-right corner.
                Text count = Widgets.Label(cell.transform, Vector2.zero, new Vector2(PeekCell, PeekCell), 11, Color.white, TextAnchor.LowerRight, 0f);
                RectTransform box = (RectTransform)count.transform;
                Widgets.Stretch(box, 0f);
                box.offsetMax = new Vector2(-2f, 0f);
                count.horizontalOverflow = HorizontalWrapMode.Overflow;

                _peekCells.Add(cell);
                _peekIcons.Add(icon);
                _peekCounts.Add(count);
            }

            _peek.gameObject.SetActive(false);
        }

        private void HidePeek()
        {
            _peekOwner = null;
            _peekSource = null;
            if (_peek != null)
            {
                _peek.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Refills and shows the popup for the current owner, and hides it instead if the source
        /// component is gone or the owner is inactive. A Machine supplies sprite and count pairs as
        /// they are; a Container's items are merged so that every item with the same ItemKey
        /// becomes one cell with the summed stack. Any other component type hides the popup.
        /// </summary>
        private void PaintPeek()
        {
            if (_peek == null)
            {
                return;
            }

            Component source = _peekSource != null ? _peekSource() : null;
            if (source == null || _peekOwner == null || !_peekOwner.activeInHierarchy)
            {
                HidePeek();
                return;
            }

            List<Sprite> icons = new List<Sprite>();
            List<int> counts = new List<int>();
            string name;

            Machine machine = source as Machine;
            Container container = source as Container;
            if (machine != null)
            {
                name = machine.DisplayName;
                foreach (KeyValuePair<Sprite, int> pair in machine.Contents())
                {
                    icons.Add(pair.Key);
                    counts.Add(pair.Value);
                }
            }
            else if (container != null)
            {
                name = Exclude.NameOf(container);
                Inventory inv = container.GetInventory();
                List<ItemDrop.ItemData> things = inv != null ? new List<ItemDrop.ItemData>(inv.GetAllItems()) : new List<ItemDrop.ItemData>();
                // Orders items by grid row, then column, so merged cells follow the container's
                // reading order and each merged entry takes the position and icon of its first
                // stack.
                things.Sort(delegate (ItemDrop.ItemData x, ItemDrop.ItemData y) { return x.m_gridPos.y != y.m_gridPos.y ? x.m_gridPos.y.CompareTo(y.m_gridPos.y) : x.m_gridPos.x.CompareTo(y.m_gridPos.x); });
                Dictionary<string, int> seen = new Dictionary<string, int>();
                foreach (ItemDrop.ItemData it in things)
                {
                    // Null items or items without shared data are skipped rather than counted.
                    if (it == null || it.m_shared == null)
                    {
                        continue;
                    }

                    string key = ItemKey.For(it);
                    int at;
                    if (seen.TryGetValue(key, out at))
                    {
                        counts[at] += it.m_stack;
                    }
                    else
                    {
                        seen[key] = icons.Count;
                        icons.Add(it.GetIcon());
                        counts.Add(it.m_stack);
                    }
                }
            }
            else
            {
                HidePeek();
                return;
            }

            // When there are more entries than cells, the last cell becomes a "+N" counter. For
            // instance, if PeekMax were 16 with 20 entries, many is 15, shown is 16, and cell 15
            // reads +5.
            int many = icons.Count > PeekMax ? PeekMax - 1 : icons.Count;
            int shown = icons.Count > PeekMax ? PeekMax : icons.Count;

            for (int i = 0; i < PeekMax; i++)
            {
                _peekCells[i].gameObject.SetActive(i < shown);
                if (i >= shown)
                {
                    continue;
                }

                if (i < many)
                {
                    _peekIcons[i].sprite = icons[i];
                    _peekIcons[i].enabled = icons[i] != null;
                    _peekCounts[i].alignment = TextAnchor.LowerRight;
                    // A count of 1 is left blank so only real stacks show a number.
                    _peekCounts[i].text = counts[i] > 1 ? counts[i].ToString() : "";
                }
                else
                {
                    _peekIcons[i].enabled = false;
                    _peekCounts[i].alignment = TextAnchor.MiddleCenter;
                    _peekCounts[i].text = "+" + (icons.Count - many);
                }
            }

            // An empty source still shows the popup, with an empty marker after the name.
            _peekTitle.text = name + (icons.Count == 0 ? "   " + Txt.T("quavevio_empty") : "");
            float step = 37f;
            int cols = Mathf.Min(shown, PeekCols);
            int rows = Mathf.CeilToInt(shown / 8f);
            // The popup is as wide as the visible cell columns or the title plus 16, whichever is
            // larger. With no cells, height falls to 34 so only the title row remains.
            float width = Mathf.Max(16f + cols * step - PeekGap, _peekTitle.preferredWidth + 16f);
            float height = 38f + (rows > 0 ? rows * step - PeekGap : -4f);
            _peek.sizeDelta = new Vector2(width, height);
            _peek.SetAsLastSibling();
            _peek.gameObject.SetActive(true);
            FollowPeek();
        }

        /// <summary>
        /// Positions the popup next to the pointer in screen pixels, so the size is multiplied by
        /// the popup's world scale first. The arithmetic treats the position as the popup's
        /// top-left corner. It opens 22 scaled units to the right, or flips to the pointer's left
        /// if it would cross the right screen edge. If the bottom would drop below the screen, it
        /// is pinned so the bottom sits 4 above the screen's bottom edge.
        /// </summary>
        private void FollowPeek()
        {
            if (_peek == null || !_peek.gameObject.activeSelf)
            {
                return;
            }

            float zoom = _peek.lossyScale.x;
            Vector2 size = _peek.sizeDelta * zoom;
            Vector3 pointer = VeltaVex.Pad.Pointer;
            float x = pointer.x + 22f * zoom;
            if (x + size.x > Screen.width)
            {
                x = pointer.x - 22f * zoom - size.x;
            }

            float y = pointer.y - SliderGap * zoom;
            if (y - size.y < 0f)
            {
                y = size.y + 4f;
            }

            _peek.position = new Vector3(x, y, 0f);
        }

        /// <summary>
        /// Starts a ripple in the given colour; Animate advances it from time zero on following
        /// calls.
        /// </summary>
        private void Wake(Color colour)
        {
            _wakeColour = colour;
            _wakeTime = 0f;
            _waking = true;
        }

        /// <summary>
        /// Advances the dormant view every call, then the ripple if one is running. Slot distances
        /// are measured in cell units from grid point (7.5, 3), and the front moves outward at
        /// WakeSpeed cells per second using unscaled time, so it runs while the game is paused.
        /// </summary>
        private void Animate()
        {
            _dormant.Animate(_online, Holding && IsCore(_dragItem));

            if (!_waking)
            {
                return;
            }

            _wakeTime += Time.unscaledDeltaTime;
            float front = _wakeTime * WakeSpeed;
            float ox = 7.5f;
            float oy = 3f;
            // Distance to the corner cell (0,0) is sqrt(7.5² + 3²) ≈ 8.08. The ripple ends once
            // the front is a full WakeTail beyond that.
            float farthest = Mathf.Sqrt(ox * ox + oy * oy);
            bool done = front > farthest + WakeTail;

            Color lit = new Color(_wakeColour.r, _wakeColour.g, _wakeColour.b, 0.7f);
            for (int i = 0; i < _storageSlots.Count; i++)
            {
                QuavevioSlot slot = _storageSlots[i];
                float dx = i % StorageColumns - ox;
                float dy = i / StorageColumns - oy;
                float wake = front - Mathf.Sqrt(dx * dx + dy * dy);
                // Slots the front has not reached stay idle; a slot just passed is fully lit,
                // fading linearly to idle over WakeTail cells behind the front. A slot half a tail
                // behind gets gain 0.5. On the final frame every slot is reset to its idle colour.
                float gain = done || wake < 0f ? 0f : Mathf.Max(0f, 1f - wake / WakeTail);
                slot.Background.color = Color.Lerp(slot.Idle, lit, gain);
            }

            if (done)
            {
                _waking = false;
            }
        }

        /// <summary>
        /// Fits the slider range and value to the terminal's current tier without triggering
        /// OnRadius, and records that tier in _sliderTier.
        /// </summary>
        private void SyncRadius()
        {
            if (_radius == null || _terminal == null)
            {
                return;
            }

            float cap = Tiers.Cap(_terminal.Tier);
            float floor = Tiers.Floor(_terminal.Tier);
            _sliderTier = _terminal.Tier;
            _quiet = true;
            _radius.minValue = floor;
            // The maximum is kept at least 0.01 above the floor so the slider range is never empty
            // when the cap is not above the floor.
            _radius.maxValue = Mathf.Max(floor + 0.01f, cap);
            _radius.value = Mathf.Clamp(_terminal.EffectiveRadius, floor, Mathf.Max(floor, cap));
            _quiet = false;
            // With no core the slider stays visible but cannot be dragged.
            _radius.interactable = _terminal.Tier != CoreTier.None;
            PaintRadius();
        }

        /// <summary>
        /// True only when a finite-tier core is installed and the effective radius is within 0.01
        /// of its cap; the tolerance absorbs float slider error.
        /// </summary>
        private bool AtCap()
        {
            return _terminal != null && _terminal.Tier != CoreTier.None && _terminal.Tier != CoreTier.Infinity && _terminal.EffectiveRadius >= Tiers.Cap(_terminal.Tier) - 0.01f;
        }

        /// <summary>
        /// Handles user drags: stores the requested radius, shows the range ring, and refreshes the
        /// readout and the list.
        /// </summary>
        private void OnRadius(float value)
        {
            if (_quiet || _terminal == null)
            {
                return;
            }

            _terminal.RequestedRadius = value;
            _terminal.ShowRing(4f);

            bool atCap = AtCap();
            // The limit note fires only on the step into the cap, tracked by _wasAtCap, not on
            // every drag event while the slider stays there.
            if (atCap && !_wasAtCap)
            {
                Note(Txt.T("quavevio_note_at_limit"), false);
            }
            _wasAtCap = atCap;

            PaintRadius();
            RefreshSoon();
        }

        /// <summary>
        /// The readout turns amber while at the cap and returns to beige otherwise.
        /// </summary>
        private void PaintRadius()
        {
            if (_radiusText == null || _terminal == null)
            {
                return;
            }

            if (_terminal.Tier == CoreTier.None)
            {
                _radiusText.text = Txt.T("quavevio_readout_no_core");
                return;
            }

            _radiusText.color = AtCap() ? Widgets.Amber : GUIManager.Instance.ValheimBeige;
            _radiusText.text = Txt.T("quavevio_readout", CoreInfo.Label(_terminal.Tier), _terminal.EffectiveRadius, Tiers.Cap(_terminal.Tier));
        }

        private void PaintSort()
        {
            if (_sortBy != null)
            {
                _sortBy.text = _sort == SortByCount ? Txt.T("quavevio_sort_count") : Txt.T("quavevio_sort_name");
            }

            if (_sortWay != null)
            {
                // One upward arrow sprite is reused; a 180-degree turn shows descending order.
                _sortWay.localRotation = Quaternion.Euler(0f, 0f, _descending ? 180f : 0f);
            }
        }

        /// <summary>
        /// Draws a white upward triangle once and caches it in a static field for later calls.
        /// </summary>
        private static Sprite ArrowUp()
        {
            if (_arrowUp != null)
            {
                return _arrowUp;
            }

            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[32 * 32];
            for (int x = 0; x < 32; x++)
            {
                for (int y = 0; y < 32; y++)
                {
                    // The triangle's half-width shrinks from 14 at index 4 to zero at index
                    // 28.
                    float step = (x - 4f) / 24f;
                    float half = (1f - step) * 14f;
                    bool on = step >= 0f && step <= 1f && Mathf.Abs(y + 0.5f - 16f) <= half;
                    // The index x * 32 + y makes the loop's x the texture row, since SetPixels
                    // reads rows from the bottom up. The wide base is therefore near the bottom
                    // and the tip near the top, centred on column 16.
                    pixels[x * 32 + y] = new Color(1f, 1f, 1f, on ? 1f : 0f);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false);
            texture.filterMode = FilterMode.Bilinear;
            _arrowUp = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            return _arrowUp;
        }

        /// <summary>
        /// Returns null when the scene, the prefab or its Piece is missing; the caller then leaves
        /// the chest button without a picture.
        /// </summary>
        private static Sprite ChestPicture()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest_wood") : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>
        /// Creates the whole panel and returns false if the custom GUI layer, the GUI manager or
        /// the panel is missing. Inventory columns follow the local player's inventory width, at
        /// least 1. Visible bag rows are the smaller of the inventory's height, or 4 with no
        /// player, and the configured count, which is raised to at least 3. The panel height adds
        /// fixed blocks to one Cell per visible bag row.
        /// </summary>
        private bool Build()
        {
            GameObject front = GUIManager.CustomGUIFront;
            if (front == null || GUIManager.Instance == null)
            {
                return false;
            }

            Inventory playerInventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            if (playerInventory != null)
            {
                InventoryColumns = Mathf.Max(1, playerInventory.GetWidth());
            }

            int fullRows = playerInventory != null ? Mathf.Max(1, playerInventory.GetHeight()) : 4;
            BagRowsShown = Mathf.Max(3, QUAVEVIOPlugin.BagRows.Value);
            int rows = Mathf.Min(fullRows, BagRowsShown);

            float width = 1084f;
            float height = 192f + rows * Widgets.Cell + 96f + 420f;
            _panel = GUIManager.Instance.CreateWoodpanel(front.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, true);
            if (_panel == null)
            {
                return false;
            }

            _panel.name = "QUAVEVIO_Panel";
            Transform p = _panel.transform;
            ScaleToFit(front.transform as RectTransform, width, height);

            BuildFrame(p);
            BuildHeader(p, width);
            BuildToolbar(p, width);
            BuildStorage(p);
            _line = new LineView(this, p);
            _cards = _line.Cards;
            _dormant = new DormantView(this, p);
            BuildCorePop(p);
            BuildSettings(p);
            BuildTips(p);
            // The last argument tells the inventory section whether some rows are hidden and need
            // scrolling or paging.
            BuildInventory(p, width, rows, fullRows > rows);
            BuildStatus(p, width);
            BuildGhost(p);
            BuildSplit(p);
            _picker = new PickerView(this, p);
            _pickRows = _picker.Rows;
            BuildPeek(p);
            BuildPad(p, width);

            // Clears the select sound on every button in the panel, inactive ones included.
            foreach (ButtonSfx sfx in p.GetComponentsInChildren<ButtonSfx>(true))
            {
                sfx.m_selectSfxPrefab = null;
            }

            return true;
        }

        /// <summary>
        /// Scales the panel down to fit the canvas less FitMargin, using the screen size if the
        /// canvas rect is missing or unset. The factor is never above 1, so the panel is never
        /// enlarged, and never below 0.01. The value is kept in _scale for other code.
        /// </summary>
        private void ScaleToFit(RectTransform canvas, float width, float height)
        {
            Vector2 area = canvas != null && canvas.rect.width > 1f ? canvas.rect.size : new Vector2(Screen.width, Screen.height);
            float zoom = Mathf.Min(1f, Mathf.Max(0.01f, (area.x - FitMargin) / width), Mathf.Max(0.01f, (area.y - FitMargin) / height));
            _panel.transform.localScale = new Vector3(zoom, zoom, 1f);
            _scale = zoom;
        }

        private void BuildFrame(Transform t)
        {
            Skin.Load();

            // When a custom backing sprite exists, the panel's own image is made fully transparent
            // and a sliced backing is inserted as the first child so it draws behind everything
            // else.
            if (Skin.Backing != null)
            {
                Image jotunn = _panel.GetComponent<Image>();
                if (jotunn != null)
                {
                    jotunn.color = new Color(0f, 0f, 0f, 0f);
                }

                GameObject backing = new GameObject("backing", typeof(RectTransform), typeof(Image));
                backing.transform.SetParent(t, false);
                backing.transform.SetAsFirstSibling();
                Widgets.Stretch((RectTransform)backing.transform, 0f);
                Image image = backing.GetComponent<Image>();
                image.sprite = Skin.Backing;
                image.type = Image.Type.Sliced;
                image.color = Color.white;
            }

            if (Skin.Frame != null)
            {
                Widgets.Overlay(t, Skin.Frame);
                // The light overlay is only added on top of a frame and starts fully transparent.
                if (Skin.Light != null)
                {
                    _light = Widgets.Overlay(t, Skin.Light);
                    _light.gameObject.name = "frame_light";
                    _light.color = new Color(1f, 1f, 1f, 0f);
                }
            }
        }

        private void BuildHeader(Transform t, float width)
        {
            _title = Widgets.LabelAt(Txt.T("quavevio_piece_storage"), t, new Vector2(0f, 1f), new Vector2(Edge, TitleY), 20, GUIManager.Instance.ValheimOrange, width * 0.5f, TextAnchor.MiddleLeft);

            _coreSlot = Widgets.MakeSlot(this, t, SlotKind.Core, 0);
            Widgets.Place((RectTransform)_coreSlot.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-Edge, SocketY));

            _radiusText = Widgets.LabelAt("", t, new Vector2(1f, 1f), Vector2.zero, 14, GUIManager.Instance.ValheimBeige, ReadoutW, TextAnchor.MiddleLeft);

            // The slider is scaled to 70 percent after placement; its callback is OnRadius.
            _radius = Widgets.MakeSlider(t, SliderW, 0f, OnRadius);
            RectTransform box = (RectTransform)_radius.transform;
            Widgets.Place(box, new Vector2(1f, 1f), new Vector2(1f, 0.5f), Vector2.zero);
            box.localScale = new Vector3(0.7f, 0.7f, 1f);
        }

        private void BuildToolbar(Transform t, float width)
        {
            Color gold = GUIManager.Instance.ValheimOrange;

            GameObject search = GUIManager.Instance.CreateInputField(t, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(172f, SortY), InputField.ContentType.Standard, Txt.T("quavevio_search"), 15, SearchW, ToolH);
            _search = search.GetComponent<InputField>();
            // Any search text change returns to the first page before refreshing.
            _search.onValueChanged.AddListener(delegate { _page = 0; Refresh(); });
            _toolbar.Add(search);

            // x is a running horizontal cursor; each toolbar control advances it by its own width
            // plus spacing.
            float x = 306f;

            _toolbar.Add(Widgets.LabelAt(Txt.T("quavevio_sort"), t, new Vector2(0f, 1f), new Vector2(x, -66f), 15, gold, SortCaptionW, TextAnchor.MiddleLeft).gameObject);
            x += SortCaptionW;
            // Toggles between the two sort modes and repaints its label before refreshing the
            // list.
            Button sortBy = Widgets.MakeButton(t, new Vector2(x + 45f, SortY), SortByW, Txt.T("quavevio_sort_name"), delegate { _sort = _sort == SortByName ? SortByCount : SortByName; PaintSort(); Refresh(); });
            _sortBy = Widgets.LabelOf(sortBy);
            _toolbar.Add(sortBy.gameObject);

            x += 96f;
            Button sortWay = Widgets.MakeButton(t, new Vector2(x + 18f, SortY), SortWayW, "", delegate { _descending = !_descending; PaintSort(); Refresh(); });
            _toolbar.Add(sortWay.gameObject);
            GameObject arrowObj = new GameObject("arrow", typeof(RectTransform), typeof(Image));
            arrowObj.transform.SetParent(sortWay.transform, false);
            _sortWay = (RectTransform)arrowObj.transform;
            Widgets.Place(_sortWay, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(14f, 14f));
            Image arrowImg = arrowObj.GetComponent<Image>();
            arrowImg.sprite = ArrowUp();
            arrowImg.color = gold;
            // The arrow ignores raycasts so clicks pass through to the sort-direction button.
            arrowImg.raycastTarget = false;

            x += 60f;
            PaintSort();

            // Dropdown index 0 is "everything" and indexes 1 to 8 map directly to Category values,
            // so the chosen index is stored in _filter unchanged.
            List<string> labels = new List<string> { Txt.T("quavevio_show_everything") };
            for (int i = 1; i < 9; i++)
            {
                labels.Add(Categories.Shown((Category)i));
            }

            Pick(t, ref x, Txt.T("quavevio_show"), FilterCaptionW, FilterW, labels, delegate (int value) { _filter = value; _page = 0; Refresh(); });

            Button chests = Widgets.MakeButton(t, new Vector2(x + 50f, SortY), ChestsButtonW, Txt.T("quavevio_chests_title"), delegate { OpenPicker(3); });
            _chestsLabel = Widgets.LabelOf(chests);
            _chestsButton = chests.gameObject;
            // Re-anchors the chests button to the top-right, replacing the position given at
            // creation; the label's left inset leaves room for the chest picture.
            Widgets.Place((RectTransform)_chestsButton.transform, new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(-130f, SortY));
            _chestsLabel.rectTransform.offsetMin = new Vector2(ChestPictureRoom, _chestsLabel.rectTransform.offsetMin.y);

            Sprite picture = ChestPicture();
            if (picture != null)
            {
                GameObject iconObj = new GameObject("chest", typeof(RectTransform), typeof(Image));
                iconObj.transform.SetParent(_chestsButton.transform, false);
                Widgets.Place((RectTransform)iconObj.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(8f, 2f), new Vector2(24f, 24f));
                Image img = iconObj.GetComponent<Image>();
                img.sprite = picture;
                img.preserveAspect = true;
                img.raycastTarget = false;
            }
            _toolbar.Add(_chestsButton);

            _capacity = Widgets.LabelAt("", t, new Vector2(0f, 1f), new Vector2(302f, CapacityY), 14, GUIManager.Instance.ValheimBeige, width - 124f - CapacityX - CapacityRightRoom, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Adds a caption and a dropdown at the cursor x, centring the dropdown in its width, then
        /// advances x past both plus ToolGap. Both objects are added to _toolbar.
        /// </summary>
        private void Pick(Transform parent, ref float x, string caption, float captionW, float w, List<string> options, Action<int> onPick)
        {
            _toolbar.Add(Widgets.LabelAt(caption, parent, new Vector2(0f, 1f), new Vector2(x, -66f), 15, GUIManager.Instance.ValheimOrange, captionW, TextAnchor.MiddleLeft).gameObject);
            x += captionW;

            GameObject obj = GUIManager.Instance.CreateDropDown(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + w * 0.5f, SortY), 15, w, ToolH);
            Dropdown dropdown = obj.GetComponent<Dropdown>();
            dropdown.AddOptions(options);
            dropdown.value = 0;
            dropdown.onValueChanged.AddListener(delegate (int value) { onPick(value); });
            _toolbar.Add(obj);
            x += w + ToolGap;
        }

        /// <summary>
        /// Creates all 112 storage slots up front with their indexes; paging changes what they show
        /// rather than creating new slots. The empty-storage message starts hidden.
        /// </summary>
        private void BuildStorage(Transform t)
        {
            _storageArea = Widgets.Area(t, -130f, StorageColumns, StorageRows, 0.5f);
            _storagePager = MakePager(t, new Vector2(0.5f, 1f), new Vector2(0f, -554f), delegate (int step) { PageStorage(step); });

            Widgets.Inset(_storageArea);
            for (int i = 0; i < 112; i++)
            {
                _storageSlots.Add(Widgets.MakeSlot(this, _storageArea, SlotKind.Storage, i));
            }

            _noStorage = Widgets.Words("", t, Vector2.zero, GUIManager.Instance.AveriaSerifBold, 15, Widgets.Dim, 60f, 600f);
            Widgets.Place((RectTransform)_noStorage.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, -340f));
            _noStorage.gameObject.SetActive(false);
        }
    }
}
