using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QUAVEVIO
{
    internal partial class TerminalGui : MonoBehaviour
    {
        // The inspector: what is set down, the picked piece, and the buttons that move, turn,
        // size, duplicate and delete it, with Save and Discard underneath.
        private void BuildItemControls(Transform b, float left, float top, float width)
        {
            _itemsLabel = Widgets.Label(b, new Vector2(left, top), new Vector2(width, PeekHead),
                15, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            _itemsLabel.supportRichText = true;

            var area = new GameObject("items", typeof(RectTransform));
            area.transform.SetParent(b, false);
            _itemsArea = (RectTransform)area.transform;
            Widgets.Place(_itemsArea, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(left, top - 26),
                new Vector2(width, 138));

            // Below the items area (26 for its heading, 138 tall), with a 4 gap.
            float pickedY = top - 26 - 138 - 4;
            _pickedLabel = Widgets.Label(b, new Vector2(left, pickedY), new Vector2(width, PeekHead),
                14, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            _pickedLabel.supportRichText = true;

            _itemControls = new GameObject("controls", typeof(RectTransform));
            _itemControls.transform.SetParent(b, false);
            var c = (RectTransform)_itemControls.transform;
            Widgets.Place(c, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(left, pickedY - 26),
                new Vector2(width, 118));

            // 62 is the label column and 16 is the two 8-wide gaps between columns. A width of 380
            // gives columns about 100.7 wide, starting at 62, 170.7 and 279.3.
            float col = (width - 62 - 16) / 3f;     // the labels' column, then three columns
            float half = col * .5f;                 // and each splits for turning half and half
            Func<int, float> colLeft = col3 => 62 + col3 * (col + 8);

            Action<int, int, float, string, Action> pair = (col3, side, y, text, act) =>
                Widgets.MakeButton(c, new Vector2(colLeft(col3) + half * (side + .5f), y), half - 3, text, act);

            // Moving and turning: each column splits in half, one half each way along its axis.
            Widgets.Label(c, new Vector2(0, -2), new Vector2(62, 24), 14,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft).text = Txt.T("quavevio_move");
            pair(0, 0, -14, Txt.T("quavevio_left"), () => Nudge(1, 0, 0));
            pair(0, 1, -14, Txt.T("quavevio_right"), () => Nudge(-1, 0, 0));
            pair(1, 0, -14, Txt.T("quavevio_back"), () => Nudge(0, -1, 0));
            pair(1, 1, -14, Txt.T("quavevio_front"), () => Nudge(0, 1, 0));
            pair(2, 0, -14, Txt.T("quavevio_down"), () => Nudge(0, 0, -1));
            pair(2, 1, -14, Txt.T("quavevio_up"), () => Nudge(0, 0, 1));
            string[] titles = { Txt.T("quavevio_turn"), Txt.T("quavevio_tilt"), Txt.T("quavevio_lean") };
            for (int q = 0; q < 3; q++)
                Widgets.Label(c, new Vector2(colLeft(q), -32), new Vector2(col, 16), 12,
                    Widgets.Dim, TextAnchor.MiddleCenter).text = titles[q];

            Widgets.Label(c, new Vector2(0, -52), new Vector2(62, 24), 14,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft).text = Txt.T("quavevio_rotate");
            pair(0, 0, -64, Txt.T("quavevio_ccw"), () => Turn(0, -1, 0));
            pair(0, 1, -64, Txt.T("quavevio_cw"), () => Turn(0, 1, 0));
            pair(1, 0, -64, Txt.T("quavevio_back"), () => Turn(-1, 0, 0));
            pair(1, 1, -64, Txt.T("quavevio_front"), () => Turn(1, 0, 0));
            pair(2, 0, -64, Txt.T("quavevio_left"), () => Turn(0, 0, -1));
            pair(2, 1, -64, Txt.T("quavevio_right"), () => Turn(0, 0, 1));

            Widgets.Label(c, new Vector2(0, -88), new Vector2(62, 24), 14,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft).text = Txt.T("quavevio_size");
            pair(0, 0, -100, "-", () => Resize(false));
            pair(0, 1, -100, "+", () => Resize(true));
            Widgets.MakeButton(c, new Vector2(colLeft(1) + half, -100), col - 3,
                Txt.T("quavevio_duplicate"), Duplicate);
            Widgets.MakeButton(c, new Vector2(colLeft(2) + half, -100), col - 3,
                Txt.T("quavevio_delete"), DeletePicked);

            // Below the controls block (26 heading, 118 tall), one label height lower.
            float saveY = pickedY - 26 - 118 - PeekHead;
            _saveLabel = Widgets.Label(b, new Vector2(left, saveY + 11), new Vector2(width - 200, PeekHead),
                14, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            _saveLabel.supportRichText = true;

            _discardButton = Widgets.MakeButton(b, new Vector2(left + width - 148, saveY), 92,
                Txt.T("quavevio_discard"), DiscardChanges);
            _saveButton = Widgets.MakeButton(b, new Vector2(left + width - 48, saveY), 92,
                Txt.T("quavevio_save"), SaveChanges);
        }

        // Red, green and blue for the book (a byte each) and a hex code, all kept showing the
        // same colour; the field being typed in is left alone.
        private void SetBook(Color32 c, InputField typedIn = null)
        {
            // Alpha is always forced opaque. The hex code carries only red, green and blue.
            c.a = 255;
            _bookColour = c;
            if (_bookSwatch != null) _bookSwatch.color = c;
            if (_bookRed != null && _bookRed != typedIn) _bookRed.SetTextWithoutNotify(c.r.ToString());
            if (_bookGreen != null && _bookGreen != typedIn) _bookGreen.SetTextWithoutNotify(c.g.ToString());
            if (_bookBlue != null && _bookBlue != typedIn) _bookBlue.SetTextWithoutNotify(c.b.ToString());
            if (_bookHex != null && _bookHex != typedIn) _bookHex.SetTextWithoutNotify(ColorUtility.ToHtmlStringRGB(c));
        }

        // When the picked piece is the book, it takes the colour now set; nothing is written when
        // the colour has not actually changed.
        private void RecolourPicked()
        {
            Stand.Slot book = Stand.BookSlot;
            if (book == null || _terminal == null) return;
            List<Stand.Placed> items = _terminal.Items;
            // _picked is -1 when nothing is picked. Any index outside the list, or a piece in
            // another slot, leaves the colour unapplied.
            if (_picked < 0 || _picked >= items.Count || items[_picked].Slot != book.Key) return;
            // The book's Id is its colour as "#RRGGBB", the same form AddBook looks up.
            string id = "#" + ColorUtility.ToHtmlStringRGB(_bookColour);
            if (items[_picked].Id == id) return;
            items[_picked].Id = id;
            _terminal.Items = items;
            PaintItems();
        }

        /// <summary>
        /// Empty or non-numeric text reads as 0, and out-of-range numbers are clamped, so "300"
        /// gives 255 and "-5" gives 0.
        /// </summary>
        private static byte Channel(InputField field) =>
            (byte)(field != null && int.TryParse(field.text, out int v) ? Mathf.Clamp(v, 0, 255) : 0);

        // A channel or the code typed: re-read whole and rebuilt, so all the fields agree, and the
        // picked book recoloured; a code that is not a colour is ignored.
        private void TypedChannel(InputField field)
        {
            // Passing the field being typed in keeps its text as typed. Otherwise "300" would turn
            // into "255" under the cursor; the correction shows only when editing ends.
            SetBook(new Color32(Channel(_bookRed), Channel(_bookGreen), Channel(_bookBlue), 255), field);
            RecolourPicked();
        }

        private void TypedHex()
        {
            string code = _bookHex.text.Trim().TrimStart('#');
            // Only the six-digit RRGGBB form is taken. Shorter or longer forms that the parser
            // would also accept are turned away, so alpha never comes from the code.
            if (code.Length != 6 || !ColorUtility.TryParseHtmlString("#" + code, out Color c))
                return;
            SetBook(c, _bookHex);
            RecolourPicked();
        }

        // A channel's label and its box on the one line; leaving the box shows the colour as it stands.
        private InputField ColourField(Transform b, string letter, float x, float y, float width,
            int most, InputField.ContentType kind)
        {
            Widgets.Label(b, new Vector2(x, y + 11), new Vector2(14f, PeekHead), 14,
                GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft).text = letter;
            InputField field = GUIManager.Instance.CreateInputField(b, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(x + 16 + width * .5f, y), kind, "", 14, width, ToolH)
                .GetComponent<InputField>();
            field.characterLimit = most;
            // Passing no field here rewrites every box, including the one just left, so a clamped
            // or empty entry now shows the value actually in use.
            field.onEndEdit.AddListener((string _) => SetBook(_bookColour));
            return field;
        }

        // The book in the chosen colour, set into place the same as any other choice.
        private void AddBook()
        {
            Stand.Slot book = Stand.BookSlot;
            if (book == null) return;
            Stand.Choice choice = Stand.Find(book, "#" + ColorUtility.ToHtmlStringRGB(_bookColour));
            if (choice != null) AddItem(book, choice);
        }

        // Whether the stand in hand differs from the one saved; Save and Discard only work while it does.
        private void PaintSave()
        {
            bool unsaved = _terminal != null && _terminal.Unsaved;
            if (_saveLabel != null)
                _saveLabel.text = unsaved
                    ? "<color=#ffb033>" + Txt.T("quavevio_unsaved_changes") + "</color>"
                    : "<color=#9e9178>" + Txt.T("quavevio_saved") + "</color>";
            // With nothing unsaved, Save and Discard are greyed out.
            if (_saveButton != null) _saveButton.interactable = unsaved;
            if (_discardButton != null) _discardButton.interactable = unsaved;
        }

        private void SaveChanges()
        {
            if (!SaveStand()) return;
            Note(Txt.T("quavevio_terminal_saved"), true);
            PaintItems();
        }

        // Writes the stand without saying so, and logs why nothing happened while a sweep runs.
        private bool SaveStand()
        {
            if (_terminal == null) return false;
            if (_sweep != null)
            {
                QUAVEVIOPlugin.Log.LogWarning("sweep: still running, so the stand is not saved");
                return false;
            }
            // While a sweep runs, the draft holds the single piece being photographed, so saving
            // then would write that instead of the stand.
            _terminal.SaveDraft();
            return true;
        }

        // Thrown out, and the stand as it was saved put back.
        private void DiscardChanges()
        {
            if (_terminal == null) return;
            _terminal.DiscardDraft();
            // The restored list may be shorter or ordered differently, so the old index could
            // point at the wrong piece or none.
            _picked = -1;
            PaintItems();
        }

        // The catalogue as the search leaves it, a page of chips at a time, the book left out.
        private void PaintCatalogue()
        {
            if (_lookGrid == null) return;
            // Destroy takes effect at the end of the frame, so every child is still there to
            // enumerate and none is skipped.
            foreach (Transform old in _lookGrid)
                UnityEngine.Object.Destroy(old.gameObject);
            if (_lookHover != null) _lookHover.text = "";

            Player player = Player.m_localPlayer;
            string wanted = LookWanted;
            var found = new List<KeyValuePair<Stand.Slot, Stand.Choice>>();
            foreach (Stand.Slot slot in Stand.Slots)
            {
                // Fixed slots and the book never appear as chips; the book is added through its
                // colour controls instead.
                if (slot.Always || slot == Stand.BookSlot) continue;
                foreach (Stand.Choice choice in slot.List())
                    if (choice.Id != "" && Stand.Offered(player, choice) && Matches(slot, choice, wanted))
                        found.Add(new KeyValuePair<Stand.Slot, Stand.Choice>(slot, choice));
            }

            int perPage = 77;
            _lookPages = Widgets.Pages(found.Count, perPage);
            // A narrower search can shrink the page count, so the page is pulled back within range
            // before the first index is taken.
            _lookPage = Mathf.Clamp(_lookPage, 0, _lookPages - 1);
            // With 77 to a page, page 2 shows found items 154 to 230.
            int first = _lookPage * perPage;
            int cell = 0;
            for (int i = first; i < found.Count && i < first + perPage; i++)
            {
                Stand.Slot slot = found[i].Key;
                Stand.Choice choice = found[i].Value;
                GridChip(cell++, Stand.IconOf(choice), choice.Name, () => AddItem(slot, choice),
                    choice.Name + "   (" + Txt.T("quavevio_row_" + slot.Title.ToLowerInvariant()) + ")");
            }

            if (_lookPager != null) _lookPager.Show(_lookPage, _lookPages);
            if (_lookCount != null)
                _lookCount.text = found.Count == 0
                    ? Txt.T("quavevio_nothing_matches")
                    : Txt.N("quavevio_things", found.Count);
        }

        private string LookWanted => _lookSearch != null ? _lookSearch.text.Trim().ToLowerInvariant() : "";

        private static bool Matches(Stand.Slot slot, Stand.Choice choice, string wanted)
        {
            // An empty search lets everything through.
            if (wanted.Length == 0) return true;
            string title = slot.Title.ToLowerInvariant();
            return choice.Name.ToLowerInvariant().Contains(wanted)
                   || title.Contains(wanted)
                   || Txt.T("quavevio_row_" + title).ToLowerInvariant().Contains(wanted);
        }

        private void TurnPage(int by)
        {
            _lookPage = Mathf.Clamp(_lookPage + by, 0, _lookPages - 1);
            PaintCatalogue();
        }

        private void GridChip(int cell, Sprite icon, string words, Action onClick, string hover) =>
            Chip(_lookGrid, cell, RowHolds, icon, words, false, onClick, hover);

        // One chip, wherever it sits: a rim (amber when chosen), a darker well, and the icon or the
        // first letters of its name, with the hover text shown while the cursor is over it.
        private RectTransform Chip(RectTransform row, int cell, int across,
            Sprite icon, string words, bool chosen, Action onClick, string hover = null,
            Color? rim = null, Color? inside = null)
        {
            Image fill = Widgets.Fill("chip", row, chosen ? Widgets.Amber : (rim ?? Widgets.BoxEdge), true);
            Widgets.Place(fill.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(cell % across * ChipStep, -cell / across * ChipStep), new Vector2(ChipSize, ChipSize));
            Button button = fill.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => onClick());
            if (hover != null && _lookHover != null)
            {
                QuavevioHover reach = fill.gameObject.AddComponent<QuavevioHover>();
                reach.Enter = () => _lookHover.text = hover;
                // Clears only its own text, so moving straight onto the next chip, whose Enter may
                // come first, keeps the new text.
                reach.Exit = () => { if (_lookHover.text == hover) _lookHover.text = ""; };
            }

            Widgets.Stretch(Widgets.Fill("well", fill.transform, inside ?? Widgets.BoxWell, false).rectTransform, 2);
            if (icon != null)
            {
                Image face = Widgets.Fill("icon", fill.transform, Color.white, false);
                face.sprite = icon;
                face.preserveAspect = true;
                Widgets.Stretch(face.rectTransform, 4);
            }
            else if (!string.IsNullOrEmpty(words))
            {
                Text label = Widgets.Label(fill.transform, Vector2.zero, new Vector2(ChipSize, ChipSize), 10,
                    Widgets.Dim, TextAnchor.MiddleCenter);
                Widgets.Stretch(label.rectTransform, 0);
                // Without an icon, the first six characters of the name are shown.
                label.text = words.Length > 6 ? words.Substring(0, 6) : words;
            }

            return fill.rectTransform;
        }

        private RectTransform ChipRow(Transform parent, float y, float width)
        {
            var go = new GameObject("row", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Widgets.Place(rt, new Vector2(0, 1), new Vector2(0, 1), new Vector2(26, y), new Vector2(width, 40));
            return rt;
        }

        private void SetTop(int top)
        {
            if (_terminal == null) return;
            _terminal.Top = top;
            PaintSettings();
        }

        // A label beside each slider, in rich text so the number behind it can be coloured.
        private Text SideLabel(Transform b, float y)
        {
            Text label = Widgets.Label(b, new Vector2(232, y), new Vector2(PagerLabelW, PeekHead), 15,
                GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            label.supportRichText = true;
            return label;
        }

        // Hung from the top of its own row, so a taller row beside it cannot drag it along.
        private Slider SideSlider(Transform b, float y, float leftW, float most, UnityAction<float> moved)
        {
            Slider s = ValueSlider(b, leftW - 26 - 350, y, most, moved);
            Widgets.Place((RectTransform)s.transform, new Vector2(0, 1), new Vector2(0, .5f),
                new Vector2(350, y));
            return s;
        }

        // The stand's own amounts: glow, wear and how it floats.
        private void PaintStandSliders()
        {
            if (_terminal == null) return;
            float glow = _terminal.Glow;
            float wear = _terminal.Wear;
            // Set without notifying, so painting does not call GlowChanged or WearChanged back.
            if (_glowSlider != null && !Mathf.Approximately(_glowSlider.value, glow))
                _glowSlider.SetValueWithoutNotify(glow);
            if (_wearSlider != null && !Mathf.Approximately(_wearSlider.value, wear))
                _wearSlider.SetValueWithoutNotify(wear);
            PaintAmount(_glowLabel, "quavevio_glow", glow);
            PaintAmount(_wearLabel, "quavevio_stand_wear", wear);

            // The picker's option order has to follow the numeric values of Float.
            int style = (int)_terminal.Float;
            if (_floatPick != null && _floatPick.value != style) _floatPick.SetValueWithoutNotify(style);
        }

        private static void PaintAmount(Text label, string key, float amount)
        {
            if (label != null)
                label.text = Txt.T(key) + "  <color=#9e9178>"
                    + Mathf.RoundToInt(amount * 100) + "%</color>";
        }

        // Rounded to tenths.

        private void GlowChanged(float glow)
        {
            if (_terminal == null) return;
            // Clamped to 0..2 first, so 1.234 becomes 1.2 and shows as 120%. An unchanged value is
            // not written again.
            glow = Mathf.Round(Mathf.Clamp(glow, 0f, 2f) * 10f) / 10f;
            if (!Mathf.Approximately(_terminal.Glow, glow)) _terminal.Glow = glow;
            PaintAmount(_glowLabel, "quavevio_glow", glow);
        }

        private void WearChanged(float wear)
        {
            if (_terminal == null) return;
            // Clamped to 0..3, so 2.96 becomes 3.0 and shows as 300%.
            wear = Mathf.Round(Mathf.Clamp(wear, 0f, 3f) * 10f) / 10f;
            if (!Mathf.Approximately(_terminal.Wear, wear)) _terminal.Wear = wear;
            PaintAmount(_wearLabel, "quavevio_stand_wear", wear);
        }

        // The catalogue's preview, saved a moment later under the name of what it shows (dev tools only).
        private void WantPreviewSaved(string name)
        {
            if (!QUAVEVIOPlugin.DevTools) return;
            _previewSaveAt = Time.unscaledTime + .6f;
            _previewSaveAs = name;
        }

        private void SaveDuePreview()
        {
            // Zero or below means nothing is waiting. Setting -1 makes each request fire once. The
            // timer runs on unscaled time, so a change of time scale does not hold it back.
            if (_previewSaveAt <= 0 || Time.unscaledTime < _previewSaveAt) return;
            _previewSaveAt = -1;
            SavePreview(_previewSaveAs);
        }

        private void SavePreview(string name)
        {
            try
            {
                Texture2D shot = PreviewShot();
                if (shot == null) return;
                var sb = new System.Text.StringBuilder();
                // Characters other than letters, digits, '-' and '_' become '_', so "Oak Table" is
                // saved as "Oak_Table". A null name becomes "view".
                foreach (char c in name ?? "view")
                    sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
                string path = WritePicture(shot, sb.ToString());
                UnityEngine.Object.Destroy(shot);
                if (path != null) QUAVEVIOPlugin.Log.LogInfo("preview: saved " + path);
            }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning("preview: could not save, " + e.Message);
            }
        }

        // What came out last, read straight off the preview's render target rather than the screen.
        private Texture2D PreviewShot()
        {
            if (_previewPicture == null) return null;
            // ReadPixels reads whatever render target is active, so the preview's target is made
            // active for the read and the previous one put back. The caller owns the returned
            // texture and has to destroy it.
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = _previewPicture;
            var shot = new Texture2D(_previewPicture.width, _previewPicture.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, _previewPicture.width, _previewPicture.height), 0, 0);
            shot.Apply();
            RenderTexture.active = was;
            return shot;
        }

        // Every catalogue choice the search lets through, in turn, shown in the preview for a moment
        // and stamped onto sheets of sixteen. Stops when the settings close or another terminal is
        // opened, and puts the stand back the way it was.
        private void StartSweep()
        {
            if (_sweep != null || _terminal == null) return;
            _sweep = StartCoroutine(Sweep());
        }

        private IEnumerator Sweep()
        {
            // Held locally, so opening another terminal changes _terminal and is caught below.
            StorageTerminal terminal = _terminal;
            Stand.Slot[] slots = Stand.Slots;
            // The draft as it stood before the sweep, put back at the end.
            string before = terminal.DraftLine;
            Texture2D sheet = null;
            Color32[] cells = null;
            int across = 4;
            // Four across at 256 each makes a 1024 by 1024 sheet of sixteen tiles.
            int tileSize = 256, tile = 0, sheetNo = 0, tried = 0;
            var names = new System.Text.StringBuilder();
            bool stopped = false;
            QUAVEVIOPlugin.Log.LogInfo("sweep: started");
            // The engine runs a coroutine up to its first wait inside StartCoroutine, so one frame
            // is waited first: StartSweep then sets _sweep before even an empty sweep clears it.
            yield return null;

            foreach (Stand.Slot slot in slots)
            {
                if (stopped) break;
                if (slot.Always) continue;
                // Rugs and banners are framed from further off and lower than the rest.
                bool cloth = slot.Title == "Rug" || slot.Title == "Banner";
                _previewTurn = 205;
                _previewTilt = cloth ? 22f : 32;
                _previewFar = cloth ? 3.4f : 1.9f;
                _previewPan = cloth ? Vector3.zero : new Vector3(0, .25f, 0);
                foreach (Stand.Choice choice in slot.List())
                {
                    // Checked before each choice, after the previous wait. The flag also ends the
                    // outer loop.
                    if (!SettingsOpen || _terminal != terminal) { stopped = true; break; }
                    if (choice.Id == "") continue;
                    // Read again for each choice, so the search box can narrow the sweep while it
                    // runs. The raw Id is matched as well as the names.
                    string wanted = LookWanted;
                    if (!Matches(slot, choice, wanted) && !choice.Id.ToLowerInvariant().Contains(wanted))
                        continue;

                    terminal.DraftLine = Stand.WriteItems(new List<Stand.Placed>
                        { new Stand.Placed { Slot = slot.Key, Id = choice.Id } });
                    // Waits in real time so the preview can show the new single-piece draft before
                    // it is stamped.
                    yield return new WaitForSecondsRealtime(.3f);

                    // Sixteen tiles to a sheet, each cut out of the preview while its choice is showing.
                    if (sheet == null)
                    {
                        sheet = new Texture2D(across * tileSize, across * tileSize, TextureFormat.RGB24, false);
                        cells = new Color32[sheet.width * sheet.height];
                        tile = 0;
                        names.Length = 0;
                    }
                    Stamp(cells, across, tileSize, tile);
                    names.Append(tile + 1).Append('=').Append(slot.Title)
                        .Append(':').Append(choice.Id).Append("  ");
                    if (++tile == across * across)
                    {
                        WriteSheet(sheet, cells, ++sheetNo, names);
                        // The next choice starts a fresh sheet with its own cells and name list.
                        sheet = null;
                    }
                    tried++;
                }
            }

            // A last, part-filled sheet is written too; its unused tiles stay black.
            if (sheet != null) WriteSheet(sheet, cells, ++sheetNo, names);
            // The draft goes back unless it was dropped meanwhile, as hiding the window or opening
            // another terminal does.
            if (terminal != null && terminal.Unsaved) terminal.DraftLine = before;

            QUAVEVIOPlugin.Log.LogInfo("sweep: " + (stopped ? "stopped" : "finished") + ", " + tried
                                  + " choices on " + sheetNo + " sheets");
            // Cleared last, so StartSweep and SaveStand work again only once the sheets are
            // written.
            _sweep = null;
            if (SettingsOpen) PaintSettings();
        }

        // One sheet down to a file, with the names of its tiles logged in order.
        private void WriteSheet(Texture2D sheet, Color32[] cells, int number, System.Text.StringBuilder names)
        {
            sheet.SetPixels32(cells);
            sheet.Apply();
            WritePicture(sheet, "sweep-" + number.ToString("00"));
            QUAVEVIOPlugin.Log.LogInfo("sweep: sheet " + number.ToString("00")
                                  + ", left to right, top to bottom: " + names);
            UnityEngine.Object.Destroy(sheet);
        }

        // The preview just taken, scaled down into one tile of the sheet.
        private void Stamp(Color32[] cells, int across, int tileSize, int tile)
        {
            Texture2D shot = PreviewShot();
            if (shot == null) return;
            Color32[] px = shot.GetPixels32();
            int w = shot.width, h = shot.height;
            UnityEngine.Object.Destroy(shot);

            int tileX = tile % across, tileY = tile / across;
            int sheetW = across * tileSize;
            // Texture rows count up from the bottom while tiles count down from the top, so tile
            // row 0 lands on the highest pixel rows. With 4 across and 256 per tile, tile 5 is
            // column 1, row 1, giving x0 = 256 and y0 = (4 - 1 - 1) * 256 = 512.
            int x0 = tileX * tileSize, y0 = (across - 1 - tileY) * tileSize;   // image up, cells top down
            for (int y = 0; y < tileSize; y++)
            {
                // Nearest-neighbour sampling by integer division. A 512-high preview squeezed into
                // 256 rows reads every second row, and the same goes for the columns.
                int sy = y * h / tileSize;
                for (int x = 0; x < tileSize; x++)
                    cells[(y0 + y) * sheetW + x0 + x] = px[sy * w + x * w / tileSize];
            }
        }
    }
}
