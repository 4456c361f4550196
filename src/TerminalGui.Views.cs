/*
 * Builds and drives two panels of the terminal window and the pager they share. DormantView shows
 * a ladder of core tiers for a placed, idle core. Paint lays out the visible rungs and gives each
 * either a recipe or an unlock hint. Hover and the Show methods open a popup above a rung, Animate
 * plays the refusal fade and the pedestal pulse, and MakeCore crafts the chosen core once the
 * station, unlock, ingredient and room checks pass. LineView sets a supply chest grid and an
 * output chest grid around a column of machine cards; Read gathers chests, rows and machines from
 * a terminal, and Paint prunes gone objects, pages everything and paints each card. Both views
 * call back into the owning TerminalGui through _w for refreshes, notes and hover panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Niflheim.Cores;

namespace QUAVEVIO
{
    internal partial class TerminalGui : MonoBehaviour
    {
        // ============================================================
        // A core placed and not yet working -- asks for the right one.
        // ============================================================

        private sealed partial class DormantView
        {
            /// <summary>
            /// Fetched once through GameCode.Method for Player's HaveRequirementItems; MakeCore
            /// treats a null delegate the same as missing ingredients, so crafting is refused
            /// rather than failing.
            /// </summary>
            private static readonly Func<Player, Recipe, bool, int, int, bool> HaveItems
                = GameCode.Method<Func<Player, Recipe, bool, int, int, bool>>(typeof(Player), "HaveRequirementItems");

            /// <summary>
            /// Works in two passes: the first decides which tiers have an item prefab and hides the
            /// rest, the second centres and fills only the visible rungs. Ladder index i stands for
            /// tier i + 1, so Ladder[0] is tier 1.
            /// </summary>
            public void Paint()
            {
                if (Player.m_localPlayer == null || Ladder.Count == 0) return;
                // shown holds the Ladder indices of visible rungs and prefabs the matching item
                // data at the same position k, so prefabs[k] pairs with shown[k], not with
                // Ladder[k].
                var shown = new List<int>();
                var prefabs = new List<ItemDrop.ItemData>();
                for (int i = 0; i < Ladder.Count; i++)
                {
                    var prefab = ItemOf(CoreInfo.ToPrefab((CoreTier)(i + 1)));
                    bool live = prefab != null;
                    Ladder[i].gameObject.SetActive(live);
                    LadderText[i].gameObject.SetActive(live);
                    if (live) { shown.Add(i); prefabs.Add(prefab); }
                    else _recipes[i] = null;
                }
                for (int k = 0; k < shown.Count; k++)
                {
                    int i = shown[k];
                    var tier = (CoreTier)(i + 1);
                    var slot = Ladder[i];
                    // Centres the visible rungs on x = 0: with three shown, k = 0, 1, 2 gives
                    // offsets -1, 0, +1 times LadderStep; with four it gives -1.5, -0.5, 0.5, 1.5;
                    // a single rung sits at 0.
                    float x = (k - (shown.Count - 1) * 0.5f) * LadderStep;
                    ((RectTransform)slot.transform).anchoredPosition = new Vector2(x, LadderY);
                    ((RectTransform)LadderText[i].transform).anchoredPosition = new Vector2(x, LadderTextY);

                    // A locked rung shows an empty slot and keeps its unlock words as the hint. An
                    // unlocked rung shows its item at 40% alpha, clears the hint and takes its
                    // recipe from ObjectDB when one exists, so Hover offers the recipe for
                    // unlocked rungs and the hint for locked ones.
                    bool unlocked = CoreUnlock.Has(tier);
                    ShowItem(slot, unlocked ? prefabs[k] : null);
                    if (unlocked && slot.Icon != null)
                        slot.Icon.color = new Color(1f, 1f, 1f, 0.4f);
                    _hints[i] = unlocked ? null : CoreUnlock.Words(tier);
                    _recipes[i] = unlocked && ObjectDB.instance != null
                        ? ObjectDB.instance.GetRecipe(prefabs[k]) : null;
                    // The label under each rung comes from Tiers.Cap for that tier, formatted
                    // through the quavevio_metres text.
                    LadderText[i].text = Txt.T("quavevio_metres", Tiers.Cap(tier));
                    slot.Background.color = slot.Idle;
                }
                // If a recipe popup was open, it is rebuilt for the same rung so its held counts
                // follow the repaint.
                if (_recipeFor >= 0) ShowRecipe(_recipeFor);
                // The caption only appears when more than one rung is visible.
                if (_caption != null) _caption.gameObject.SetActive(shown.Count > 1);
            }

            /// <summary>
            /// lit runs from 0 to 1 and blends only the Tiers.TooWeak part from Dim to Amber; the
            /// translated caption after it keeps the label's own colour.
            /// </summary>
            public void PaintCaption(float lit)
            {
                if (_caption == null) return;
                var hex = ColorUtility.ToHtmlStringRGB(Color.Lerp(Widgets.Dim, Widgets.Amber, lit));
                _caption.text = "<color=#" + hex + ">" + Tiers.TooWeak + "</color>  " + Txt.T("quavevio_ladder_caption");
            }

            /// <summary>
            /// Reapplies the translated texts after a language change and leaves the caption in its
            /// dim state.
            /// </summary>
            public void Reword()
            {
                if (_placeLine != null) _placeLine.text = Txt.T("quavevio_dormant_place");
                PaintCaption(0f);
            }

            /// <summary>
            /// A recipe wins over a hint; a rung with neither leaves any open popup as it is. The
            /// rung index is used without a bounds check, so callers pass a valid Ladder index.
            /// </summary>
            public void Hover(int rung)
            {
                if (_recipes[rung] != null) ShowRecipe(rung);
                else if (!string.IsNullOrEmpty(_hints[rung])) ShowHint(rung);
            }

            /// <summary>
            /// Only stamps the start time and flag; the visible fade is played frame by frame in
            /// Animate.
            /// </summary>
            public void Refused()
            {
                _refusedAt = Time.unscaledTime;
                _refusing = true;
            }

            /// <summary>
            /// Meant to run every frame. online stops the pedestal pulse; armed makes it faster,
            /// brighter and larger.
            /// </summary>
            public void Animate(bool online, bool armed)
            {
                if (_refusing)
                {
                    // The fade runs on unscaled time, so it still plays while the game is paused.
                    // The value falls from 1 to 0 over RefuseTime. Halfway through, fade is 0.5 and
                    // each background sits 40% of the way to amber. Reaching 0 restores Idle and
                    // the dim caption, then stops the fade.
                    float fade = Mathf.Clamp01(1f - (Time.unscaledTime - _refusedAt) / RefuseTime);
                    PaintCaption(fade);
                    foreach (var rung in Ladder)
                        if (rung != null && rung.Background != null)
                            rung.Background.color = Color.Lerp(rung.Idle, Widgets.Amber, fade * 0.8f);
                    if (fade <= 0f) _refusing = false;
                }

                // Only the waiting pedestal pulses; online it is steady and quiet.
                if (!online && _glow != null)
                {
                    // pulse swings between 0 and 1. At its peak an armed glow has alpha 0.55 and
                    // scale 1.12, an unarmed one alpha 0.38 and scale 1.05.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (armed ? 7f : 2.2f));
                    _glow.color = new Color(1f, 0.55f, 0.15f, (armed ? 0.25f : 0.08f) + 0.3f * pulse);
                    _glow.rectTransform.localScale = Vector3.one * (1f + (armed ? 0.12f : 0.05f) * pulse);
                    if (_title != null)
                    {
                        // The title fades between half and full opacity with the glow. Once
                        // online, it keeps whatever alpha it had on the last pulsing frame.
                        var c = GUIManager.Instance.ValheimOrange;
                        c.a = 0.5f + 0.5f * pulse;
                        _title.color = c;
                    }
                }
            }

            /// <summary>
            /// Checks run in this order: a recipe for the rung, a crafting station in range at the
            /// required level, the kill unlock, the ingredients, then inventory room. Each failure
            /// speaks a message and returns before anything is consumed.
            /// </summary>
            public void MakeCore(Player player, int rung)
            {
                var recipe = rung >= 0 && rung < _recipes.Length ? _recipes[rung] : null;
                if (recipe == null || recipe.m_item == null) return;

                var station = recipe.m_craftingStation;
                if (station != null)
                {
                    // The station must be both in range of the player and at least the recipe's
                    // minimum level; a lower-level station nearby counts as none.
                    var nearby = CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position);
                    if (nearby == null || nearby.GetLevel() < recipe.m_minStationLevel)
                    {
                        Say(player, Txt.T("quavevio_make_station",
                            Localization.instance.Localize(station.m_name), recipe.m_minStationLevel), false);
                        return;
                    }
                }

                // Belt and braces: a rung that will not appear should not be buildable either.
                var tier = CoreInfo.FromPrefab(recipe.m_item.gameObject.name);
                // The kill requirement is only enforced when unlocking is by kill; otherwise any
                // tier with a recipe can be made.
                if (CoreUnlock.ByKill && !CoreUnlock.Killed(tier))
                {
                    Say(player, Txt.T("quavevio_make_unearned"), false);
                    return;
                }

                if (HaveItems == null || !HaveItems(player, recipe, false, 1, 1))
                {
                    Say(player, Txt.T("quavevio_make_missing"), false);
                    return;
                }

                var inv = player.GetInventory();
                // Room is checked before ConsumeResources so that a full inventory never eats the
                // ingredients.
                if (!inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
                {
                    Say(player, Txt.T("quavevio_say_no_room"), false);
                    return;
                }
                // Ingredients are taken first and the core is added afterwards with quality 1,
                // variant 0 and the player recorded as crafter.
                player.ConsumeResources(recipe.m_resources, 1);
                inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0,
                    player.GetPlayerID(), player.GetPlayerName());
                Say(player, Txt.T("quavevio_make_done",
                    Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name)), true);
                // The owner refreshes so that ingredient counts and the ladder reflect the used
                // materials.
                _w.Refresh();
            }

            /// <summary>
            /// Hides every hover panel when there is no popup, player or recipe, or when no
            /// ingredient could be painted. Otherwise it records _recipeFor so that Paint can
            /// rebuild the popup later.
            /// </summary>
            public void ShowRecipe(int rung)
            {
                var player = Player.m_localPlayer;
                var recipe = rung >= 0 && rung < _recipes.Length ? _recipes[rung] : null;
                if (_recipePop == null || player == null || recipe == null)
                {
                    _w.HideHoverPanels();
                    return;
                }
                int shown = PaintIngredients(_recipeSlots, recipe, player);
                if (shown == 0) { _w.HideHoverPanels(); return; }
                // Width covers 20 of padding plus 56px per slot and a 4px gap between slots. For 3
                // ingredients that is 20 + 168 + 8. Height is fixed at 76.
                _recipePop.sizeDelta = new Vector2(20f + shown * 56f + (shown - 1) * 4f, 76f);
                // Positioning comes after sizing because AboveRung reads the popup's new height.
                AboveRung(_recipePop, rung);
                _recipeFor = rung;
                // Moving the popup to last sibling draws it above the ladder and the other panels
                // in the same parent.
                _recipePop.SetAsLastSibling();
                _recipePop.gameObject.SetActive(true);
            }

            public void ShowHint(int rung)
            {
                if (_hintPop == null || rung < 0 || rung >= Ladder.Count) return;
                _hintText.text = _hints[rung];
                // Width is whatever one line needs, up to a cap. The pre-pass
                // measures the text's own wrap at the final width.
                float width = Mathf.Min(360f, _hintText.preferredWidth + 28f);
                // Sizing takes two passes. The width is set first so that preferredHeight measures
                // the wrap at the final width. The cap of 360 includes the 28 padding.
                _hintText.rectTransform.sizeDelta = new Vector2(width - 28f, 0f);
                // PeekHead is extra height above the text: the popup gets the full height while
                // the text rect gets the height minus PeekHead.
                float height = _hintText.preferredHeight + PeekHead;
                _hintText.rectTransform.sizeDelta = new Vector2(width - 28f, height - PeekHead);
                _hintPop.sizeDelta = new Vector2(width, height);
                AboveRung(_hintPop, rung);
                _hintPop.SetAsLastSibling();
                _hintPop.gameObject.SetActive(true);
            }

            /// <summary>
            /// Clearing _recipeFor stops the next Paint from reopening a recipe popup the player
            /// has moved away from.
            /// </summary>
            public void HidePops()
            {
                _recipeFor = -1;
                if (_recipePop != null) _recipePop.gameObject.SetActive(false);
                if (_hintPop != null) _hintPop.gameObject.SetActive(false);
            }

            /// <summary>
            /// Centres the popup above the rung's centre: 28 units up, plus half the popup's
            /// height, plus an 8-unit gap, scaled by the rung's lossy scale into world units. For a
            /// 76-high recipe popup at scale 1 that is 28 + 38 + 8 = 74 units.
            /// </summary>
            private void AboveRung(RectTransform pop, int rung)
            {
                var slot = (RectTransform)Ladder[rung].transform;
                float up = (28f + pop.sizeDelta.y * 0.5f + 8f) * slot.lossyScale.y;
                pop.position = slot.TransformPoint(slot.rect.center) + new Vector3(0f, up, 0f);
            }

            // Paints the recipe's ingredients into the given row of 56px slots and
            // returns how many it used.
            private static int PaintIngredients(List<QuavevioSlot> slots, Recipe recipe, Player player)
            {
                // Skips requirements that are null, have no item or ask for zero or less, and
                // stops when the slots run out; unused slots are hidden. The held count is capped
                // at the amount needed, so holding 7 of 3 reads 3/3 in green and holding 1 of 3
                // reads 1/3 in red.
                int shown = 0;
                if (recipe != null && player != null)
                {
                    foreach (var req in recipe.m_resources)
                    {
                        if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                        if (shown >= slots.Count) break;
                        var slot = slots[shown++];
                        slot.gameObject.SetActive(true);
                        ShowItem(slot, req.m_resItem.m_itemData);
                        int have = Mathf.Min(Held(player, req), req.m_amount);
                        if (slot.Count != null)
                            slot.Count.text = (have >= req.m_amount ? "<color=#9fe870>" : "<color=#ff8a70>")
                                              + have + "/" + req.m_amount + "</color>";
                    }
                }
                for (int i = shown; i < slots.Count; i++) slots[i].gameObject.SetActive(false);
                return shown;
            }
            private static int Held(Player player, Piece.Requirement req)
            {
                // Counts across the whole inventory by the item's shared name, so every stack of
                // that item adds up.
                return player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
            }
        }

        // ============================================================
        // The pager under each of the three framed grids. It greys what cannot
        // be turned and hides until the grid holds more than one page.
        // ============================================================

        private sealed class Pager
        {
            /// <summary>
            /// Root carries the whole pager and is hidden when there is only one page.
            /// </summary>
            public GameObject Root;
            public Button Back;
            public Button Next;
            public Text BackText;
            public Text NextText;
            public Text Label;

            /// <summary>
            /// page is zero-based and the label one-based, so page 0 of 3 reads as the first of
            /// three. Back greys out on the first page and Next on the last. With one page or none
            /// the pager hides and its texts are left untouched.
            /// </summary>
            public void Show(int page, int pages)
            {
                Root.SetActive(pages > 1);
                if (pages <= 1) return;
                Label.text = Txt.T("quavevio_page_n_of_m", page + 1, pages);
                Back.interactable = page > 0;
                Next.interactable = page < pages - 1;
                Reword();
            }

            /// <summary>
            /// With a gamepad active, the buttons show the shoulder-button names from VeltaVex.Pad;
            /// otherwise they show plain arrows.
            /// </summary>
            public void Reword()
            {
                bool on = VeltaVex.Pad.Active;
                BackText.text = on ? VeltaVex.Pad.Named("%LB%") : "<";
                NextText.text = on ? VeltaVex.Pad.Named("%RB%") : ">";
            }
        }

        // ============================================================
        // Line view: SUPPLIES -> MACHINES -> OUTPUT
        // ============================================================

        private class Spot { public string Name; public Transform At; public Transform Layer; public Rect Box; }

        private sealed partial class LineView
        {
            /// <summary>
            /// Each chest grid shows Cols × Rows = 28 rows per page, and the machine column shows
            /// seven cards per page.
            /// </summary>
            public const int Cols = 4;
            public const int Rows = 7;
            public const int CardsVisible = 7;
            private const float GridTop = 34f;
            private const float CardH = 54f;
            private const float CardStep = 60f;
            private const float PipeLen = 30f;
            private const float CardLeft = 134f;
            private const float CardRight = 98f;
            private const float RunSeconds = 0.55f;

            private readonly TerminalGui _w;
            public readonly RectTransform Root;
            public readonly List<QuavevioSlot> SupplySlots = new List<QuavevioSlot>();
            public readonly List<QuavevioSlot> OutputSlots = new List<QuavevioSlot>();
            public readonly List<MachineCard> Cards = new List<MachineCard>();
            public readonly Text SupplyHead;
            public readonly Text OutputHead;
            public readonly Text MachineHead;
            public readonly Text NoMachines;
            /// <summary>
            /// Replaced by Read and sorted there; the grids page through these lists by index.
            /// </summary>
            public List<Row> SupplyRows = new List<Row>();
            public List<Row> OutputRows = new List<Row>();
            public int MachineCount => _machines.Count;
            private List<Container> _inputs = new List<Container>();
            private List<Container> _outputs = new List<Container>();
            private List<Machine> _machines = new List<Machine>();
            private readonly Text _noSupply;
            private readonly Text _noOutput;
            private readonly Pager _supplyPager;
            private readonly Pager _machinePager;
            private readonly Pager _outputPager;
            /// <summary>
            /// The pager callbacks and Scroll change these freely; Paint clamps MachinePage
            /// directly and the two pool pages through PaintPool's ref argument.
            /// </summary>
            public int SupplyPage;
            public int OutputPage;
            public int MachinePage;

            /// <summary>
            /// Builds a 960 × 454 panel with three headed columns. Each column has a choose button
            /// that opens the picker: 1 for supplies, 0 for machines, 2 for output. It also adds
            /// the pagers, both 28-slot grids, seven machine cards and the three empty-state
            /// messages, then starts hidden.
            /// </summary>
            public LineView(TerminalGui owner, Transform t)
            {
                _w = owner;
                float width = 960f;
                float height = 454f;
                var go = new GameObject(IntroLine, typeof(RectTransform));
                go.transform.SetParent(t, false);
                Root = (RectTransform)go.transform;
                Widgets.Place(Root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -ViewTop), new Vector2(width, height));
                Widgets.Inset(Root);

                var bold = GUIManager.Instance.AveriaSerifBold;
                var orange = GUIManager.Instance.ValheimOrange;
                float capX = 240f;
                // With width 960 and capX 240, midCentre is 360, the distance from the panel
                // centre to the middle of a side column, and midLeft is 270.
                float midCentre = width * 0.5f - capX * 0.5f;
                float midLeft = capX + 30f;
                SupplyHead = Widgets.Label(Root, new Vector2(2f, -2f), new Vector2(112f, 24f), 14, orange);
                SupplyHead.text = Txt.T("quavevio_supplies");
                Widgets.MakeButton(Root, new Vector2(capX - 62f, -14f), 120f, Txt.T("quavevio_button_choose_chests"),
                    () => _w.OpenPicker(1));
                MachineHead = Widgets.Label(Root, new Vector2(midLeft + 2f, -2f), new Vector2(200f, 24f), 14, orange);
                MachineHead.text = Txt.T("quavevio_machines");
                Widgets.MakeButton(Root, new Vector2(width - midLeft - 72f, -14f), 140f, Txt.T("quavevio_button_choose_machines"),
                    () => _w.OpenPicker(0));
                OutputHead = Widgets.Label(Root, new Vector2(width - capX + 2f, -2f), new Vector2(112f, 24f), 14, orange);
                OutputHead.text = Txt.T("quavevio_output");
                Widgets.MakeButton(Root, new Vector2(width - 62f, -14f), 120f, Txt.T("quavevio_button_choose_chests"),
                    () => _w.OpenPicker(2));

                // The pagers sit 458 below the top anchor, 4 units past the panel's 454 height.
                const float PagerY = -458f;
                _supplyPager = _w.MakePager(Root, new Vector2(0f, 1f), new Vector2(capX * 0.5f, PagerY),
                    step => { SupplyPage += step; Paint(); });
                _machinePager = _w.MakePager(Root, new Vector2(0.5f, 1f), new Vector2(0f, PagerY),
                    step => { MachinePage += step; Paint(); });
                _outputPager = _w.MakePager(Root, new Vector2(1f, 1f), new Vector2(-capX * 0.5f, PagerY),
                    step => { OutputPage += step; Paint(); });

                var supplyArea = Widgets.Area(Root, -GridTop, Cols, Rows);
                for (int i = 0; i < Cols * Rows; i++)
                    SupplySlots.Add(Widgets.MakeSlot(_w, supplyArea, SlotKind.Supply, i));
                var outputArea = Widgets.Area(Root, -GridTop, Cols, Rows, 1f);
                for (int i = 0; i < Cols * Rows; i++)
                    OutputSlots.Add(Widgets.MakeSlot(_w, outputArea, SlotKind.Output, i));

                // Seven cards between the grids.
                float cardWidth = width - capX * 2f - 60f;
                for (int i = 0; i < CardsVisible; i++)
                    Cards.Add(MakeCard(Root, cardWidth, -GridTop - i * CardStep));
                _noSupply = Widgets.Words(Txt.T("quavevio_line_no_supply"), Root,
                    new Vector2(-midCentre, 20f), bold, 13, Widgets.Dim, 60f, capX - 16f);
                NoMachines = Widgets.Words(Txt.T("quavevio_line_no_machines"), Root,
                    new Vector2(0f, 20f), bold, 14, Widgets.Dim, 44f, 320f);
                _noOutput = Widgets.Words(Txt.T("quavevio_line_no_output"), Root,
                    new Vector2(midCentre, 20f), bold, 13, Widgets.Dim, 44f, capX - 16f);
                Root.gameObject.SetActive(false);
            }

            /// <summary>
            /// Paint only prunes and draws, so Read has to run first to fill the chest lists, rows
            /// and machines. Rows are sorted by Total, highest first.
            /// </summary>
            public void Read(StorageTerminal terminal)
            {
                _inputs = Line.Chests(terminal, LineMark.Input);
                _outputs = Line.Chests(terminal, LineMark.Output);
                SupplyRows = Indexer.Build(_inputs);
                OutputRows = Indexer.Build(_outputs);
                // Most-stocked first.
                SupplyRows.Sort((a, b) => b.Total.CompareTo(a.Total));
                OutputRows.Sort((a, b) => b.Total.CompareTo(a.Total));
                _machines = Machine.OnLine(terminal);
            }

            public List<Row> RowsOf(SlotKind kind) => kind == SlotKind.Supply ? SupplyRows : OutputRows;

            /// <summary>
            /// Maps a slot's index to the row it shows on its pool's current page, with 28 rows per
            /// page.
            /// </summary>
            public Row RowFor(QuavevioSlot slot) =>
                Widgets.OnPage(RowsOf(slot.Kind), slot.Kind == SlotKind.Supply ? SupplyPage : OutputPage,
                    Cols * Rows, slot.Index);

            /// <summary>
            /// Does nothing without a terminal. Otherwise it prunes destroyed chests and invalid
            /// machines, pages and paints both chest pools, shows the empty-state messages, then
            /// fills the cards for the current machine page and hides the spare ones.
            /// </summary>
            public void Paint()
            {
                var terminal = _w._terminal;
                if (terminal == null) return;
                // Unity's null comparison also catches chests whose objects were destroyed since
                // Read; machines are pruned by their own Valid test.
                _machines.RemoveAll(m => m == null || !m.Valid);
                _inputs.RemoveAll(c => c == null);
                _outputs.RemoveAll(c => c == null);

                int supplyPages = PaintPool(SupplySlots, SupplyRows, ref SupplyPage);
                int outputPages = PaintPool(OutputSlots, OutputRows, ref OutputPage);
                _supplyPager.Show(SupplyPage, supplyPages);
                _outputPager.Show(OutputPage, outputPages);
                // Repaint the tip so its count does not lag the grid.
                if (_w._hover != null) _w.TipFor(_w._hover);
                _noSupply.gameObject.SetActive(_inputs.Count == 0);
                _noOutput.gameObject.SetActive(_outputs.Count == 0);
                NoMachines.gameObject.SetActive(_machines.Count == 0);

                int pages = Widgets.Pages(_machines.Count, CardsVisible);
                MachinePage = Mathf.Clamp(MachinePage, 0, pages - 1);
                // first is the index of the machine on the top card: page 2 shows machines 14 to
                // 20.
                int first = MachinePage * CardsVisible;
                _machinePager.Show(MachinePage, pages);

                string fill = Line.FillKey(terminal), take = Line.TakeKey(terminal);
                for (int i = 0; i < Cards.Count; i++)
                {
                    var card = Cards[i];
                    int m = first + i;
                    if (m >= _machines.Count)
                    {
                        card.Root.SetActive(false);
                        card.Target = null;
                        continue;
                    }
                    var machine = _machines[m];
                    card.Root.SetActive(true);
                    card.Target = machine;
                    card.Name.text = machine.DisplayName;
                    card.Icon.sprite = machine.Icon;
                    card.Icon.enabled = machine.Icon != null;

                    card.FuelRoot.SetActive(machine.UsesFuel);
                    if (machine.UsesFuel)
                    {
                        // The bar shows the fuel fraction, and the text rounds fuel up, so 0.2
                        // left still reads 1.
                        Widgets.SetBar(card.Fuel, machine.FuelNow / machine.FuelMax);
                        card.FuelText.text = Txt.T("quavevio_fuel_amount", Mathf.CeilToInt(machine.FuelNow), Mathf.RoundToInt(machine.FuelMax));
                    }
                    card.QueueRoot.SetActive(machine.HasQueue);
                    if (machine.HasQueue)
                    {
                        Widgets.SetBar(card.Queue, machine.Queued / (float)machine.QueueMax);
                        card.QueueText.text = Txt.T("quavevio_queue_amount", machine.Queued, machine.QueueMax);
                    }

                    // Starved is only asked when feeding and blocked only when collecting.
                    bool feeding = machine.Flag(fill), collecting = machine.Flag(take);
                    string starved = feeding ? machine.Starved(_inputs) : null;
                    string blocked = collecting ? machine.Blocked(_outputs) : null;
                    card.PipeIn.SetActive(machine.CanRefill);
                    // Each pipe is off when the machine is not opted in, stuck when Starved or
                    // Blocked returned a message, and on otherwise. The note shows the starved
                    // message first, then the blocked one.
                    card.PipeInBar.color = !feeding ? PipeOff : starved != null ? PipeStuck : PipeOn;
                    card.PipeOut.SetActive(machine.CanCollect);
                    card.PipeOutBar.color = !collecting ? PipeOff : blocked != null ? PipeStuck : PipeOn;

                    card.FillCheck.SetActive(machine.CanRefill);
                    card.FillTick.enabled = feeding;
                    card.TakeCheck.SetActive(machine.CanCollect);
                    card.TakeTick.enabled = collecting;

                    card.Note.text = starved ?? blocked ?? "";

                    // The first time a card shows a machine, it only records that machine's move
                    // times, so paging or a new machine never replays an old run. After that, a
                    // newer MovedInAt or MovedOutAt starts a run carrying the moved item. If
                    // nothing was logged, a feeding machine that is not Mine and whose fuel rose
                    // by more than 0.5 or whose queue grew still gets an item-less in run.
                    if (card.Seen != machine)
                    {
                        card.Seen = machine;
                        card.SeenIn = machine.MovedInAt;
                        card.SeenOut = machine.MovedOutAt;
                        card.RunInAt = card.RunOutAt = -1f;
                    }
                    else
                    {
                        if (machine.MovedInAt > card.SeenIn)
                        {
                            card.SeenIn = machine.MovedInAt;
                            Run(card.RunIn, machine.MovedIn, ref card.RunInAt);
                        }
                        else if (feeding && !machine.Mine && (machine.FuelNow > card.LastFuel + 0.5f || machine.Queued > card.LastQueue))
                            Run(card.RunIn, null, ref card.RunInAt);
                        if (machine.MovedOutAt > card.SeenOut)
                        {
                            card.SeenOut = machine.MovedOutAt;
                            Run(card.RunOut, machine.MovedOut, ref card.RunOutAt);
                        }
                    }
                    // Stored every paint so that the next paint can detect a rise in fuel or
                    // queue.
                    card.LastFuel = machine.FuelNow;
                    card.LastQueue = machine.Queued;

                    // The from and to icons and the arrow only show while Making reports work and
                    // the sprites exist; progress is clamped into 0..1 before it sets the bar's
                    // anchor.
                    bool making = machine.Making(out var from, out var to, out float progress);
                    card.From.sprite = from;
                    card.From.enabled = making && from != null;
                    card.To.sprite = to;
                    card.To.enabled = making && to != null;
                    card.Arrow.enabled = making && from != null && to != null;
                    card.Progress.rectTransform.anchorMax = new Vector2(making ? Mathf.Clamp01(progress) : 0f, 0f);
                    // A machine on either pipe gets the beige name; one on neither is drawn in the
                    // unticked colour.
                    card.Name.color = feeding || collecting ? GUIManager.Instance.ValheimBeige : Widgets.Unticked;
                }
            }

            // The middle columns are the machines' own, so a scroll there turns
            // the machine pager instead.
            public void Scroll(int step)
            {
                // Converts the pointer into Root's local space, with no camera; a pointer outside
                // the panel is ignored. With width 960, half is 480, so x below -240 turns the
                // supply pages, x above 240 turns the output pages, and anything between turns the
                // machine pages.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Root, VeltaVex.Pad.Pointer,
                        null, out var local)) return;
                float half = Root.rect.width * 0.5f;
                if (local.x < -half + 240f) SupplyPage += step;
                else if (local.x > half - 240f) OutputPage += step;
                else MachinePage += step;
                Paint();
            }

            // Steps each card's in and out runs while the view is shown.
            public void Animate()
            {
                // activeSelf checks only the panel's own flag, so runs keep stepping while the
                // panel is switched on, even under an inactive parent.
                if (!Root.gameObject.activeSelf) return;
                foreach (var card in Cards)
                {
                    StepRun(card.RunIn, ref card.RunInAt);
                    StepRun(card.RunOut, ref card.RunOutAt);
                }
            }

            // Opt a machine into or out of one pipe.
            public void Flip(MachineCard card, bool refill)
            {
                // The flag key belongs to this terminal, so the same machine can be opted in
                // differently for each terminal. The card repaints through RefreshSoon rather than
                // straight away.
                var terminal = _w._terminal;
                if (card.Target == null || terminal == null) return;
                string key = refill ? Line.FillKey(terminal) : Line.TakeKey(terminal);
                bool now = !card.Target.Flag(key);
                card.Target.SetFlag(key, now);
                _w.Note(Txt.T(refill
                    ? now ? "quavevio_note_refill_on" : "quavevio_note_refill_off"
                    : now ? "quavevio_note_collect_on" : "quavevio_note_collect_off",
                    card.Target.DisplayName), true);
                _w.RefreshSoon();
            }
        }
    }
}
