using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using Niflheim.Cores;

namespace QUAVEVIO
{
    internal partial class TerminalGui : MonoBehaviour
    {
        private void BuildInventory(Transform t, float width, int inventoryRows, bool scrolls)
        {
            Color orange = GUIManager.Instance.ValheimOrange;
            Color beige = GUIManager.Instance.ValheimBeige;
            float colTop = -612f;

            //The bag sits on the centre line of the window, one label above it rather than
            //one per row. A scrollbar rides its right edge instead of cutting a column off.
            float invW = InventoryColumns * Widgets.Cell;

            //Sub-heading above the bag, level with the log's.
            Widgets.LabelAt(Txt.T("quavevio_inventory"), t, new Vector2(0.5f, 1f),
                new Vector2(-invW * 0.5f + InventoryLabelX, colTop + HeadingRise), 14, orange, invW, TextAnchor.MiddleLeft);

            //Both buttons work on what the bag currently holds, so they sit between the
            //bag's left edge and the window's rather than as a band across the bottom.
            float buttonX = width * 0.5f - invW * 0.5f - SideButtonGap - 75f;
            // With width 1000 and invW 500, buttonX is 500 - 250 - 115 = 135.
            _stashButton = Widgets.MakeButton(t, new Vector2(buttonX, colTop - SideButtonDrop), SideButtonW,
                Txt.T("quavevio_button_store"), RunStash);
            _combineButton = Widgets.MakeButton(t, new Vector2(buttonX, colTop - SideButtonDrop - SideButtonStep), SideButtonW,
                Txt.T("quavevio_button_combine"), RunCombine);

            _inventoryArea = Widgets.Area(t, colTop, InventoryColumns, inventoryRows, 0.5f);
            Widgets.Inset(_inventoryArea);

            for (int i = 0; i < InventoryColumns * inventoryRows; i++)
                _inventorySlots.Add(Widgets.MakeSlot(this, _inventoryArea, SlotKind.Inventory, i));

            //The bag scroll runs down the bag's right side.
            if (scrolls)
            {
                Image baglane = Widgets.Fill("bagscroll", t, new Color(0, 0, 0, 0.45f));
                Widgets.Place(baglane.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, 1f),
                    new Vector2(invW * 0.5f + 2f, colTop), new Vector2(BagScrollW, inventoryRows * Widgets.Cell - 4f));

                Image handle = Widgets.Fill("handle", baglane.transform, Widgets.Dim);
                Widgets.Stretch(handle.rectTransform);
                _bagScroll = baglane.gameObject.AddComponent<Scrollbar>();
                _bagScroll.handleRect = handle.rectTransform;
                _bagScroll.targetGraphic = handle;
                // Top to bottom, so a value of 0 is the top of the bag and matches _bagTop 0.
                _bagScroll.direction = Scrollbar.Direction.TopToBottom;
                _bagScroll.onValueChanged.AddListener(delegate (float v)
                {
                    // The scrollbar value (0 to 1) becomes the first row shown. With BagRoom() at
                    // 4 and v at 0.6, that is 2.4, which rounds to 2. The early return skips a
                    // repaint while small moves still round to the same row.
                    int start = Mathf.RoundToInt(v * BagRoom());
                    if (start == _bagTop) return;
                    _bagTop = start;
                    Paint();
                });
            }

            //And the log sits to the bag's right.
            float logX = invW * 0.5f + LogGap;
            // The log fills what is left between its left edge and 62 short of the window's right
            // half.
            float logW = width * 0.5f - Edge - logX;
            Widgets.Label(t, new Vector2(logX, colTop + HeadingRise), new Vector2(logW, 24f),
                14, orange, TextAnchor.MiddleLeft, 0.5f).text = Txt.T("quavevio_recent");

            _logText = Widgets.Label(t, new Vector2(logX, colTop - LogDrop), new Vector2(logW, inventoryRows * Widgets.Cell - LogDrop),
                13, beige, TextAnchor.UpperLeft, 0.5f);
            _logText.supportRichText = true;
            _logText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Lines past the bottom of the log's box are cut off, not spilled.
            _logText.verticalOverflow = VerticalWrapMode.Truncate;
        }

        private void BuildStatus(Transform t, float width)
        {
            _status = Widgets.LabelAt("", t, new Vector2(0.5f, 0f), new Vector2(0f, 38.44f),
                13, GUIManager.Instance.ValheimBeige, width - 124f, TextAnchor.MiddleCenter);
        }

        private void BuildGhost(Transform parent)
        {
            //Built as a bare hierarchy: a rect and a canvas group that lets the pointer through.
            GameObject go = new GameObject("drag", typeof(RectTransform), typeof(CanvasGroup));
            // The ghost hangs off the parent's parent, not off the parent itself.
            go.transform.SetParent(parent.parent, false);
            _dragGhost = (RectTransform)go.transform;
            _dragGhost.sizeDelta = new Vector2(56f, 56f);
            _dragGhost.localScale = new Vector3(_scale, _scale, 1);

            CanvasGroup cg = go.GetComponent<CanvasGroup>();
            // Lets the pointer through, so whatever lies under the ghost gets the hover and drop.
            cg.blocksRaycasts = false;
            cg.interactable = false;

            /*
             * The tile under the pointer is the game's own inventory element, off its prefab,
             * stretched to fill the ghost. Its click handling and its tooltip are taken off
             * it - nothing here answers to the pointer.
             */
            GameObject prefab = Widgets.ElementPrefab();
            if (prefab != null)
            {
                GameObject element = UnityEngine.Object.Instantiate(prefab, go.transform);
                element.SetActive(true);
                Widgets.Stretch((RectTransform)element.transform);

                InventoryElement ours = element.GetComponent<InventoryElement>();
                if (ours != null)
                {
                    _dragIcon = ours.m_icon;
                    _dragCount = ours.m_amount;

                    Widgets.Strip(ours);
                    if (ours.m_tooltip != null) ours.m_tooltip.enabled = false;

                    //The cell's own background is hidden; the drag is the tile and nothing else.
                    Image cell = element.GetComponent<Image>();
                    if (cell != null) cell.enabled = false;
                }
            }

            //No prefab, or no element on it: a bare icon tile.
            if (_dragIcon == null)
            {
                GameObject fallback = new GameObject("icon", typeof(RectTransform), typeof(Image));
                fallback.transform.SetParent(go.transform, false);
                Widgets.Stretch((RectTransform)fallback.transform);
                _dragIcon = fallback.GetComponent<Image>();
                _dragIcon.preserveAspect = true;
            }

            //The ghost moves with the pointer and is never the thing being pressed on.
            _dragIcon.raycastTarget = false;
            // The bare fallback tile has no count, so this can be null here.
            if (_dragCount != null) _dragCount.raycastTarget = false;

            // Hidden until a drag starts.
            go.SetActive(false);
        }

        /*-------------------------------------------------------------------------------
          Pagers. Arrows at each end, the page label between them.
        -------------------------------------------------------------------------------*/

        private Pager MakePager(Transform parent, Vector2 anchor, Vector2 pos, Action<int> turn)
        {
            GameObject root = new GameObject("pager", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            // Room for an arrow, 36 wide, at each end of the label.
            Widgets.Place((RectTransform)root.transform, anchor, new Vector2(0.5f, 1f), pos,
                new Vector2(PagerArrowW + PagerLabelW + PagerArrowW, PagerH));

            Pager pager = new Pager { Root = root };

            // Side 0 is the left end and side 1 the right. Anchor and pivot both sit at that side,
            // so each arrow lies flush inside its end.
            pager.Back = PagerArrow(root.transform, 0f, delegate { turn(-1); }, out pager.BackText);
            pager.Next = PagerArrow(root.transform, 1f, delegate { turn(1); }, out pager.NextText);

            pager.Label = Widgets.Label(root.transform, new Vector2(PagerArrowW, 0f), new Vector2(PagerLabelW, PagerH),
                13, Widgets.Dim, TextAnchor.MiddleCenter);

            // Pagers start hidden and are remembered in _pagers.
            root.SetActive(false);
            _pagers.Add(pager);
            return pager;
        }

        private static Button PagerArrow(Transform parent, float side, Action click, out Text text)
        {
            GameObject go = GUIManager.Instance.CreateButton("", parent, new Vector2(side, 0.5f), new Vector2(side, 0.5f), Vector2.zero, PagerArrowW, PagerH);
            Widgets.Place((RectTransform)go.transform, new Vector2(side, 0.5f), new Vector2(side, 0.5f), Vector2.zero);

            Button button = go.GetComponent<Button>();
            GUIManager.Instance.ApplyButtonStyle(button, 14);
            button.onClick.AddListener(delegate { click(); });

            text = go.GetComponentInChildren<Text>();
            return button;
        }

        /*-------------------------------------------------------------------------------
          The layout log. When the window is assembled it writes down every piece's
          position and size and the pairs that overlap. Written a few frames after the
          build, so it is the window as it is actually shown. On only with dev tools.
        -------------------------------------------------------------------------------*/

        private static bool LayoutLogOn { get { return QUAVEVIOPlugin.DevTools; } }

        private void WantLayout(string why)
        {
            if (!LayoutLogOn) return;
            // A fresh request restarts the count. Several requests close together give one dump,
            // under the latest reason.
            _dumpIn = 3;
            _dumpWhy = why;
        }

        private void StepLayoutLog()
        {
            // Counts down once per call, and the dump fires only on the call that reaches zero.
            // Dev tools and the window are checked again because either may have gone since the
            // request.
            if (_dumpIn > 0 && --_dumpIn == 0 && LayoutLogOn && _panel != null) DumpLayout(_dumpWhy);
        }

        //What every piece ended up, in rects relative to the window, plus the pairs that
        //overlap within the same layer.
        private void DumpLayout(string why)
        {
            RectTransform root = (RectTransform)_panel.transform;
            List<Spot> pieces = new List<Spot>();
            foreach (Selectable s in root.GetComponentsInChildren<Selectable>(false))
            {
                // Slots get their own loop with kind and index. The reading cover is not a control
                // worth listing.
                if (s.GetComponent<QuavevioSlot>() != null || s.name == "dim") continue;
                Add(pieces, root, s.transform, Kind(s) + " " + WordsOn(s),
                    ((RectTransform)s.transform).rect);
            }
            foreach (QuavevioSlot s in root.GetComponentsInChildren<QuavevioSlot>(false))
                Add(pieces, root, s.transform, "slot " + s.Kind + " " + s.Index,
                    ((RectTransform)s.transform).rect);
            foreach (Text t in root.GetComponentsInChildren<Text>(false))
            {
                //A word is where it draws, not where its box ends. Words on a button or a
                //slot belong to it and are not counted on their own.
                if (string.IsNullOrEmpty(t.text) || !t.enabled) continue;
                // GetComponentInParent also matches the text's own object.
                if (t.GetComponentInParent<Selectable>() != null || t.GetComponentInParent<QuavevioSlot>() != null) continue;
                Add(pieces, root, t.transform, "text \"" + Short(t.text) + "\"", Drawn(t));
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("layout: ").Append(_title != null ? _title.text : "?")
                .Append(_online ? ", awake" : ", dormant").Append(", ").Append(why).Append(", ")
                .Append(pieces.Count).Append(" pieces, window ")
                .Append(root.rect.width.ToString("0")).Append(" x ").Append(root.rect.height.ToString("0"))
                .Append(", scale ").Append(_scale.ToString("0.00")).Append(Environment.NewLine);
            foreach (Spot p in pieces)
            {
                //The grid slots are many and regular, so they get no line of their own; they
                //still take part in the overlap tests below.
                if (p.Name.StartsWith("slot Storage") || p.Name.StartsWith("slot Inventory")
                    || p.Name.StartsWith("slot Supply") || p.Name.StartsWith("slot Output")) continue;
                sb.Append("  ").Append(Where(p.Box)).Append("  ")
                    .Append(p.Layer != null ? "[" + p.Layer.name + "] " : "").Append(p.Name)
                    .Append(Environment.NewLine);
            }
            int overlaps = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                for (int j = i + 1; j < pieces.Count; j++)
                {
                    Spot a = pieces[i], b = pieces[j];
                    // Pieces in different layers are never compared.
                    if (a.Layer != b.Layer) continue;
                    //A piece nested inside another is meant to sit over it.
                    if (a.At.IsChildOf(b.At) || b.At.IsChildOf(a.At)) continue;

                    // A negative width or height means the two boxes are apart on that axis.
                    float w = Mathf.Min(a.Box.xMax, b.Box.xMax) - Mathf.Max(a.Box.xMin, b.Box.xMin);
                    float h = Mathf.Min(a.Box.yMax, b.Box.yMax) - Mathf.Max(a.Box.yMin, b.Box.yMin);
                    //Two pixels is the scaling's own rounding, not a colliding pair.
                    if (w <= 2f || h <= 2f) continue;

                    overlaps++;
                    sb.Append("  OVERLAP ").Append(w.ToString("0")).Append(" x ").Append(h.ToString("0"))
                        .Append(": ").Append(a.Name).Append(" ").Append(Where(a.Box))
                        .Append("  and  ").Append(b.Name).Append(" ").Append(Where(b.Box))
                        .Append(Environment.NewLine);
                }
            }
            sb.Append(overlaps == 0 ? "  no overlaps" : "  " + overlaps + " overlaps");
            QUAVEVIOPlugin.Log.LogInfo(sb.ToString());
        }

        /*
         * Every corner through the piece's own transform into the root's space, measured
         * from the root's top left corner.
         */
        private static void Add(List<Spot> pieces, RectTransform root, Transform at, string name, Rect local)
        {
            // Zero-sized pieces are dropped entirely, so they take no part in the overlap tests
            // either.
            if (local.width <= 0 || local.height <= 0) return;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                // Corners in the order (xMin,yMin), (xMin,yMax), (xMax,yMin), (xMax,yMax). Each
                // corner goes through both transforms, so rotation and scale on the way are taken
                // into account.
                Vector3 corner = new Vector3(i < 2 ? local.xMin : local.xMax, i % 2 == 0 ? local.yMin : local.yMax, 0f);
                Vector3 mine = root.InverseTransformPoint(at.TransformPoint(corner));
                if (mine.x < minX) minX = mine.x;
                if (mine.y < minY) minY = mine.y;
                if (mine.x > maxX) maxX = mine.x;
                if (mine.y > maxY) maxY = mine.y;
            }
            Rect box = root.rect;

            //The layer it sits in - its outermost ancestor below the root whose name is one.
            Transform layer = null;
            // Keeps overwriting as it climbs, so the outermost matching ancestor wins. With no
            // match, the layer is null, and all layerless pieces are compared with each other.
            for (Transform up = at; up != null && up != root; up = up.parent)
                if (Layers.Contains(up.name)) layer = up;

            pieces.Add(new Spot
            {
                Name = name,
                At = at,
                Layer = layer,
                Box = Rect.MinMaxRect(minX - box.xMin, box.yMax - maxY, maxX - box.xMin, box.yMax - minY)
            });
        }

        /* A text piece's overlaps are its drawn words', not the empty boxes it lays them in. */
        private static Rect Drawn(Text text)
        {
            Rect box = text.rectTransform.rect;
            // Wrapped text is capped at its box width. Overflowing text may be wider than its box.
            float w = text.horizontalOverflow == HorizontalWrapMode.Overflow
                ? text.preferredWidth : Mathf.Min(box.width, text.preferredWidth);
            // The height is not capped, so truncated text can come out taller than its box.
            float h = text.preferredHeight;
            float x;
            switch (text.alignment)
            {
                case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight:
                    x = box.xMax - w; break;
                case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter: case TextAnchor.LowerCenter:
                    x = box.center.x - w * 0.5f; break;
                default:
                    x = box.xMin; break;
            }
            float y;
            switch (text.alignment)
            {
                case TextAnchor.LowerLeft: case TextAnchor.LowerCenter: case TextAnchor.LowerRight:
                    y = box.yMin; break;
                case TextAnchor.MiddleLeft: case TextAnchor.MiddleCenter: case TextAnchor.MiddleRight:
                    y = box.center.y - h * 0.5f; break;
                default:
                    // Rect y grows upward, so upper-aligned words hang down from the box's top.
                    y = box.yMax - h; break;
            }
            return new Rect(x, y, w, h);
        }

        //What a piece is, in a word.
        private static string Kind(Selectable s)
        {
            if (s is Button) return "button";
            if (s is Slider) return "slider";
            if (s is InputField) return "input";
            if (s is Dropdown) return "dropdown";
            return s.GetType().Name;
        }

        //The words a control carries, or its name when it has none.
        private static string WordsOn(Selectable s)
        {
            Text t = s.GetComponentInChildren<Text>(false);
            return t != null && !string.IsNullOrEmpty(t.text) ? "\"" + Short(t.text) + "\"" : s.name;
        }

        private static string Short(string s)
        {
            s = s.Replace('\n', ' ').Replace('\r', ' ');
            // Cut at 40 characters. A 50-character text shows its first 40 followed by "...".
            return s.Length <= 40 ? s : s.Substring(0, 40) + "...";
        }

        private static string Where(Rect r)
        {
            // Fixed-width fields keep the columns of the log lined up.
            return string.Format("x {0,4:0}..{1,-4:0} y {2,4:0}..{3,-4:0}", r.xMin, r.xMax, r.yMin, r.yMax);
        }

        /*-------------------------------------------------------------------------------
          The preview. A second camera renders the terminal into a texture shown on the
          panel; the player turns, tilts, pans and zooms it with the mouse or a pad.
        -------------------------------------------------------------------------------*/

        private void StartPreview()
        {
            if (_previewImage == null || _terminal == null) return;
            try
            {
                if (_previewPicture == null)
                {
                    // 512 square, with a 24-bit depth buffer.
                    _previewPicture = new RenderTexture(512, 512, 24);
                    _previewPicture.name = "quavevio_preview";
                }
                if (_previewCam == null)
                {
                    GameObject holder = new GameObject("quavevio_preview_camera", typeof(Camera));
                    // Kept across scene loads. StartPreview reuses the same camera on every open
                    // instead of making a new one.
                    DontDestroyOnLoad(holder);
                    _previewCam = holder.GetComponent<Camera>();
                }
                //Starts from the playing camera's settings, then is narrowed to the model.
                Camera main = Camera.main;
                // CopyFrom also copies the main camera's target texture, viewport rect and depth.
                // The settings below must come after it, or the preview would draw to the screen.
                if (main != null) _previewCam.CopyFrom(main);

                _previewCam.targetTexture = _previewPicture;
                _previewCam.fieldOfView = 32f;
                _previewCam.nearClipPlane = 0.05f;
                _previewCam.rect = new Rect(0f, 0f, 1f, 1f);
                // Under the main camera's depth, so it renders first. Its output only goes to the
                // texture.
                _previewCam.depth = -10f;
                if (_previewCam.GetComponent<QuavevioHidePlayer>() == null)
                    _previewCam.gameObject.AddComponent<QuavevioHidePlayer>();
                _previewCam.enabled = true;
                _previewImage.texture = _previewPicture;

                // Each open starts from the same view, whatever the last one was left at.
                _previewTurn = 200f;
                _previewTilt = 24f;
                _previewFar = 3.1f;
                _previewPan = Vector3.zero;
                // One step now places the camera before the first frame is shown. If settings are
                // already closed, this step stops it again.
                StepPreview();
                WantPreviewSaved("opened");
            }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning("preview: could not start, " + e.Message);
                // Only disables the camera. The texture and camera are kept and freed in
                // DropPreview.
                StopPreview();
            }
        }

        private void StopPreview()
        {
            if (_previewCam != null) _previewCam.enabled = false;
        }

        private void DropPreview()
        {
            if (_previewCam != null) Destroy(_previewCam.gameObject);
            if (_previewPicture != null)
            {
                // Frees the texture's GPU memory before the object itself is destroyed.
                _previewPicture.Release();
                Destroy(_previewPicture);
            }
        }

        //Right stick turns and tilts; with the left trigger held it zooms, with the right it pans.
        private void PadPreview()
        {
            if (!VeltaVex.Pad.Active || _customBox == null || !_customBox.activeSelf || ConfirmOpen) return;

            Vector2 stick = VeltaVex.Pad.RightStick;
            // Dead zone: a stick tilt under 0.2 is ignored.
            if (stick.sqrMagnitude < 0.04f) return;

            float dt = Time.unscaledDeltaTime;
            // The left trigger takes precedence over the right, and either one stops turning for
            // that frame.
            if (VeltaVex.Pad.IsHeld("JoyLTrigger"))
            {
                // At full stick, zooms 1.5 units a second.
                _previewFar = Mathf.Max(0.05f, _previewFar - stick.y * 1.5f * dt);
                return;
            }
            if (VeltaVex.Pad.IsHeld("JoyRTrigger"))
            {
                Quaternion view = Quaternion.Euler(_previewTilt, _previewTurn, 0f);
                _previewPan += view * Vector3.right * (stick.x * 1.2f * dt);
                _previewPan += view * Vector3.up * (stick.y * 1.2f * dt);
                // The pan never goes more than 3 units from the focus point.
                _previewPan = Vector3.ClampMagnitude(_previewPan, PanReach);
                return;
            }
            // At full stick, turns 120 degrees a second and tilts 80.
            _previewTurn += stick.x * 120f * dt;
            _previewTilt -= stick.y * 80f * dt;
        }

        private void StepPreview()
        {
            if (_previewCam == null || !_previewCam.enabled) return;
            if (!SettingsOpen || _terminal == null)
            {
                StopPreview();
                return;
            }

            //Is the pointer over the picture (and not under the discard dialog)?
            bool over = false;
            if (_previewImage != null && !ConfirmOpen)
            {
                Canvas canvas = _previewImage.canvas;
                // Overlay canvases must pass a null camera to the contains test. Other modes use
                // the canvas's own camera.
                Camera eye = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                over = RectTransformUtility.RectangleContainsScreenPoint(_previewImage.rectTransform, Input.mousePosition, eye);
            }

            //Left button drags the camera round the model.
            if (Input.GetMouseButtonDown(0) && over)
            {
                _previewHeld = true;
                _previewMouse = Input.mousePosition;
            }
            // Releasing the button anywhere ends the orbit, even away from the picture. A drag
            // that started on the picture keeps going when the pointer leaves it.
            if (!Input.GetMouseButton(0)) _previewHeld = false;
            if (_previewHeld)
            {
                Vector3 moved = Input.mousePosition - _previewMouse;
                _previewMouse = Input.mousePosition;
                _previewTurn += moved.x * 0.4f;
                _previewTilt -= moved.y * 0.3f;
            }

            //Right button pans it off the model.
            if (Input.GetMouseButtonDown(1) && over)
            {
                _previewPanning = true;
                _previewMouse = Input.mousePosition;
            }
            if (!Input.GetMouseButton(1)) _previewPanning = false;
            // With both buttons held, orbiting wins and panning waits.
            if (_previewPanning && !_previewHeld)
            {
                Vector3 moved = Input.mousePosition - _previewMouse;
                _previewMouse = Input.mousePosition;
                Quaternion view = Quaternion.Euler(_previewTilt, _previewTurn, 0f);
                // The pan step grows with distance. At 3.1 away, a 100 pixel drag moves about 0.5
                // units.
                float step = _previewFar * 0.0016f;
                _previewPan -= view * Vector3.right * (moved.x * step);
                _previewPan -= view * Vector3.up * (moved.y * step);
                _previewPan = Vector3.ClampMagnitude(_previewPan, PanReach);
            }

            //The wheel zooms.
            if (over) _previewFar = Mathf.Max(0.05f, _previewFar - Input.mouseScrollDelta.y * 0.25f);

            PadPreview();
            // Short of straight up or down, so the camera never passes over the pole.
            _previewTilt = Mathf.Clamp(_previewTilt, -89f, 89f);

            Transform terminal = _terminal.transform;
            // Aims 0.72 above the terminal's origin. The pan is turned by the terminal's rotation,
            // so it follows the terminal's own axes.
            Vector3 focus = terminal.position + Vector3.up * 0.72f + terminal.rotation * _previewPan;
            Quaternion rotation = terminal.rotation * Quaternion.Euler(_previewTilt, _previewTurn, 0f);
            // The camera backs off along its own forward axis by _previewFar, so it faces the
            // focus.
            Vector3 position = focus - rotation * Vector3.forward * _previewFar;

            //Never below the ground.
            if (ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(position);
                // Only the height is raised, at least 0.15 over the ground. The rotation stays, so
                // near the ground the view shifts instead of re-aiming.
                if (position.y < ground + 0.15f) position.y = ground + 0.15f;
            }

            _previewCam.transform.position = position;
            _previewCam.transform.rotation = rotation;
            SaveDuePreview();
        }

        /*-------------------------------------------------------------------------------
          The reading prompt. After three refusals it is put over the window of a
          base tier terminal until it is answered.
        -------------------------------------------------------------------------------*/

        internal static bool SoftLanding { get { return Time.time < _softLandingUntil; } }

        private bool ReadingOpen { get { return _reading != null && _reading.activeSelf; } }

        private static void CountRefusal()
        {
            // Refusals are counted only while the reading test setting is on.
            if (!QUAVEVIOPlugin.ReadingTest.Value) return;
            _refused++;
            // Once due, the prompt stays due until ForgetRefusals, however many more refusals
            // follow.
            if (_refused >= Strikes) _readDue = true;
            // With the window open, the prompt shows at once instead of waiting for the next open.
            if (IsOpen) _instance.SyncReading();
        }

        private static void ForgetRefusals()
        {
            _refused = 0;
            _readDue = false;
        }

        private void SyncReading()
        {
            // Shown only on a terminal at the default tier. In every other case it is hidden.
            if (_readDue && _terminal != null && _terminal.Tier == default(CoreTier))
            {
                ShowReading();
                return;
            }
            if (_reading != null) _reading.SetActive(false);
        }

        private void ShowReading()
        {
            if (_panel == null) return;
            // Built the first time it is needed, then reused.
            if (_reading == null) BuildReading(_panel.transform);

            // Any drag or tooltip in progress is ended, so nothing is left hanging over the
            // prompt.
            CancelDrag();
            EndTips(false);
            _readAt = 0;
            PaintReading();
            // Last sibling, so it draws over everything else in the window.
            _reading.transform.SetAsLastSibling();
            _reading.SetActive(true);
        }

        private void BuildReading(Transform window)
        {
            _reading = new GameObject("reading", typeof(RectTransform));
            _reading.transform.SetParent(window, false);
            Widgets.Stretch((RectTransform)_reading.transform);

            //A dark cover over the whole window that swallows drags.
            Image dim = Widgets.Fill("dim", _reading.transform, new Color(0f, 0f, 0f, 0.88f));
            Widgets.Stretch(dim.rectTransform);
            dim.gameObject.AddComponent<QuavevioDragSink>();

            Transform body;
            Image box = Widgets.Dialog("box", _reading.transform, new Vector2(ReadingW, 372f), out body);
            _readingEdge = box.rectTransform;
            box.gameObject.AddComponent<QuavevioDragSink>();

            Widgets.Label(body, new Vector2(24f, -16f), new Vector2(592f, 30f), 22,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft).text = Txt.T("quavevio_reading_title");

            GameObject lines = new GameObject("lines", typeof(RectTransform));
            lines.transform.SetParent(body, false);
            _readingLines = (RectTransform)lines.transform;
            Widgets.Stretch(_readingLines);

            _readingQuestion = Widgets.Label(body, Vector2.zero, new Vector2(592f, 26f), 18,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            _readingQuestion.text = Txt.T("quavevio_reading_question");

            _readingNoButton = Widgets.MakeButton(body, Vector2.zero, 140f, Txt.T("quavevio_no"), AnswerNo);
            _readingYesButton = Widgets.MakeButton(body, Vector2.zero, 140f, Txt.T("quavevio_yes"), AnswerYes);

            // Hidden until ShowReading turns it on.
            _reading.SetActive(false);
        }
    }
}
