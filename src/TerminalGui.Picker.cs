/*
 * BUILDS PARTS OF THE TERMINAL'S INTERFACE IN CODE. IT LAYS OUT ONE MACHINE CARD WITH ITS GAUGES,
 * PIPES AND TICK BANDS, AND ANIMATES THE ITEM RUNNING DOWN A PIPE FROM A START TIME THE CALLER
 * KEEPS. IT ALSO BUILDS THE PICKER DIALOG ONCE AND LEAVES IT HIDDEN, HOLDING THE SCROLL TOP,
 * SEARCH MODE AND DRAG STATE THAT ITS BUTTONS AND SCROLLBAR SHARE. A TABLE INDEXED BY PICK KIND
 * SAYS WHAT EACH PICK SHOWS, AND SMALL COMPONENTS PASS GRIP DRAGS AND RIGHT CLICKS BACK TO THE
 * PICKER THROUGH DELEGATES. EACH CLICK HERE RESETS OR CHANGES SHARED STATE AND THEN REPAINTS,
 * CLOSES OR FLIPS A SETTING.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// THE WHOLE INTERFACE, BUILT IN CODE. NO CUSTOM PREFABS:
// the plain GUI pieces the game and JOTUNN already use -- Image fills,
// Outlines, and InputFields/Scrollbars/Buttons made with GUIManager -- so
// it themes and scales itself.
namespace QUAVEVIO
{
    internal partial class TerminalGui : MonoBehaviour
    {
        // ONE MACHINE'S LINE AS A CARD: name, the input and output items,
        // the two gauges, and the pipes with the item moving down them.
        private sealed partial class LineView
        {
            /// <summary>
            /// PIPE BAR COLOURS FOR IDLE, RUNNING AND STUCK. A NEW BAR STARTS AS PipeOff, AND
            /// PipeStuck ALSO COLOURS THE CARD'S NOTE LINE.
            /// </summary>
            private static readonly Color PipeOff = new Color(0.30f, 0.27f, 0.22f, 1f);
            private static readonly Color PipeOn = new Color(1f, 0.62f, 0.16f, 1f);
            private static readonly Color PipeStuck = new Color(0.85f, 0.22f, 0.16f, 1f);

            /// <summary>
            /// BUILDS ONE CARD HANGING FROM THE TOP CENTRE OF parent, y PIXELS FROM THAT EDGE,
            /// width WIDE AND CardH TALL. THE RETURNED MachineCard HOLDS EVERY PIECE SO LATER CODE
            /// CAN FILL THEM IN WITHOUT SEARCHING THE HIERARCHY.
            /// </summary>
            private MachineCard MakeCard(Transform parent, float width, float y)
            {
                var card = new MachineCard();
                var bg = Widgets.Fill("card", parent, new Color(0f, 0f, 0f, 0.32f), false);
                Widgets.Place(bg.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(width, CardH));
                card.Root = bg.gameObject;

                var t = bg.transform;
                card.Icon = Widgets.Fill("icon", t, Color.white, false);
                // THE MACHINE ICON SITS 92 PIXELS IN FROM THE CARD'S LEFT EDGE, CENTRED UP AND
                // DOWN, IN A 34 BY 34 BOX.
                Widgets.Place(card.Icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(92f, 0f), new Vector2(34f, 34f));
                card.Icon.preserveAspect = true;

                card.Name = Widgets.Label(t, new Vector2(CardLeft, -2f), new Vector2(116f, 20f), 14, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
                card.Name.horizontalOverflow = HorizontalWrapMode.Overflow;
                // THE NOTE SPANS THE SPACE BETWEEN THE LEFT AND RIGHT MARGINS, NEAR THE CARD'S
                // BOTTOM, AND OVERFLOWS SIDEWAYS RATHER THAN WRAPPING.
                card.Note = Widgets.Label(t, new Vector2(CardLeft, -38f), new Vector2(width - CardLeft - CardRight, 14f), 10, PipeStuck, TextAnchor.MiddleLeft);
                card.Note.horizontalOverflow = HorizontalWrapMode.Overflow;

                // FROM THE RIGHT EDGE IN: OUTPUT, ARROW, INPUT -- SO THE
                // CARD READS "INPUT > OUTPUT" LEFT TO RIGHT.
                card.To = Widgets.Fill("to", t, Color.white, false);
                // THESE THREE ARE STEPPED LEFT FROM THE TOP RIGHT CORNER: OUTPUT AT -102, ARROW AT
                // -124, INPUT AT -140.
                Widgets.Place(card.To.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-102f, -2f), new Vector2(20f, 20f));
                card.To.preserveAspect = true;
                card.Arrow = Widgets.Label(t, Vector2.zero, new Vector2(16f, 24f), 13, Widgets.Dim, TextAnchor.MiddleCenter);
                Widgets.Place(card.Arrow.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-124f, -2f), new Vector2(14f, 20f));
                card.Arrow.text = ">";
                card.From = Widgets.Fill("from", t, Color.white, false);
                Widgets.Place(card.From.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-140f, -2f), new Vector2(20f, 20f));
                card.From.preserveAspect = true;

                // THE TWO GAUGES SHARE THE INNER WIDTH LESS A 6 PIXEL GAP. IF 206 PIXELS LIE
                // BETWEEN THE MARGINS, EACH IS 100 WIDE AND THE QUEUE GAUGE STARTS 106 PIXELS
                // RIGHT OF THE FUEL GAUGE.
                float half = (width - CardLeft - CardRight - 6f) * 0.5f;
                card.Fuel = Widgets.Gauge(t, new Vector2(CardLeft, -24f), new Vector2(half, 13f), new Color(0.8f, 0.42f, 0.12f), out card.FuelText, out card.FuelRoot);
                card.Queue = Widgets.Gauge(t, new Vector2(CardLeft + half + 6f, -24f), new Vector2(half, 13f), new Color(0.36f, 0.5f, 0.62f), out card.QueueText, out card.QueueRoot);
                card.Progress = Widgets.Fill("progress", t, GUIManager.Instance.ValheimOrange, false);
                // THE PROGRESS STRIP STARTS AT ZERO WIDTH, 3 PIXELS TALL, PINNED TO THE CARD'S
                // BOTTOM LEFT CORNER.
                Widgets.Place(card.Progress.rectTransform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0f, 3f));

                // BOTH PIPE BANDS FIRST, THE RUNNERS ABOVE THEM -- SIBLING
                // ORDER IS DRAW ORDER, AND A RUNNING ITEM MUST NOT HIDE
                // BEHIND THE PIPE IT IS TRAVELLING DOWN.
                card.PipeIn = Pipe(t, 0f, out card.PipeInBar, () => Flip(card, true));
                card.PipeOut = Pipe(t, 1f, out card.PipeOutBar, () => Flip(card, false));
                // EACH RUNNER IS A CHILD OF ITS PIPE, SO ITS POSITION IS MEASURED ALONG THAT PIPE,
                // AND IT IS ADDED AFTER THE BAR SO IT DRAWS ABOVE IT.
                card.RunIn = Runner(card.PipeIn.transform);
                card.RunOut = Runner(card.PipeOut.transform);

                // REFILL IS ANCHORED TO THE LEFT EDGE, 4 PIXELS IN AND 84 WIDE. COLLECT IS
                // ANCHORED TO THE RIGHT EDGE, 2 PIXELS IN AND 92 WIDE.
                card.FillCheck = Check(t, 4f, Txt.T("quavevio_refill"), out card.FillTick, () => Flip(card, true), 0f, 84f);
                card.TakeCheck = Check(t, -2f, Txt.T("quavevio_collect"), out card.TakeTick, () => Flip(card, false), 1f, 92f);
                return card;
            }

            // ONE OF THE CARD'S TWO PIPES: A CLEAR CLICK TARGET WITH THE
            // BAR ACROSS ITS MIDDLE.
            private static GameObject Pipe(Transform card, float side, out Image bar, Action onClick)
            {
                // A FULLY CLEAR FILL: THE BAND IS INVISIBLE BUT GIVES THE BUTTON AN AREA TO CATCH
                // CLICKS.
                GameObject go = Widgets.Fill("pipe", card, new Color(0f, 0f, 0f, 0f), true).gameObject;
                Widgets.Place(go.transform as RectTransform, new Vector2(side, 0.5f), new Vector2(1f - side, 0.5f), Vector2.zero, new Vector2(PipeLen, 36f));
                var b = go.AddComponent<Button>();
                // NO TRANSITION, SO HOVER AND PRESS DO NOT TINT THE CLEAR FILL. THE BAR'S OWN
                // COLOUR IS THE ONLY LOOK IT HAS.
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(() => onClick());
                bar = Widgets.Fill("bar", go.transform, PipeOff, false);
                // THE BAR SPANS THE PIPE'S FULL WIDTH LESS 2 PIXELS AT EACH END, AND RUNS 5 PIXELS
                // ABOVE AND BELOW THE MIDDLE, SO IT IS 10 PIXELS TALL.
                bar.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                bar.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                bar.rectTransform.offsetMin = new Vector2(2f, -5f);
                bar.rectTransform.offsetMax = new Vector2(-2f, 5f);
                return go;
            }

            // THE ITEM TRAVELLING A PIPE -- A SPRITE, OR A SMALL DOT WHEN
            // THERE IS NONE TO SHOW.
            private static Image Runner(Transform pipe)
            {
                // THE RUNNER STARTS HIDDEN. StepRun SHOWS IT ONLY WHILE A RUN IS UNDER WAY.
                var run = Widgets.Fill("run", pipe, Color.white, false);
                Widgets.Place(run.rectTransform, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(20f, 20f));
                run.preserveAspect = true;
                run.enabled = false;
                return run;
            }

            /// <summary>
            /// STARTS A RUN BY STAMPING THE START TIME INTO at, A FIELD THE CALLER OWNS. UNSCALED
            /// TIME KEEPS THE ANIMATION MOVING EVEN WHEN Time.timeScale IS ZERO.
            /// </summary>
            private static void Run(Image run, Sprite what, ref float at)
            {
                run.sprite = what;
                // A SPRITE IS SHOWN AT 20 BY 20. WITHOUT ONE, IT FALLS BACK TO AN 8 BY 8 DOT.
                run.rectTransform.sizeDelta = what != null ? new Vector2(20f, 20f) : new Vector2(8f, 8f);
                at = Time.unscaledTime;
            }

            // THE RUNNER SLIDES ALONG ITS PIPE, FADING IN AND OUT, AND
            // HIDES WHEN ITS RUN IS OVER.
            private static void StepRun(Image run, ref float at)
            {
                // A NULL IMAGE IS IGNORED. A NEGATIVE at MEANS NO RUN, SO THE RUNNER IS HIDDEN,
                // ONLY TOUCHING enabled WHEN IT IS STILL ON.
                if (run == null) return;
                if (at < 0f)
                {
                    if (run.enabled) run.enabled = false;
                    return;
                }
                // f IS THE SHARE OF RunSeconds GONE BY. IF RunSeconds WERE 1 AND 0.25 SECONDS HAD
                // PASSED, f IS 0.25, e IS 0.0625 TIMES 2.5, OR ABOUT 0.156, AND x IS ABOUT -14 +
                // 58 TIMES 0.156, OR -4.9.
                float f = (Time.unscaledTime - at) / RunSeconds;
                if (f >= 1f)
                {
                    // SETTING -1 ENDS THE RUN, SO LATER FRAMES TAKE THE IDLE BRANCH ABOVE UNTIL
                    // Run STAMPS A NEW START.
                    at = -1f;
                    run.enabled = false;
                    return;
                }
                float e = f * f * (3f - 2f * f); // EASE IN AND OUT
                // THE RUNNER MOVES FROM 14 PIXELS BEFORE ITS ANCHOR TO 44 PIXELS PAST IT, 58
                // PIXELS IN ALL.
                run.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-14f, 44f, e), 0f);
                // FADES IN OVER THE START, OUT OVER THE END -- FULLY
                // VISIBLE THROUGH THE MIDDLE
                float o = Mathf.Clamp01(Mathf.Sin(f * Mathf.PI) * 1.6f);
                // OPACITY REACHES 1 ONCE THE SINE PASSES 0.625, ROUGHLY FROM f 0.21 TO f 0.79. A
                // SPRITE KEEPS ITS OWN COLOURS, WHILE THE DOT IS TINTED AMBER.
                run.color = run.sprite != null ? new Color(1f, 1f, 1f, o) : new Color(1f, 0.78f, 0.35f, o);
                run.enabled = true;
            }

            // ONE OF THE CARD'S TWO INVISIBLE HIT BANDS: A TICKBOX ON THE
            // LEFT AND ITS LABEL BESIDE IT -- A CLICK ANYWHERE ON THE BAND
            // RUNS onClick.
            private static GameObject Check(Transform parent, float x, string label, out Image tick, Action onClick, float side, float width)
            {
                // side 0 ANCHORS THE BAND TO THE CARD'S LEFT EDGE AND 1 TO ITS RIGHT. x IS THE
                // OFFSET FROM THAT EDGE.
                GameObject go = Widgets.Fill("check", parent, new Color(0f, 0f, 0f, 0f), true).gameObject;
                // ANCHORED TO ITS OWN SIDE OF THE CARD, NOT ITS MIDDLE.
                Widgets.Place(go.transform as RectTransform, new Vector2(side, 0.5f), new Vector2(side, 0.5f), new Vector2(x, 0f), new Vector2(width, ToolH));
                var b = go.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(() => onClick());
                // THE TICK BOX SITS 4 PIXELS IN, 20 PIXELS SQUARE, AND THE LABEL STARTS 30 PIXELS
                // IN, CLEAR OF IT.
                tick = Widgets.TickBox(go.transform, 4f, 20f);
                GameObject textGo = new GameObject("text", typeof(RectTransform), typeof(Text));
                textGo.transform.SetParent(go.transform, false);
                var textRt = (RectTransform)textGo.transform;
                Widgets.Stretch(textRt, 0f);
                textRt.offsetMin = new Vector2(30f, 0f);
                Text text = textGo.GetComponent<Text>();
                text.alignment = TextAnchor.MiddleLeft;
                // THE LABEL TAKES NO RAYCASTS, SO A CLICK ON THE WORDS STILL REACHES THE BAND'S
                // BUTTON.
                text.raycastTarget = false;
                GUIManager.Instance.ApplyTextStyle(text, GUIManager.Instance.AveriaSerifBold, GUIManager.Instance.ValheimBeige, 14, true);
                text.text = label;
                return go;
            }
        }

        // WHAT EACH KIND OF PICK SHOWS: ITS TITLE AND HINT KEYS, THE MARK
        // IT SETS, WHETHER IT LISTS CONTAINERS AND WHETHER IT SETS ROLES.
        private sealed class PickInfo
        {
            /// <summary>
            /// INDEXED BY (int)PickKind IN Of, SO THE ENTRIES MUST STAY IN THE SAME ORDER AS THE
            /// ENUM'S VALUES. THE LAST THREE LIST CONTAINERS, AND ONLY THE LAST SETS ROLES.
            /// </summary>
            private static readonly PickInfo[] All =
            {
                new PickInfo("quavevio_pick_machines_title", "quavevio_pick_machines_text", LineMark.None, false, false),
                new PickInfo("quavevio_pick_supply_title", "quavevio_pick_supply_text", LineMark.Input, true, false),
                new PickInfo("quavevio_pick_output_title", "quavevio_pick_output_text", LineMark.Output, true, false),
                new PickInfo("quavevio_chests_title", "quavevio_pick_chests_text", LineMark.None, true, true),
            };
            public readonly string Title;
            public readonly string Hint;
            public readonly LineMark Mark;
            public readonly bool Containers;
            public readonly bool Roles;
            private PickInfo(string title, string hint, LineMark mark, bool containers, bool roles)
            {
                Title = title;
                Hint = hint;
                Mark = mark;
                Containers = containers;
                Roles = roles;
            }
            public static PickInfo Of(PickKind kind)
            {
                // A KIND WITH NO ENTRY IN All THROWS IndexOutOfRangeException HERE.
                return All[(int)kind];
            }
        }

        // ONE ROW OF THE PICKER.
        private class PickRow
        {
            public GameObject Root;
            public Image Back;
            public Image Tick;
            public Image Icon;
            public Text Label;
            public Text Dist;
            public Text Info;
            /// <summary>
            /// THE OBJECT THE ROW CURRENTLY STANDS FOR. THE 12 ROWS ARE REUSED AS THE LIST SCROLLS,
            /// SO IT CHANGES WITH EACH REPAINT.
            /// </summary>
            public Component Target;
            public GameObject RoleRoot;
            public Dropdown Role;
            public GameObject Grip;
            public GameObject Shadow;
        }

        // PASSES LEFT-BUTTON DRAGS ON A ROW'S GRIP TO THE PICKER.
        private sealed class PickGrip : MonoBehaviour, IBeginDragHandler,
            IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// THE PICKER SETS THESE DELEGATES. A NULL ONE IS SKIPPED, AND DRAGS WITH THE MIDDLE OR
            /// RIGHT BUTTON ARE IGNORED.
            /// </summary>
            public Action<PointerEventData> Begin;
            public Action<PointerEventData> Drag;
            public Action<PointerEventData> End;

            public void OnBeginDrag(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Left && Begin != null)
                    Begin(e);
            }

            public void OnDrag(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Left && Drag != null)
                    Drag(e);
            }

            public void OnEndDrag(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Left && End != null)
                    End(e);
            }
        }

        /// <summary>
        /// PASSES A ROW'S RIGHT CLICKS TO THE PICKER. UNITY SENDS OnPointerClick FOR EVERY BUTTON,
        /// SO LEFT AND MIDDLE CLICKS ARE FILTERED OUT HERE.
        /// </summary>
        private sealed class PickRightClick : MonoBehaviour,
            IPointerClickHandler
        {
            public Action Right;

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Right && Right != null)
                    Right();
            }
        }

        // THE WHOLE BODY OF THE PICKER, BUILT ONCE: THE DIM, THE BOX, THE
        // LIST, THE FIELD, THE BUTTONS.
        private sealed partial class PickerView
        {
            /// <summary>
            /// ONLY 12 ROW OBJECTS EXIST. SCROLLING CHANGES WHICH ENTRIES THEY SHOW. ROWS ARE 28
            /// TALL ON A 30 PIXEL STEP, LEAVING A 2 PIXEL GAP.
            /// </summary>
            public const int Visible = 12;
            public const int WheelRows = 3;
            private const float BoxW = 800f;
            private const float RowH = 28f;
            private const float RowStep = 30f;
            private const float ListTop = 86f;
            private const float Foot = 60f;
            private const float ScrollW = 10f;
            private const float Margin = 20f;
            private const float TitleRowY = -26f;
            private const float HideW = 160f;
            private const float AllW = 120f;
            private const float ButtonGap = 8f;
            private const float SearchH = 36f;
            private const float SearchW = 260f;
            private const float ModeW = 110f;
            private const float NameX = 88f;
            private const float NameW = 250f;
            private const float DistW = 56f;
            private const float ColumnGap = 16f;
            private const float InfoW = 118f;
            private readonly TerminalGui _w;

            public readonly List<PickRow> Rows = new List<PickRow>();
            public readonly GameObject Root;
            private readonly Text _title;
            private readonly Text _hint;
            private readonly Text _empty;
            private readonly Text _hideText;
            private readonly Text _allText;
            private readonly GameObject _hide;
            private readonly GameObject _all;
            private readonly Scrollbar _scroll;
            private readonly RectTransform _box;
            private readonly RectTransform _track;
            private readonly float _boxH;
            private readonly GameObject _searchRow;
            private readonly InputField _searchField;
            private readonly Image _byNameTick;
            private readonly Image _byContentsTick;
            /// <summary>
            /// FALSE SEARCHES BY NAME AND TRUE BY CONTENTS. EACH SEARCH MODE'S CLICK SETS IT.
            /// </summary>
            private bool _byContents;
            private readonly RectTransform _ghost;
            private readonly Image _ghostIcon;
            private readonly Text _ghostLabel;
            private readonly Text _ghostDist;
            private readonly Text _ghostInfo;
            private PickKind _kind;
            /// <summary>
            /// INDEX OF THE LIST ENTRY SHOWN IN THE FIRST ROW. EACH CHANGE TO SEARCH, MODE OR
            /// HIDING PUTS IT BACK TO 0.
            /// </summary>
            private int _top;
            private List<Component> _order;
            private Component _held;
            private bool _dragging;
            private Vector2 _pointer;
            private float _orderUntil;
            private float _nextEdgeScroll;

            /// <summary>
            /// Orderable HOLDS ONLY FOR KINDS WHOSE TABLE ENTRY LISTS CONTAINERS. Typing AND
            /// Carrying ARE FALSE WHENEVER THE PICKER IS HIDDEN.
            /// </summary>
            public bool Showing { get { return Root != null && Root.activeSelf; } }
            private PickInfo Info { get { return PickInfo.Of(_kind); } }
            public bool Orderable { get { return Showing && Info.Containers; } }
            public bool Typing { get { return Showing && _searchField != null && _searchField.isFocused; } }
            public bool Carrying { get { return Showing && _held != null; } }

            /// <summary>
            /// BUILDS THE WHOLE PICKER ONCE UNDER t AND LEAVES IT INACTIVE.
            /// </summary>
            public PickerView(TerminalGui owner, Transform t)
            {
                _w = owner;
                Root = new GameObject("picker", typeof(RectTransform));
                Root.transform.SetParent(t, false);
                Widgets.Stretch(Root.transform as RectTransform, 0f);
                // THE DIM COVERS THE WHOLE SCREEN BEHIND THE BOX, SO A CLICK OUTSIDE THE BOX
                // CLOSES THE PICKER.
                var dim = Widgets.Fill("dim", Root.transform, new Color(0f, 0f, 0f, 0.6f), true);
                Widgets.Stretch(dim.rectTransform, 0f);
                var dimButton = dim.gameObject.AddComponent<Button>();
                dimButton.transition = Selectable.Transition.None;
                dimButton.onClick.AddListener(Close);

                // THE BOX: A TITLE, A HINT, THE SEARCH ROW, 12 ROWS OF
                // 30 PIXELS AND THE FOOTER.
                float boxH = ListTop + Visible * RowStep + Foot;
                // boxH IS 86 + 12 TIMES 30 + 60 = 506. cw IS 800 - 60 = 740, THE WIDTH OF THE
                // SEARCH ROW, THE LIST ROWS AND THE GHOST.
                float cw = BoxW - 3f * Margin;
                var dialog = Widgets.Dialog("box", Root.transform, new Vector2(BoxW, boxH), out Transform body);
                _box = dialog.rectTransform;
                _boxH = boxH;
                _title = Widgets.Label(body, new Vector2(Margin, -12f), new Vector2(BoxW - 2f * Margin, 26f), 18, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
                _hint = Widgets.Label(body, new Vector2(Margin, -42f), new Vector2(BoxW - 2f * Margin, 36f), 13, GUIManager.Instance.ValheimBeige, TextAnchor.UpperLeft);
                _searchRow = new GameObject("search", typeof(RectTransform));
                _searchRow.transform.SetParent(body, false);
                Widgets.Place(_searchRow.transform as RectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Margin, -ListTop), new Vector2(cw, 28f));
                GameObject searchGo = GUIManager.Instance.CreateInputField(_searchRow.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(130f, 0f), InputField.ContentType.Standard, Txt.T("quavevio_search"), 14, SearchW, 28f);
                _searchField = searchGo.GetComponent<InputField>();
                // ANY EDIT TO THE SEARCH TEXT JUMPS BACK TO THE TOP OF THE LIST AND REPAINTS.
                _searchField.onValueChanged.AddListener(delegate(string _) { _top = 0; Paint(); });
                // TWO MODES NEXT TO THE FIELD: SEARCH BY NAME OR BY CONTENTS.
                _byNameTick = SearchMode(_searchRow.transform, SearchW + 20f, "quavevio_pick_search_name", false);
                _byContentsTick = SearchMode(_searchRow.transform, SearchW + 20f + ModeW, "quavevio_pick_search_contents", true);
                for (int i = 0; i < Visible; i++) Rows.Add(MakeRow(body, i, cw));

                // SCROLLBAR: A THIN TRACK ON THE RIGHT OF THE LIST.
                var track = Widgets.Fill("scroll", body, new Color(0f, 0f, 0f, 0.45f), true);
                // THE TRACK IS 12 TIMES 30 - 2 = 358 TALL, ENDING WHERE THE LAST ROW ENDS: ITS TOP
                // AT 330, PLUS 28.
                Widgets.Place(track.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-Margin, -ListTop), new Vector2(ScrollW, Visible * RowStep - 2f));
                var handle = Widgets.Fill("handle", track.transform, Widgets.Dim, true);
                Widgets.Stretch(handle.rectTransform, 0f);
                _track = track.rectTransform;
                _scroll = track.gameObject.AddComponent<Scrollbar>();
                _scroll.handleRect = handle.rectTransform;
                _scroll.targetGraphic = handle;
                _scroll.direction = Scrollbar.Direction.TopToBottom;
                _scroll.onValueChanged.AddListener(delegate(float value)
                {
                    // MAPS THE SCROLL VALUE TO A TOP ROW. WITH 20 ENTRIES, max IS 8 AND A VALUE OF
                    // 0.5 GIVES TOP 4. WITH 12 OR FEWER ENTRIES, max IS 0 AND THE TOP STAYS 0. IT
                    // REPAINTS ONLY WHEN THE TOP ACTUALLY CHANGES.
                    int max = Mathf.Max(0, List().Count - Visible);
                    int next = Mathf.RoundToInt(value * max);
                    if (next != _top) { _top = next; Paint(); }
                });

                // SITS 42 PIXELS ABOVE THE BOX'S BOTTOM. LayOut MOVES IT WHEN THE BOX GROWS.
                _empty = Widgets.Label(body, new Vector2(Margin, -boxH + 42f), new Vector2(400f, 24f), 13, Widgets.Dim, TextAnchor.MiddleLeft);

                // THE FOOTER: DONE AT THE BOTTOM, THE TWO TOGGLES AT THE TOP
                // RIGHT.
                var doneButton = GUIManager.Instance.CreateButton(Txt.T("quavevio_button_done"), body, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-78f, 30f), AllW, 30f).GetComponent<Button>();
                GUIManager.Instance.ApplyButtonStyle(doneButton, 15);
                doneButton.onClick.AddListener(Close);
                // CENTRED AT -(20 + 120 + 8 + 80) = -228. THE ALL BUTTON, CENTRED AT -80 AND 120
                // WIDE, SPANS -140 TO -20, SO HIDE ENDS AT -148 WITH AN 8 PIXEL GAP.
                _hide = GUIManager.Instance.CreateButton("", body, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-(Margin + AllW + ButtonGap + HideW * 0.5f), TitleRowY), HideW, 28f);
                var hideButton = _hide.GetComponent<Button>();
                GUIManager.Instance.ApplyButtonStyle(hideButton, 13);
                _hideText = _hide.GetComponentInChildren<Text>();
                hideButton.onClick.AddListener(delegate
                {
                    // FLIPS THE PLUGIN-WIDE HideUnticked SETTING, SO IT APPLIES TO EVERY PICK
                    // KIND, THEN GOES BACK TO THE TOP AND REPAINTS.
                    QUAVEVIOPlugin.HideUnticked.Value = !QUAVEVIOPlugin.HideUnticked.Value;
                    _top = 0;
                    Paint();
                });
                _all = GUIManager.Instance.CreateButton("", body, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-80f, TitleRowY), AllW, 28f);
                var allButton = _all.GetComponent<Button>();
                GUIManager.Instance.ApplyButtonStyle(allButton, 13);
                _allText = _all.GetComponentInChildren<Text>();
                allButton.onClick.AddListener(All);

                // THE DRAG GHOST: A COPY OF A ROW'S LOOK THAT FOLLOWS THE
                // CURSOR WHILE YOU HOLD ONE -- IT TAKES NO CLICKS ITSELF.
                var ghost = Widgets.Fill("ghost", Root.transform, new Color(0.3f, 0.19f, 0.06f, 0.95f), false);
                _ghost = ghost.rectTransform;
                Widgets.Place(_ghost, new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(cw, RowH));
                var border = ghost.gameObject.AddComponent<Outline>();
                border.effectColor = GUIManager.Instance.ValheimOrange;
                border.effectDistance = new Vector2(2f, -2f);
                var shadow = ghost.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.75f);
                shadow.effectDistance = new Vector2(7f, -7f);
                // THE CANVAS GROUP LETS THE POINTER PASS THROUGH THE GHOST TO THE ROWS BENEATH IT
                // WHILE A ROW IS HELD.
                var canvasGroup = ghost.gameObject.AddComponent<CanvasGroup>();
                canvasGroup.blocksRaycasts = false;
                canvasGroup.interactable = false;
                GameObject ghostGrip = new GameObject("grip", typeof(RectTransform));
                ghostGrip.transform.SetParent(ghost.transform, false);
                Widgets.Place(ghostGrip.transform as RectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(2f, 0f), new Vector2(22f, RowH));
                Widgets.GripLines(ghostGrip.transform, GUIManager.Instance.ValheimOrange);
                _ghostIcon = Widgets.Fill("icon", ghost.transform, Color.white, false);
                Widgets.Place(_ghostIcon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(56f, 0f), new Vector2(22f, 22f));
                _ghostIcon.preserveAspect = true;
                // THE GHOST STANDS IN FOR ANY KIND OF ROW, SO IT HAS ALL THREE
                // COLUMNS.
                RowColumns(ghost.transform, out _ghostLabel, out _ghostDist, out _ghostInfo);
                // BOTH START HIDDEN. THE GHOST STAYS OFF UNTIL A ROW IS PICKED UP.
                ghost.gameObject.SetActive(false);
                Root.SetActive(false);
            }

            // ONE SEARCH MODE: A TICK BOX AND ITS LABEL, THE WHOLE OF IT
            // ONE CLICK TARGET.
            private Image SearchMode(Transform parent, float x, string key, bool contents)
            {
                // THE CLICK SETS THE MODE, GOES BACK TO THE TOP AND REPAINTS. THE RETURNED TICK
                // IMAGE LETS THE CALLER MARK WHICH MODE IS ON.
                var pick = Widgets.Fill("mode", parent, new Color(0f, 0f, 0f, 0f), true);
                Widgets.Place(pick.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(ModeW, 28f));
                var b = pick.gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(delegate { _byContents = contents; _top = 0; Paint(); });
                Image box = Widgets.TickBox(pick.transform, 4f, 18f);
                Widgets.Label(pick.transform, new Vector2(30f, 0f), new Vector2(ModeW - 30f, 28f), 14, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft).text = Txt.T(key);
                return box;
            }

            // THE LIST TOP MOVES DOWN 36 WHEN THE ROW IS SHOWN, AND THE BOX
            // GROWS BY THE SAME, SO A TAB WITHOUT A SEARCH FIELD GETS ITS
            // TOP ROW BACK.
            private void LayOut(bool search)
            {
                // WITH THE SEARCH ROW, top IS 122 AND THE BOX 542 TALL, SO THE ROWS SIT AT -122,
                // -152 AND ON TO -452. WITHOUT IT, top IS 86 AND THE BOX 506.
                float top = ListTop + (search ? SearchH : 0f);
                float h = _boxH + (search ? SearchH : 0f);
                _searchRow.SetActive(search);
                _box.sizeDelta = new Vector2(BoxW, h);
                for (int i = 0; i < Rows.Count; i++)
                    (Rows[i].Root.transform as RectTransform).anchoredPosition = new Vector2(Margin, -(top + i * RowStep));
                _track.anchoredPosition = new Vector2(-Margin, -top);
                (_empty.transform as RectTransform).anchoredPosition = new Vector2(Margin, -h + 42f);
            }
        }
    }
}
