/*
 * Builds the customize page for the storage terminal's stand and keeps it in step with the
 * terminal it is open on. BuildCustomize creates the controls once under the settings transform.
 * PaintChoices and PaintItems later clear and refill them from `_terminal`'s wood, top and
 * `Items`. The edit helpers (Nudge, Turn, Resize, Duplicate, DeletePicked) all work on the entry
 * at `_picked`: they read `_terminal.Items`, change it, assign the list back, then repaint so the
 * chips and labels follow. `_picked` is shared by every painter and editor and is pulled back into
 * range on each paint. The book colour lives in a static field, so it survives between openings of
 * the panel.
 */
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Niflheim.Cores;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUAVEVIO
{
    /// <summary>
    /// The storage terminal's panel. This part builds the stand's customize
    /// page and paints its woods, tops and the items placed on the stand.
    /// </summary>
    internal partial class TerminalGui : MonoBehaviour
    {
        private static TerminalGui _instance;

        // --- wiring -------------------------------------------------------
        private StorageTerminal _terminal;     // the terminal we opened
        private GameObject _panel;
        private RectTransform _storageArea;
        private RectTransform _inventoryArea;
        private RectTransform _dragGhost;       // the chip following the pointer
        private Image _dragIcon;
        private TMP_Text _dragCount;
        // --- header -------------------------------------------------------
        private Text _title;
        private InputField _search;
        private const int GridRows = 7;
        private Text _sortBy;                   // what the bag is ordered by
        private RectTransform _sortWay;         // flips for descending
        private static Sprite _arrowUp;
        private Text _chestsLabel;
        private GameObject _chestsButton;
        private Text _capacity;

        // --- the stand's customize page -------------------------------------
        private Text _woodLabel;
        private RectTransform _woodRow;
        private Text _lookHover;
        private Text _lookCount;
        private TerminalGui.Pager _lookPager;
        private RectTransform _lookGrid;
        private InputField _lookSearch;
        private int _lookPage;

        // the book's colour, carried across visits
        private InputField _bookRed;
        private InputField _bookGreen;
        private InputField _bookBlue;
        private InputField _bookHex;
        private Image _bookSwatch;
        private static Color32 _bookColour;
        /// <summary>
        /// Twelve book colours. BuildCustomize lays one clickable tile per entry in a single row,
        /// each 26 wide and placed 30 after the last. The twelfth tile's left edge sits at x = 26 +
        /// 11 × 30 = 356.
        /// </summary>
        private static readonly Color32[] BookSwatches = new[]
        {
            new Color32(155, 152, 139, 255), new Color32(205, 165, 75, 255),
            new Color32(214, 142, 57, 255), new Color32(185, 92, 53, 255),
            new Color32(160, 99, 109, 255), new Color32(186, 109, 137, 255),
            new Color32(158, 95, 149, 255), new Color32(126, 114, 166, 255),
            new Color32(102, 119, 177, 255), new Color32(137, 160, 100, 255),
            new Color32(137, 155, 114, 255), new Color32(147, 154, 122, 255),
        };
        private Text _saveLabel;                 // the name being written
        private Button _saveButton;
        private Button _discardButton;           // Discard
        // --- the slots preview ----------------------------------------------
        private const float ChipSize = 40f;                // one square, edge for edge
        private const float ChipStep = 46f;
        private const int RowHolds = 11;
        private RectTransform _itemsArea;
        private Text _itemsLabel;
        private Text _pickedLabel;
        private GameObject _itemControls;
        private const int ItemsAcross = 8;
        private Text _topSquare;                 // the wood's two tops
        private Text _topRound;
        private Slider _wearSlider;              // the wood's wear
        private Slider _glowSlider;              // the colour's glow
        private Slider _lightSlider;             // how bright the lit label is
        private Dropdown _floatPick;
        private Text _wearLabel;
        private Text _glowLabel;
        private string _previewSaveAs;
        private GameObject _sweepButton;
        private Coroutine _sweep;

        // --- layout ---------------------------------------------------------
        private const int StorageColumns = 16;
        private const int StorageRows = 7;
        private static int InventoryColumns;
        private const float Edge = 62f;
        private const float RefreshSeconds = 0.5f;
        private const float RefreshSoonSeconds = 0.1f;
        private const float CloseDistance = 6f;
        private const float HeaderH = 130f;
        private const float ViewTop = 96f;
        private const float TitleY = -38f;
        private const float SocketY = -36f;
        private const float SocketYLine = -26f;
        private const float SocketScaleLine = 0.7f;
        private const float SocketGap = 12f;
        private const float ReadoutW = 178f;
        private const float ReadoutY = -32f;
        private const float ReadoutYLine = -34f;
        private const float SliderW = 170f;
        private const float SliderScale = 0.7f;
        private const float SliderGap = 14f;
        private const float SliderY = -44f;
        private const float SliderYLine = -46f;
        private const float CapacityX = 240f;
        private const float CapacityY = -40f;
        private const float CapacityRightRoom = 440f;
        private const float SortY = -78f;
        private const float ToolH = 28f;
        private const float SearchW = 220f;
        private const float ToolGap = 24f;
        private const float CaptionRise = 12f;
        private const float SortCaptionW = 48f;
        private const float SortByW = 90f;
        private const float SortWayW = 36f;
        private const float SortWayGap = 6f;
        private const float FilterCaptionW = 54f;
        private const float FilterW = 130f;
        private const float ChestsButtonW = 200f;
        private const float ChestPictureRoom = 30f;
        private const float PagerDrop = 4f;
        private const float GapH = 62f;
        private const float FooterH = 96f;
        private const float FitMargin = 48f;
        private const float HeadingRise = 20f;
        private const float InventoryLabelX = 60f;
        private const float SideButtonW = 150f;
        private const float SideButtonGap = 40f;
        private const float SideButtonDrop = 52f;
        private const float SideButtonStep = 36f;
        private const float LogGap = 44f;
        private const float LogDrop = 10f;

        // --- storage contents ---------------------------------------------
        private Slider _radius;
        private Text _radiusText;
        private QuavevioSlot _coreSlot;
        private Image _light;
        private TerminalGui.Pager _storagePager;
        private Text _noStorage;
        private Button _stashButton;
        private Button _combineButton;
        private Text _status;
        private PickerView _picker;

        private LineView _line;
        private DormantView _dormant;
        private List<PickRow> _pickRows;
        private List<MachineCard> _cards;
        private List<Container> _pool;           // storage chests found so far
        // --- inventory sort and paging ------------------------------------
        private const int SortByName = 0;
        private const int SortByCount = 1;
        private int _filter;
        // --- section paging -----------------------------------------------
        private int _page;               // storage panel page (0-based)
        private int BagRowsShown;
        private const float BagScrollW = 10f;     // the scrollbar column at the bag's right
        private int _bagTop;             // bag index of the first visible row
        private int _bagRows;
        private Scrollbar _bagScroll;

        // --- refresh / safety ---------------------------------------------
        private float _nextRefresh;      // refresh timer
        private bool _quiet;
        private bool _wasAtCap;
        // --- drag and drop chips ------------------------------------------
        private QuavevioSlot _dragFrom;       // the slot being dragged
        private int _dragAmount;         // copies in the chip
        private ItemDrop.ItemData _dragItem;
        private Row _dragRow;
        private bool _dragging;
        private QuavevioSlot _hover;
        // --- the log --------------------------------------------------------
        private Text _logText;
        private const int LogLines = 9;
        private bool _online;

        // --- the peek box and the core's pop-up ------------------------------
        private RectTransform _peek;
        private Text _peekTitle;
        private GameObject _peekOwner;
        private System.Func<Component> _peekSource;
        private const int PeekCols = 8;
        private const int PeekMax = 32;
        private const float PeekCell = 34f;
        private const float PeekGap = 3f;        // space between cells
        private const float PeekPad = 8f;
        private const float PeekHead = 22f;
        private RectTransform _corePop;
        private Text _corePopTitle;
        private Text _corePopLine;

        // --- the wake -------------------------------------------------------
        private float _wakeTime;
        private bool _waking;
        private const float WakeSpeed = 13f;
        private const float WakeTail = 4.5f;
        private Color _wakeColour;

        // --- the split box: send part of a stack somewhere ------------------
        private SplitDialog _vsplit;
        private GameObject _split;
        private Slider _splitSlider;
        private Text _splitTitle;
        private Text _splitAmount;
        private QuavevioSlot _splitFrom;
        private Row _splitRow;
        private ItemDrop.ItemData _splitItem;

        // --- the pad, while one is used -------------------------------------
        private VeltaVex.Pad _pad;
        private bool _wordedForPad;
        private bool _blocked;

        private static bool _quitting;
        private static int _closedFrame;
        /// <summary>
        /// Looks up the non-public instance field "_panel" on SplitDialog by reflection, once per
        /// type. GetField returns null if no such field exists.
        /// </summary>
        private static readonly FieldInfo SplitPanel =
            typeof(SplitDialog).GetField("_panel",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private const float PagerArrowW = 36f;
        private const float PagerLabelW = 110f;
        private const float PagerH = 24f;
        /// <summary>
        /// Seven layer names held in a HashSet, so checking whether a name is one of them is a
        /// single lookup.
        /// </summary>
        private static readonly HashSet<string> Layers = new HashSet<string>
            { "settings", "picker", "tips", "reading", "confirm", "split", "quavevio_split" };
        private int _dumpIn;
        private string _dumpWhy;

        // --- the stand's preview picture ------------------------------------
        private RawImage _previewImage;
        private Camera _previewCam;
        private RenderTexture _previewPicture;
        private float _previewTurn;
        private const float PanReach = 3f;
        private Vector3 _previewPan;
        private bool _previewPanning;
        private bool _previewHeld;
        private Vector3 _previewMouse;

        private const int Strikes = 3;
        private const float Knockback = 180f;
        private const float SoftLandingTime = 6f;
        private static float _softLandingUntil;
        private static int _refused;
        private static bool _readDue;
        private GameObject _reading;
        private Text _readingQuestion;
        private RectTransform _readingEdge;
        private RectTransform _readingLines;
        private Button _readingNoButton;
        private Button _readingYesButton;
        private const float ReadingW = 640f;
        private static readonly Color ReadCheckGrey = new Color(0.55f, 0.55f, 0.55f, 1f);
        private static readonly Color RuneInk = new Color(0.04f, 0.05f, 0.09f, 1f);
        private const float ReadFade = 2.5f;
        private const float ReadTop = -56f;
        private const float ReadCheckH = 30f;
        private int _readAt;
        /// <summary>
        /// Static, so every TerminalGui shares the textures cached under each string key, and they
        /// outlive a single panel.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> RuneCache =
            new System.Collections.Generic.Dictionary<string, Texture2D>();
        // --- settings ---
        private GameObject _settings;            // main settings page
        private GameObject _settingsButton;
        private Text _tipsToggle;
        private GameObject _confirm;
        private Button _confirmKeep;
        private GameObject _mainBox;              // main page art
        private GameObject _customBox;            // customize page art
        private Text _lightLabel;                 // lit label brightness readout
        private bool _introOnClose;
        // --- item tips --------------------------------------------------------
        private const float TipDelay = 0.5f;        // hover before the text comes up
        internal static GameObject TipPrefab;
        private QuavevioSlot _tipSlot;
        private float _tipDue;
        private GameObject _itemTipBox;
        private TMP_Text _itemTipTopic;
        private TMP_Text _itemTipText;
        private static readonly Vector3[] TipCorners = new Vector3[4];
        // --- the intro's pages ---------------------------------------------
        private const string IntroDormant = "dormant";
        private const string IntroStorage = "storage";
        private const string IntroLine = "line";
        private const string WrongCore = "wrongcore";
        private const string SeenKey = "quavevio_tutorials_seen";
        private const float TipW = 400f;
        private GameObject _tips;
        private RectTransform _tipBox;
        private Text _tipTitle;
        private Text _tipText;
        private Text _tipNext;
        private List<Lesson> _tipRun;       // the lessons wanted, one card each
        private int _tipAt;
        private string _tipId;
        private string _tipWanted;

        /// <summary>
        /// True while any of the four book colour fields (R, G, B or hex) has keyboard focus. Each
        /// field is null-checked, so this is false before BuildCustomize has created them.
        /// </summary>
        private bool TypingColour => (_bookRed != null && _bookRed.isFocused)
            || (_bookGreen != null && _bookGreen.isFocused)
            || (_bookBlue != null && _bookBlue.isFocused)
            || (_bookHex != null && _bookHex.isFocused);

        // --- build the customize page ----------------------------------------
        private void BuildCustomize(Transform settings)
        {
            // Creates every control on the customize page inside a 946 × 838 dialog under the
            // settings transform, anchoring each at the top-left with y growing downward. The
            // painters depend on this having run: PaintChoices returns at once while `_woodRow` is
            // null.
            var b = Widgets.Dialog("box", settings, new Vector2(946f, 838f), out Transform box);
            _customBox = b.gameObject;

            var custTitle = Widgets.Label(box, new Vector2(20f, -12f), new Vector2(906f, 26f), 18,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            custTitle.text = Txt.T("quavevio_customize");

            Widgets.MakeButton(box, new Vector2(111f, -68f), 170f,
                Txt.T("quavevio_back_to_settings"), ShowSettingsMain);

            // Each side label sits 11 above its slider: wear at −47 over −58, glow at −69 over
            // −80.
            _wearLabel = SideLabel(box, -47f);
            _wearSlider = SideSlider(box, -58f, 560f, 3f, WearChanged);
            _glowLabel = SideLabel(box, -69f);
            _glowSlider = SideSlider(box, -80f, 560f, 2f, GlowChanged);

            _woodLabel = Widgets.Label(box, new Vector2(26f, -94f), new Vector2(508f, 22f), 15,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            // Rich text is on because PaintChoices writes a <color> tag after the word for the
            // stand.
            _woodLabel.supportRichText = true;
            // The square button calls SetTop(1) and the round one SetTop(2). Their label Texts are
            // kept so PaintChoices can recolour the pair when the top changes.
            _topSquare = Widgets.LabelOf(Widgets.MakeButton(box, new Vector2(384f, -105f), 96f,
                Txt.T("quavevio_top_square"), () => SetTop(1)));
            _topRound = Widgets.LabelOf(Widgets.MakeButton(box, new Vector2(486f, -105f), 96f,
                Txt.T("quavevio_top_round"), () => SetTop(2)));
            // The wood chips' container, which PaintChoices empties and refills on every paint.
            _woodRow = ChipRow(box, -120f, 508f);

            Widgets.Label(box, new Vector2(26f, -170f), new Vector2(508f, 22f), 15,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft).text = Txt.T("quavevio_book");
            Widgets.Label(box, new Vector2(256f, -170f), new Vector2(120f, 22f), 15,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleRight).text = Txt.T("quavevio_core_float");
            // Core float: what the core does while it stands on the stand
            var floatPick = GUIManager.Instance.CreateDropDown(box, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(459f, -181f), 14, 150f, 24f);
            // The option index is cast straight to CoreFloatStyle. The option order tumble, spin,
            // hover, still must therefore match the enum's value order 0 to 3, or the wrong style
            // is stored.
            _floatPick = floatPick.GetComponent<Dropdown>();
            _floatPick.AddOptions(new List<string> { Txt.T("quavevio_float_tumble"),
                Txt.T("quavevio_float_spin"), Txt.T("quavevio_float_hover"), Txt.T("quavevio_float_still") });
            _floatPick.onValueChanged.AddListener((int v) =>
            {
                // A pick made while no terminal is open is dropped, not stored.
                if (_terminal != null) _terminal.Float = (CoreFloatStyle)v;
            });
            for (int i = 0; i < BookSwatches.Length; i++)
            {
                // the book's palette as tiles; a click picks the colour
                var colour = BookSwatches[i];
                var tile = Widgets.Fill("swatch" + i, box, Widgets.Dim, true);
                Widgets.Place(tile.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(26f + i * 30f, -196f), new Vector2(26f, 26f));
                var inner = Widgets.Fill("colour", tile.transform, colour, false);
                // The coloured fill is stretched with an inset of 2, so the dim tile beneath shows
                // as a thin frame around it.
                Widgets.Stretch(inner.rectTransform, 2);
                var pick = tile.gameObject.AddComponent<Button>();
                // With no transition, the button never tints the tile, so the swatch always shows
                // its true colour.
                pick.transition = Selectable.Transition.None;
                pick.onClick.AddListener(() =>
                {
                    // A tile click sets the book colour with a null second argument, then
                    // recolours the picked item.
                    SetBook(colour, null);
                    RecolourPicked();
                });
            }

            // rgb and hex, each typed and each writing the others
            _bookRed = ColourField(box, "R", 26f, -244f, 48f, 3, InputField.ContentType.IntegerNumber);
            _bookGreen = ColourField(box, "G", 100f, -244f, 48f, 3, InputField.ContentType.IntegerNumber);
            _bookBlue = ColourField(box, "B", 174f, -244f, 48f, 3, InputField.ContentType.IntegerNumber);
            _bookHex = ColourField(box, "#", 252f, -244f, 86f, 7, InputField.ContentType.Standard);
            // Each channel field passes itself to the shared handler so it knows which channel was
            // typed. The hex field has its own handler.
            _bookRed.onValueChanged.AddListener(_ => TypedChannel(_bookRed));
            _bookGreen.onValueChanged.AddListener(_ => TypedChannel(_bookGreen));
            _bookBlue.onValueChanged.AddListener(_ => TypedChannel(_bookBlue));
            _bookHex.onValueChanged.AddListener(_ => TypedHex());
            _bookSwatch = Widgets.Fill("swatch", box, Color.black, false);
            Widgets.Place(_bookSwatch.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(374f, -230f), new Vector2(28f, 28f));
            Widgets.MakeButton(box, new Vector2(478f, -244f), 96f,
                Txt.T("quavevio_add_book"), AddBook);

            Widgets.Label(box, new Vector2(26f, -278f), new Vector2(200f, 22f), 15,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft).text = Txt.T("quavevio_add_to_stand");
            _lookCount = Widgets.Label(box, new Vector2(226f, -278f), new Vector2(308f, 22f), 13,
                Widgets.Dim, TextAnchor.MiddleRight);

            var lookSearch = GUIManager.Instance.CreateInputField(box, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(280f, -318f), InputField.ContentType.Standard,
                Txt.T("quavevio_look_search"), 15, 508f, 30f);
            _lookSearch = lookSearch.GetComponent<InputField>();
            // A new search resets the catalogue to its first page before repainting, so a shorter
            // filtered list never opens on a page past its end.
            _lookSearch.onValueChanged.AddListener(_ => { _lookPage = 0; PaintCatalogue(); });
            _lookHover = Widgets.Label(box, new Vector2(26f, -338f), new Vector2(508f, 20f), 13,
                GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            // A bare 508 × 322 RectTransform that PaintCatalogue fills. It is placed just below
            // the hover line.
            var lookGridObj = new GameObject("grid", typeof(RectTransform));
            lookGridObj.transform.SetParent(box, false);
            _lookGrid = (RectTransform)lookGridObj.transform;
            Widgets.Place(_lookGrid, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(26f, -362f), new Vector2(508f, 322f));
            // The pager's step is handed straight to TurnPage.
            _lookPager = MakePager(box, new Vector2(0, 1), new Vector2(280f, -690f),
                (int step) => TurnPage(step));

            Widgets.MakeButton(box, new Vector2(180f, -804f), 120f,
                Txt.T("quavevio_button_done"), AskToCloseSettings);

            var viewObj = Widgets.Fill("view", box, Widgets.Dim, false);
            Widgets.Place(viewObj.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(560f, -60f), new Vector2(360f, 360f));
            var picture = new GameObject("picture", typeof(RectTransform), typeof(RawImage));
            picture.transform.SetParent(viewObj.transform, false);
            Widgets.Stretch((RectTransform)picture.transform, 2);
            _previewImage = picture.GetComponent<RawImage>();
            _previewImage.color = Color.white;
            // With raycastTarget on, pointer events land on the preview picture and not on
            // whatever lies behind it.
            _previewImage.raycastTarget = true;
            picture.AddComponent<QuavevioDragSink>();      // holding something + letting go here sets it down
            b.gameObject.AddComponent<QuavevioDragSink>();

            BuildItemControls(box, 560f, -430f, 360f);

            _sweepButton = Widgets.MakeButton(box, new Vector2(380f, -804f), 170f,
                Txt.T("quavevio_try_every_choice"), StartSweep).gameObject;
        }

        // the woods the player knows and the terminal can take, the tops, then
        // the book, the catalogue and the items on the stand
        private void PaintChoices()
        {
            // Redraws the whole page from the terminal: the wood chips, the two top buttons, the
            // wood label, the book colour, the catalogue and the stand's items. With no terminal
            // or before BuildCustomize it draws nothing.
            if (_terminal == null || _woodRow == null) return;
            Player player = Player.m_localPlayer;
            // Every old chip is destroyed before new ones are made, so repeated paints don't stack
            // duplicates.
            foreach (Transform child in _woodRow)
                Destroy(child.gameObject);

            int wood = _terminal.Wood;
            int shown = 0;
            // A wood is shown only if the terminal's stand can take it and the local player knows
            // its item. `shown` counts only the woods drawn, so hidden ones leave no gap. For
            // example, with woods 1 and 2 hidden, wood 3 takes chip position 1.
            for (int i = 0; i < Stand.Woods.Length; i++)
            {
                if (!Stand.HasWood(_terminal.transform, i) || !Stand.Knows(player, Stand.Woods[i].Item))
                    continue;
                // A per-iteration copy of `i`, so each chip's click sets its own wood.
                int pick = i;
                ItemDrop.ItemData item = Stand.ItemOf(Stand.Woods[i].Item);
                // Passes the total number of woods as the row's width. The icon is null when
                // Stand.ItemOf finds no item.
                Chip(_woodRow, shown++, Stand.Woods.Length, item != null ? item.GetIcon() : null,
                    Stand.WoodShown(i), i == wood, () =>
                    {
                        _terminal.Wood = pick;
                        // A wood click stores the choice, asks for a preview saved under "Stand-"
                        // plus the wood's name, then repaints the settings.
                        WantPreviewSaved("Stand-" + Stand.Woods[pick].Name);
                        PaintSettings();
                    }, null, null, null);
            }

            // The two buttons always take opposite colours: when RoundTop says the top is round,
            // the square button turns orange and the round one white, and the other way round
            // otherwise.
            bool round = Stand.RoundTop(wood, _terminal.Top);
            if (_topSquare != null)
                _topSquare.color = round ? GUIManager.Instance.ValheimOrange : Color.white;
            if (_topRound != null)
                _topRound.color = round ? Color.white : GUIManager.Instance.ValheimOrange;

            // A wood index outside Stand.Woods, such as −1, gives an empty name, not an
            // out-of-range read.
            string woodName = wood >= 0 && wood < Stand.Woods.Length ? Stand.WoodShown(wood) : "";
            _woodLabel.text = Txt.T("quavevio_stand") + "   <color=#d9c9a3>" + woodName + "</color>";
            // Refills the colour fields and swatch from the static `_bookColour`, so a colour
            // picked on an earlier visit shows again.
            SetBook(_bookColour, null);
            PaintCatalogue();
            PaintItems();
        }

        // the items on the stand, holders edged in blue
        private void PaintItems()
        {
            // Rebuilds one chip per placed item, up to 24, eight to a row. It then refreshes the
            // save line, the item count label and the picked-item controls.
            if (_itemsArea == null || _terminal == null) return;
            foreach (Transform child in _itemsArea)
                Destroy(child.gameObject);

            List<Stand.Placed> items = _terminal.Items;
            // Pulls a stale pick back inside the list. After deletions `_picked` may point past
            // the end, and an empty list leaves it at −1.
            if (_picked >= items.Count) _picked = items.Count - 1;
            for (int i = 0; i < items.Count && i < 24; i++)
            {
                int pick = i;
                // Holders, for which Stand.Stays is true, get a blue edge and a dark blue well.
                // Every other item gets the usual box colours.
                bool stays = Stand.Stays(items[i]);
                Chip(_itemsArea, i, ItemsAcross, Stand.IconOf(items[i]), Stand.NameOf(items[i]), i == _picked, () =>
                    {
                        // Clicking a chip picks it and repaints, which moves the highlight and
                        // shows that item's controls.
                        _picked = pick;
                        PaintItems();
                    }, null,
                    stays ? new Color(0.42f, 0.62f, 0.85f) : Widgets.BoxEdge,
                    stays ? new Color(0.07f, 0.11f, 0.17f) : Widgets.BoxWell);
            }
            PaintSave();

            // Shows the item count, and adds the hint text only when the stand is empty.
            _itemsLabel.text = Txt.T("quavevio_on_the_stand") + "   <color=#9e9178>" + items.Count
                + (items.Count == 0 ? "   " + Txt.T("quavevio_on_the_stand_hint") : "") + "</color>";
            // The item controls and the picked label appear only when `_picked` names a real
            // entry. A pick of −1 hides them.
            bool picked = _picked >= 0 && _picked < items.Count;
            _itemControls.SetActive(picked);
            _pickedLabel.text = picked
                ? Stand.NameOf(items[_picked]) + "   <color=#9e9178>" + Txt.T("quavevio_hold_shift") + "</color>"
                : "";
        }

        /// <summary>
        /// Appends a new placed item from a slot and a catalogue choice, unless the stand already
        /// holds 24. The new item becomes the picked one, and a preview is requested under "add-"
        /// plus the choice's id.
        /// </summary>
        private void AddItem(Stand.Slot slot, Stand.Choice choice)
        {
            if (_terminal == null) return;
            List<Stand.Placed> items = _terminal.Items;
            // At 24 items, the limit PaintItems also draws, the add is refused with a note and
            // nothing changes.
            if (items.Count >= 24)
            {
                Note(Txt.T("quavevio_stand_full"), false);
                return;
            }
            items.Add(new Stand.Placed { Slot = slot.Key, Id = choice.Id });
            _picked = items.Count - 1;
            // The changed list is assigned back to the terminal before repainting, as every edit
            // here does.
            _terminal.Items = items;
            WantPreviewSaved("add-" + choice.Id);
            PaintItems();
        }

        /// <summary>
        /// Applies one change to the picked item, assigns the list back to the terminal and
        /// repaints. It does nothing with no terminal or with no valid pick, so callers need not
        /// check either.
        /// </summary>
        private void EditPicked(System.Action<Stand.Placed> change)
        {
            if (_terminal == null) return;
            List<Stand.Placed> items = _terminal.Items;
            if (_picked < 0 || _picked >= items.Count) return;
            change(items[_picked]);
            _terminal.Items = items;
            PaintItems();
        }

        /// <summary>
        /// Holding either Shift key, or the pad's alt button, switches every edit to its coarse
        /// step.
        /// </summary>
        private static bool ShiftHeld =>
            Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || VeltaVex.Pad.AltHeld;

        /// <summary>
        /// Moves the picked item by 0.02 per unit, or 0.1 with Shift, and keeps it within 1.5 of
        /// its base spot. For example, a Moved of (1.49, 0, 0) nudged left by 1 becomes 1.51 long
        /// and is clamped back to 1.5.
        /// </summary>
        private void Nudge(float left, float front, float up)
        {
            float step = ShiftHeld ? 0.1f : 0.02f;
            // The arguments map as left to x, up to y and front to z, so the Vector3 order differs
            // from the parameter order.
            EditPicked(p => p.Moved = Vector3.ClampMagnitude(p.Moved + new Vector3(left, up, front) * step, 1.5f));
        }

        /// <summary>
        /// Adds to the picked item's turn on each axis 10 per unit, or 45 with Shift. The turn is
        /// not clamped.
        /// </summary>
        private void Turn(float x, float y, float z)
        {
            float step = ShiftHeld ? 45f : 10f;
            EditPicked(p => p.Turned += new Vector3(x, y, z) * step);
        }

        /// <summary>
        /// Multiplies or divides the picked item's size by 1.1, or 1.5 with Shift, clamped to
        /// 0.2–4. For example, 3 × 1.5 = 4.5 is stored as 4, and 0.25 ÷ 1.5 ≈ 0.17 is stored as
        /// 0.2.
        /// </summary>
        private void Resize(bool bigger)
        {
            float by = ShiftHeld ? 1.5f : 1.1f;
            EditPicked(p => p.Size = Mathf.Clamp(bigger ? p.Size * by : p.Size / by, 0.2f, 4f));
        }

        /// <summary>
        /// Copies the picked item into a new entry that becomes the pick. Holders are refused
        /// first, and a full stand of 24 next, each with its own note.
        /// </summary>
        private void Duplicate()
        {
            if (_terminal == null) return;
            List<Stand.Placed> items = _terminal.Items;
            if (_picked < 0 || _picked >= items.Count) return;
            if (Stand.Stays(items[_picked]))
            {
                Note(Txt.T("quavevio_holder_one"), false);
                return;
            }
            if (items.Count >= 24)
            {
                Note(Txt.T("quavevio_stand_full"), false);
                return;
            }
            Stand.Placed copy = items[_picked].Copy();
            // The copy is shifted 0.06 along x, within the same 1.5 limit as Nudge, so it does not
            // sit exactly on the original.
            copy.Moved = Vector3.ClampMagnitude(copy.Moved + new Vector3(0.06f, 0f, 0f), 1.5f);
            items.Add(copy);
            _picked = items.Count - 1;
            _terminal.Items = items;
            PaintItems();
        }

        /// <summary>
        /// Removes the picked item, unless it is a holder, which must stay on the stand.
        /// </summary>
        private void DeletePicked()
        {
            if (_terminal == null) return;
            List<Stand.Placed> items = _terminal.Items;
            if (_picked < 0 || _picked >= items.Count) return;
            if (Stand.Stays(items[_picked]))
            {
                Note(Txt.T("quavevio_holder_stays"), false);
                return;
            }
            items.RemoveAt(_picked);
            // The pick stays at the same index, or moves to the new last item. Deleting the only
            // item leaves −1, which hides the controls on the next paint.
            _picked = Mathf.Min(_picked, items.Count - 1);
            _terminal.Items = items;
            PaintItems();
        }
    }
}
