/*
 * Runs step-by-step tutorials over the terminal window and builds the offline (dormant) view whose
 * parts those tutorials point at. Each tutorial id maps to a list of lessons, and each lesson
 * pairs a title key and a text key with a function that returns the RectTransforms to spotlight.
 * WantTips only queues an id; StepTips starts the queued run once the window is the top layer,
 * then re-places the spotlight on every call, and it ends a run that no longer fits the online
 * state. PlaceTip turns the target corners into overlay space, cuts a hole out of four shade
 * pieces, rings it, and puts the text box below or above the hole. Ids already shown are kept in
 * the local player's custom data as a comma list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Niflheim.Cores;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUAVEVIO
{
    internal partial class TerminalGui : MonoBehaviour
    {
        private int _lookPages = 1;
        private int _picked = -1;
        private float _previewSaveAt = -1f;
        private readonly List<GameObject> _toolbar = new List<GameObject>();
        private readonly List<QuavevioSlot> _storageSlots = new List<QuavevioSlot>();
        private readonly List<QuavevioSlot> _inventorySlots = new List<QuavevioSlot>();
        private List<Container> _inRange = new List<Container>();
        private List<Row> _rows = new List<Row>();
        private List<ItemDrop.ItemData> _bag = new List<ItemDrop.ItemData>();
        private int _sort = 1;
        private bool _descending = true;
        private CoreTier _sliderTier = (CoreTier)(-1);
        private readonly List<LogLine> _log = new List<LogLine>();
        private readonly List<Image> _peekCells = new List<Image>();
        private readonly List<Image> _peekIcons = new List<Image>();
        private readonly List<Text> _peekCounts = new List<Text>();
        private float _scale = 1f;
        private readonly List<Pager> _pagers = new List<Pager>();
        private float _previewTilt = 24f;
        private float _previewFar = 3.1f;
        private readonly List<ReadLine> _readRows = new List<ReadLine>();

        // --- Tutorials ---

        private List<Lesson> LessonsFor(string id)
        {
            // An unknown id falls through the switch and returns an empty list, which StartTips
            // treats as nothing to show. The target functions are stored, not called, so each
            // PlaceTip measures the layout as it is at that moment.
            var list = new List<Lesson>();
            switch (id)
            {
                case IntroDormant:
                    list.Add(new Lesson("quavevio_tip_socket_title", "quavevio_tip_socket_text",    () => Only(_dormant.BigSocket)));
                    // The text key is picked once, while the list is built, from
                    // CoreUnlock.ByKill.
                    list.Add(new Lesson("quavevio_tip_seven_title",  CoreUnlock.ByKill ? "quavevio_tip_seven_text_kill" : "quavevio_tip_seven_text_find",
                        LadderBoxes));
                    list.Add(new Lesson("quavevio_tip_customize_title", "quavevio_tip_customize_text", () => Only(_settingsButton != null ? _settingsButton.transform : null)));
                    break;
                case IntroStorage:
                    list.Add(new Lesson("quavevio_tip_everything_title", "quavevio_tip_everything_text", () => Only(_storageArea)));
                    list.Add(new Lesson("quavevio_tip_storing_title",    "quavevio_tip_storing_text",    () => Only(_inventoryArea)));
                    list.Add(new Lesson("quavevio_tip_reach_title",      "quavevio_tip_reach_text",      ReachGroup));
                    list.Add(new Lesson("quavevio_tip_chests_title",     "quavevio_tip_chests_text",     () => Only(_chestsButton != null ? _chestsButton.transform : null)));
                    // Both online intros end on the same core-slot lesson.
                    list.Add(CoreLesson());
                    break;
                case IntroLine:
                    list.Add(new Lesson("quavevio_tip_supply_title",   "quavevio_tip_supply_text",
                        () => HeadAndSlots(_line.SupplyHead, _line.SupplySlots)));
                    list.Add(new Lesson("quavevio_tip_machines_title", "quavevio_tip_machines_text",  Machines));
                    list.Add(new Lesson("quavevio_tip_output_title",   "quavevio_tip_output_text",
                        () => HeadAndSlots(_line.OutputHead, _line.OutputSlots)));
                    list.Add(new Lesson("quavevio_tip_reach_title",    "quavevio_tip_line_reach_text", ReachGroup));
                    list.Add(CoreLesson());
                    break;
                case WrongCore:
                    // This is the only run never marked seen (see StartTips), so it can show again
                    // each time it is wanted.
                    list.Add(new Lesson("quavevio_tip_wrongcore_title", "quavevio_tip_wrongcore_text", LadderBoxes));
                    break;
            }
            return list;
        }

        private Lesson CoreLesson() { return new Lesson("quavevio_tip_core_title", "quavevio_tip_core_text", () => Only(_coreSlot)); }

        /// <summary>
        /// A null component gives an empty list, which PlaceTip treats as "found nothing" and
        /// centres the box. A transform that is not a RectTransform is added as null, and PlaceTip
        /// skips it.
        /// </summary>
        private static List<RectTransform> Only(Component c)
        {
            var found = new List<RectTransform>();
            if (c != null) found.Add(c.transform as RectTransform);
            return found;
        }

        // The two strips of core glyphs together - the height is the point.
        private List<RectTransform> LadderBoxes()
        {
            var found = new List<RectTransform>();
            foreach (var rung in _dormant.Ladder)
                if (rung != null) found.Add(rung.transform as RectTransform);
            foreach (var t in _dormant.LadderText)
                if (t != null) found.Add(t.rectTransform);
            return found;
        }

        // The radius slider and its label, measured as one.
        private List<RectTransform> ReachGroup()
        {
            var found = new List<RectTransform>();
            if (_radius != null)     found.Add(_radius.transform as RectTransform);
            if (_radiusText != null) found.Add(_radiusText.rectTransform);
            return found;
        }

        // A head and the line of slots under it, measured as one.
        private static List<RectTransform> HeadAndSlots(Text head, List<QuavevioSlot> slots)
        {
            var found = new List<RectTransform>();
            if (head != null) found.Add(head.rectTransform);
            foreach (var s in slots) if (s != null) found.Add(s.transform as RectTransform);
            return found;
        }

        // The machines column: its head, and whichever cards are up.
        private List<RectTransform> Machines()
        {
            // The head is added without a null check. The empty-state label counts only while it
            // is active in the hierarchy.
            var found = new List<RectTransform> { _line.MachineHead.rectTransform };
            foreach (var card in _line.Cards)
                if (card != null && card.Root != null) found.Add(card.Root.transform as RectTransform);
            if (_line.NoMachines.gameObject.activeInHierarchy)
                found.Add(_line.NoMachines.rectTransform);
            return found;
        }

        /// <summary>
        /// Read on each use, so EndTips(true) turning the setting off takes effect at once.
        /// </summary>
        private static bool TipsOn { get { return QUAVEVIOPlugin.ShowTips.Value; } }

        // The tutorials already shown, kept on the character as a comma list.
        private static string SeenList()
        {
            var player = Player.m_localPlayer;
            string list;
            // Returns an empty string when there is no player, no entry, or a null value, so
            // callers can always Split the result.
            if (player == null || !player.m_customData.TryGetValue(SeenKey, out list) || list == null) return "";
            return list;
        }

        private static bool Seen(string id)
        {
            // Splitting an empty list gives one empty entry, which matches no real id. Trim lets
            // "a, b" match "b".
            foreach (var entry in SeenList().Split(','))
                if (entry.Trim() == id) return true;
            return false;
        }

        private static void MarkSeen(string id)
        {
            var player = Player.m_localPlayer;
            // Returns early without a player or when the id is already listed, so the list never
            // holds duplicates.
            if (player == null || Seen(id)) return;
            string list = SeenList().Trim();
            // For example, with an empty list and id "x" it stores "x"; with "a" and id "x" it
            // stores "a,x".
            player.m_customData[SeenKey] = list.Length == 0 ? id : list + "," + id;
        }

        // The spotlight is four dark pieces around a ring, not one box: the
        // cut-out is a hole.
        private readonly RectTransform[] _tipShade = new RectTransform[4];
        /// <summary>
        /// Four two-pixel bars that draw the ring around the hole, one per side.
        /// </summary>
        private readonly RectTransform[] _tipRim = new RectTransform[4];

        private bool TipsOpen { get { return _tips != null && _tips.activeSelf; } }

        /// <summary>
        /// Builds the overlay stretched over t. The shade is created first, then the rim, then the
        /// box, so in Unity UI sibling order the box draws above the rim and the rim above the
        /// shade. The overlay is hidden until StartTips shows it.
        /// </summary>
        private void BuildTips(Transform t)
        {
            _tips = new GameObject("tips", typeof(RectTransform));
            _tips.transform.SetParent(t, false);
            Widgets.Stretch((RectTransform)_tips.transform);
            for (int i = 0; i < 4; i++)
                _tipShade[i] = Centred(Widgets.Fill("shade", _tips.transform, new Color(0f, 0f, 0f, 0.62f), true).rectTransform);
            for (int i = 0; i < 4; i++)
                _tipRim[i] = Centred(Widgets.Fill("rim", _tips.transform, Widgets.Amber, false).rectTransform);
            // The dialog's second output is discarded.
            _tipBox = (RectTransform)Widgets.Dialog("box", _tips.transform, Vector2.zero, out _).transform;
            _tipTitle = Widgets.Label(_tipBox, Vector2.zero, new Vector2(368f, 24f), 17,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            _tipTitle.supportRichText = true;   // the step counter is dimmed
            Widgets.Place(_tipTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -12f));
            _tipText = Widgets.Label(_tipBox, Vector2.zero, new Vector2(368f, 40f),
                14, GUIManager.Instance.ValheimBeige, TextAnchor.UpperLeft);
            // Top-left, wrapped, growing downward.
            _tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tipText.verticalOverflow = VerticalWrapMode.Overflow;
            Widgets.Place(_tipText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -42f));
            // Buttons sit on the box's bottom-left corner, at x 101 and 329 and y 28. "Never" ends
            // the run and switches tips off for good.
            TipButton(Txt.T("quavevio_tip_never"), 101f, 170f, () => EndTips(true));
            // The label is kept so PaintTip can switch it between "next" and "got it".
            _tipNext = TipButton(Txt.T("quavevio_tip_got_it"), 329f, 110f, NextTip);
            _tips.SetActive(false);
        }

        /// <summary>
        /// Returns the button's label Text, not the Button, because callers only need to relabel
        /// it.
        /// </summary>
        private Text TipButton(string text, float x, float width, Action onClick)
        {
            var go = GUIManager.Instance.CreateButton(text, _tipBox,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(x, 28f), width, ToolH);
            var b = go.GetComponent<Button>();
            b.onClick.AddListener(() => onClick());
            GUIManager.Instance.ApplyButtonStyle(b, 14);
            return go.GetComponentInChildren<Text>();
        }

        // Anchors collapsed to one point on the middle.
        private static RectTransform Centred(RectTransform rt)
        {
            // With both anchors on the parent's middle, anchoredPosition is measured from that
            // middle, which is what Span sets.
            rt.pivot     = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            return rt;
        }

        // A rectangle from corner to corner, pivoted in the middle: the shade
        // and the rim are these in four pieces.
        private static void Span(RectTransform rt, float xMin, float yMin, float xMax, float yMax)
        {
            // For example, corners 10 and 50 on x give a centre of 30 and a width of 40. Reversed
            // corners clamp the size to 0 instead of going negative.
            rt.anchoredPosition = new Vector2((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f);
            rt.sizeDelta = new Vector2(Mathf.Max(0f, xMax - xMin), Mathf.Max(0f, yMax - yMin));
        }

        private void WantTips(string id)
        {
            // Only records the id. Nothing starts until StepTips sees the window on top. A later
            // call replaces an id still waiting.
            if (!TipsOn || Seen(id) || _tips == null) return;
            _tipWanted = id;
        }

        private void WantIntro()
        {
            // Offline gives the dormant intro; online gives the line intro when Auto is set and
            // the storage intro when it is not.
            WantTips(!_online ? IntroDormant : (Auto ? IntroLine : IntroStorage));
        }

        /// <summary>
        /// Does nothing for an id with no lessons. Otherwise it cancels any drag and hides hover
        /// panels, marks the id seen at the start so leaving partway still counts, and moves the
        /// overlay to the last sibling so it draws above everything else under its parent.
        /// </summary>
        private void StartTips(string id)
        {
            var lessons = LessonsFor(id);
            if (lessons.Count == 0) return;
            CancelDrag();
            HideHoverPanels();
            _tipRun = lessons;
            _tipAt = 0;
            _tipId = id;
            if (id != WrongCore) MarkSeen(id);
            _tips.transform.SetAsLastSibling();
            _tips.SetActive(true);
            PaintTip();
        }

        private void NextTip()
        {
            // With no run, pressing the button just closes the overlay.
            if (_tipRun == null) { EndTips(false); return; }
            _tipAt++;
            if (_tipAt >= _tipRun.Count) EndTips(false);
            else PaintTip();
        }

        private void EndTips(bool never)
        {
            // Passing never=true writes the setting off, so every later WantTips returns early.
            if (never) QUAVEVIOPlugin.ShowTips.Value = false;
            _tipRun = null;
            _tipId = null;
            if (_tips != null) _tips.SetActive(false);
        }

        private void PaintTip()
        {
            // Needs a non-null run and _tipAt within it, which StartTips and NextTip both
            // guarantee.
            var lesson = _tipRun[_tipAt];
            bool last = _tipAt == _tipRun.Count - 1;
            // The dimmed counter appears only for runs of more than one lesson. For example, step
            // 2 of 5 passes 2 and 5 to the "n of m" string.
            _tipTitle.text = _tipRun.Count > 1
                ? lesson.Title + "   <color=#9e9178>" + Txt.T("quavevio_n_of_m", _tipAt + 1, _tipRun.Count) + "</color>"
                : lesson.Title;
            _tipText.text = lesson.Text;
            _tipNext.text = last ? Txt.T("quavevio_tip_got_it") : Txt.T("quavevio_tip_next");
            // The text's height sizes the box.
            _tipText.rectTransform.sizeDelta = new Vector2(368f, 0f);
            float th = _tipText.preferredHeight;
            _tipText.rectTransform.sizeDelta = new Vector2(368f, th);
            _tipBox.sizeDelta = new Vector2(TipW, 42f + th + SliderGap + ToolH + SliderGap);
            PlaceTip();
            // Passes a label with the tutorial id and the 1-based step.
            WantLayout("tutorial " + _tipId + " step " + (_tipAt + 1));
        }

        private void StepTips()
        {
            // A queued id waits until the window is the top layer. It is cleared before StartTips
            // so it starts only once.
            if (_tipWanted != null && TopLayer() == Layer.Window)
            {
                string id = _tipWanted;
                _tipWanted = null;
                StartTips(id);
                return;
            }
            if (!TipsOpen || _tipRun == null) return;
            // A run built for one mode must not outlive it.
            if ((_tipId == IntroDormant || _tipId == WrongCore) == _online)
            {
                EndTips(false);
                WantIntro();
                return;
            }
            // Placing again on each call keeps the hole on targets that move or resize.
            PlaceTip();
        }

        private void PlaceTip()
        {
            var root = (RectTransform)_tips.transform;
            var win = root.rect;
            // Calling Target here measures the current layout, not the one from when the run
            // started.
            var rts = _tipRun[_tipAt].Target();

            // World corners, brought into the overlay's own space.
            float xMin = float.MaxValue, yMin = float.MaxValue;
            float xMax = float.MinValue, yMax = float.MinValue;
            var corners = new Vector3[4];
            foreach (var rt in rts)
            {
                // Null targets and those inactive in the hierarchy add no corners.
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                rt.GetWorldCorners(corners);
                for (int k = 0; k < 4; k++)
                {
                    var p = root.InverseTransformPoint(corners[k]);
                    xMin = Mathf.Min(xMin, p.x); xMax = Mathf.Max(xMax, p.x);
                    yMin = Mathf.Min(yMin, p.y); yMax = Mathf.Max(yMax, p.y);
                }
            }
            // If no target added a corner, xMin is still MaxValue and xMax MinValue, so found is
            // false and the hole shrinks to a point at the window centre.
            bool found = xMin <= xMax;
            if (!found) { xMin = xMax = win.center.x; yMin = yMax = win.center.y; }
            else
            {
                // Pads by 8 on each side, kept inside the window. For example, a target spanning
                // 100..200 on x gives a hole of 92..208.
                xMin = Mathf.Max(win.xMin, xMin - 8f); xMax = Mathf.Min(win.xMax, xMax + 8f);
                yMin = Mathf.Max(win.yMin, yMin - 8f); yMax = Mathf.Min(win.yMax, yMax + 8f);
            }

            // Four shade pieces leave the hole open - drawing one solid black
            // box over it would hide what's being pointed at.
            Span(_tipShade[0], win.xMin, win.yMin, xMin, win.yMax);
            Span(_tipShade[1], xMax, win.yMin, win.xMax, win.yMax);
            Span(_tipShade[2], xMin, yMax, xMax, win.yMax);
            Span(_tipShade[3], xMin, win.yMin, xMax, yMin);
            // A two-pixel ring around the hole.
            Span(_tipRim[0], xMin - 2f, yMin - 2f, xMin, yMax + 2f);
            Span(_tipRim[1], xMax, yMin - 2f, xMax + 2f, yMax + 2f);
            Span(_tipRim[2], xMin, yMax, xMax, yMax + 2f);
            Span(_tipRim[3], xMin, yMin - 2f, xMax, yMin);
            // A step can find nothing: then there is no ring around nothing.
            foreach (var r in _tipRim) r.gameObject.SetActive(found);

            var sz = _tipBox.sizeDelta;
            // The box is first placed a SliderGap below the hole. If its bottom would come within
            // 24 of the window's bottom, it moves above the hole. If it would then come within 24
            // of the top, it is centred vertically.
            float y = yMin - SliderGap - sz.y * 0.5f;
            if (y - sz.y * 0.5f < win.yMin + 24f) y = yMax + SliderGap + sz.y * 0.5f;
            if (y + sz.y * 0.5f > win.yMax - 24f) y = win.center.y;
            // Horizontally it is centred on the hole but kept 24 in from both window edges.
            float x = Mathf.Clamp((xMin + xMax) * 0.5f,
                win.xMin + 24f + sz.x * 0.5f, win.xMax - 24f - sz.x * 0.5f);
            _tipBox.anchoredPosition = new Vector2(x, y);
        }

        private sealed partial class DormantView
        {
            /// <summary>
            /// Spacing between rungs, also used as each rung label's width.
            /// </summary>
            private const float LadderStep = 104f;
            /// <summary>
            /// Vertical offsets from the area's middle for the rung row and for the labels under
            /// it.
            /// </summary>
            private const float LadderY = -108f;
            private const float LadderTextY = -152f;
            private const float RecipePad = 10f;
            private const float RefuseTime = 1.5f;

            private readonly TerminalGui _w;
            public readonly GameObject Root;
            public readonly QuavevioSlot BigSocket;
            private readonly Image _glow;
            private readonly Text _title, _placeLine, _caption;
            private readonly RectTransform _recipePop, _hintPop;
            private readonly Text _hintText;
            private bool _refusing;
            public readonly List<QuavevioSlot> Ladder = new List<QuavevioSlot>();
            public readonly List<Text> LadderText = new List<Text>();
            /// <summary>
            /// Both arrays are sized to match the seven ladder rungs.
            /// </summary>
            private readonly Recipe[] _recipes = new Recipe[7];
            private readonly string[] _hints = new string[7];
            private readonly List<QuavevioSlot> _recipeSlots = new List<QuavevioSlot>();
            private int _recipeFor = -1;
            private float _refusedAt = -100f;

            /// <summary>
            /// Builds the offline view under t and leaves it hidden. The glow is created before the
            /// socket so it draws behind it. The 56-unit socket scaled by 1.9 draws at about 106
            /// units, inside the 128.8 glow.
            /// </summary>
            public DormantView(TerminalGui owner, Transform t)
            {
                _w = owner;
                float width = 960f;
                float height = 420f;
                Root = new GameObject("offline", typeof(RectTransform));
                Root.transform.SetParent(t, false);
                var area = (RectTransform)Root.transform;
                Widgets.Place(area, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -ViewTop),
                    new Vector2(width, height + HeaderH - ViewTop));
                Widgets.Inset(area);
                var body = GUIManager.Instance.AveriaSerifBold;
                var heading = GUIManager.Instance.NorseBold != null ? GUIManager.Instance.NorseBold : body;
                var mid = new Vector2(0.5f, 0.5f);

                _title = Widgets.Words(Txt.T("quavevio_dormant_title"), area, new Vector2(0f, 160f), heading, 40,
                    GUIManager.Instance.ValheimOrange, 60f, 900f);
                Widgets.Words(Txt.T("quavevio_dormant_text"), area, new Vector2(0f, 120f), body, 16,
                    GUIManager.Instance.ValheimBeige, 26f, 900f);

                _glow = Widgets.Fill("glow", area, Color.white, false);
                Widgets.Place(_glow.rectTransform, mid, mid, new Vector2(0f, 34f), new Vector2(128.8f, 128.8f));
                BigSocket = Widgets.MakeSlot(_w, area, SlotKind.Core, 0);
                Widgets.Place((RectTransform)BigSocket.transform, mid, mid, new Vector2(0f, 34f), new Vector2(56f, 56f));
                BigSocket.transform.localScale = Vector3.one * 1.9f;
                _placeLine = Widgets.Words(Txt.T("quavevio_dormant_place"), area, new Vector2(0f, -44f), body, 14,
                    Widgets.Dim, 24f, 900f);

                for (int i = 0; i < 7; i++)
                {
                    // Centres the seven rungs: i 0 gives -312, i 3 gives 0, i 6 gives 312.
                    float x = (i - 3) * LadderStep;
                    var rung = Widgets.MakeSlot(_w, area, SlotKind.Display, i);
                    Widgets.Place((RectTransform)rung.transform, mid, mid, new Vector2(x, LadderY), new Vector2(56f, 56f));
                    Ladder.Add(rung);
                    LadderText.Add(Widgets.Words("", area, new Vector2(x, LadderTextY), body, 13, Widgets.Dim, PeekHead, LadderStep));
                }

                _caption = Widgets.Words("", area, new Vector2(0f, -184f), body, 13, Widgets.Dim, PeekHead, 900f);
                _caption.supportRichText = true;
                // Fills the caption and sets empty socket and rung contents before the view is
                // hidden.
                PaintCaption(0f);
                ShowItem(BigSocket, null, 0);
                Tip(BigSocket, Txt.T("quavevio_socket_empty"), Txt.T("quavevio_socket_place"));
                foreach (var rung in Ladder)
                    ShowItem(rung, null, 0);
                Root.SetActive(false);

                // The pop boxes are parented to t rather than to the view's area, so
                // Root.SetActive does not hide them. Each is hidden on its own.
                _recipePop = Widgets.PopBox("recipe", t, mid);
                for (int i = 0; i < 4; i++)
                {
                    var slot = Widgets.MakeSlot(_w, _recipePop, SlotKind.Display, i);
                    Widgets.Place((RectTransform)slot.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                        new Vector2(RecipePad + i * 60f, 0f), new Vector2(56f, 56f));
                    ShowItem(slot, null, 0);
                    _recipeSlots.Add(slot);
                }
                _recipePop.gameObject.SetActive(false);

                _hintPop = Widgets.PopBox("hint", t, mid);
                _hintText = Widgets.Label(_hintPop, Vector2.zero, new Vector2(332f, 40f), 15,
                    GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
                Widgets.Place(_hintText.rectTransform, mid, mid, Vector2.zero);
                _hintText.supportRichText = true;
                _hintPop.gameObject.SetActive(false);
            }

            public int Rung(QuavevioSlot slot)
            {
                // Returns -1 for a slot that is not one of the rungs.
                return Ladder.IndexOf(slot);
            }
        }
    }
}
