/*
 * Lays out a reading test on the terminal screen, builds the settings overlay with its
 * unsaved-changes dialog, and runs the delayed hover tooltips for slots. PaintReading splits a
 * localized body into paragraph rows. Each row has a label, a cached rune texture made by
 * RuneLines and RuneStroke, and a tick box from ReadCheck. StepReading then fades and stacks those
 * rows as _readAt moves forward, and Yes is enabled once _readAt reaches the row count. The
 * settings part builds its pages once, hidden; OpenSettings shows them, and closing goes through
 * AskToCloseSettings, which may stop at the confirm dialog. TipHover records a slot and a due
 * time, and StepTipBox makes, fills, places and clamps the tooltip once that time has passed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Niflheim.Cores;

namespace QUAVEVIO
{
    // Draws the terminal screen when a player reads it.
    internal partial class TerminalGui : MonoBehaviour
    {
        // lays the reading out again: one row per paragraph, its words, its runes and a tick box
        void PaintReading()
        {
            // Nothing is painted while the reading panel does not exist. Old rows are destroyed
            // first so that painting again does not pile up duplicates; Unity's Destroy is
            // deferred, so removing children while iterating over them is fine.
            if (_reading == null) return;
            foreach (Transform t in _readingLines) Destroy(t.gameObject);
            _readRows.Clear();
            // Paragraphs are separated by a blank line, and RemoveEmptyEntries drops empty pieces,
            // so "a\n\n\n\nb" still gives two rows.
            var texts = Txt.T("quavevio_reading_body").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < texts.Length; i++)
            {
                var row = new ReadLine();
                // Inset 24 on the left with width ReadingW - 48, leaving a 24 margin on each side;
                // the height of 20 is a placeholder until the text has been measured.
                var line = Widgets.Label(_readingLines, new Vector2(24f, 0f), new Vector2(ReadingW - 48f, 20f),
                    15, Jotunn.Managers.GUIManager.Instance.ValheimBeige, TextAnchor.UpperLeft, 0f);
                line.supportRichText = true;
                line.text = texts[i];
                // Measured after the text is set, so the row is as tall as the wrapped paragraph
                // but never shorter than 20.
                float high = Mathf.Max(20f, line.preferredHeight);              // the words' own height
                // The wrap count splits the rune texture into that many bands; clamping to 1 keeps
                // RuneLines from dividing by zero.
                int lines = Mathf.Max(1, line.cachedTextGeneratorForLayout.lineCount);
                line.rectTransform.sizeDelta = new Vector2(ReadingW - 48f, high);
                // Words and runes each get a CanvasGroup so StepReading can cross-fade them
                // through alpha alone.
                row.Words = line.gameObject.AddComponent<CanvasGroup>();
                row.High = high;
                // the image the words turn into: one texture, strokes drawn onto it, one line of
                // runes under each line the words wrapped to
                var runes = new GameObject("runes", typeof(RectTransform), typeof(RawImage));
                runes.transform.SetParent(_readingLines, false);
                // Same top-left anchor, offset and size as the words, so the runes sit exactly
                // where the words are; StepReading later moves both to the same y.
                Widgets.Place((RectTransform)runes.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(24f, 0f), new Vector2(ReadingW - 48f, high));
                var image = runes.GetComponent<RawImage>();
                // Sizes are rounded to whole pixels because the texture needs integers, and these
                // rounded values are also part of the cache key.
                image.texture = RuneLines(texts[i], Mathf.RoundToInt(ReadingW - 48f), Mathf.RoundToInt(high), lines);
                // The strokes are painted white, so this tint sets their colour, since the
                // RawImage colour multiplies the texture.
                image.color = RuneInk;
                // Turned off so the image takes no pointer hits.
                image.raycastTarget = false;
                row.Runes = runes.AddComponent<CanvasGroup>();

                // Wires the tick box to this row's index i before the row is stored.
                ReadCheck(row, i);
                _readRows.Add(row);
            }
            // With atOnce every alpha jumps straight to its target, so a fresh paint shows the
            // settled state with no fade.
            StepReading(true);
        }
        // fades each row between its words and its runes, shows the current row's tick box,
        // and stacks the rows, the question and the answers downward
        void StepReading(bool atOnce = false)
        {
            if (_reading == null) return;
            // Unscaled time keeps the fade running whatever the time scale; a full fade from 0 to
            // 1 takes 1 / ReadFade seconds.
            float step = atOnce ? 1f : Time.unscaledDeltaTime * ReadFade;
            for (int i = 0; i < _readRows.Count; i++)
            {
                var r = _readRows[i];
                // Rows up to and including the current one show words, and later rows show runes;
                // with _readAt = 1, rows 0 and 1 are readable and rows 2 onward are runes.
                bool word = i <= _readAt;
                r.Words.alpha = Mathf.MoveTowards(r.Words.alpha, word ? 1f : 0f, step);
                r.Runes.alpha = Mathf.MoveTowards(r.Runes.alpha, word ? 0f : 1f, step);
                bool current = i == _readAt;
                r.Check.alpha = Mathf.MoveTowards(r.Check.alpha, current ? 1f : 0f, step);
                // Only the current row's box takes clicks, even while other boxes are still fading
                // out.
                r.Check.interactable = r.Check.blocksRaycasts = current;
                // Rows already passed keep their tick.
                r.Tick.enabled = i < _readAt;
            }
            // Yes is enabled only once _readAt has reached the number of rows, so every row has
            // been ticked.
            _readingYesButton.interactable = _readAt >= _readRows.Count;
            // the lines are the words first, a box under each that is not yet ticked, ..
            float y = ReadTop;
            // The stack is recomputed on every step, so rows slide smoothly as boxes fade in and
            // out.
            foreach (var r in _readRows)
            {
                ((RectTransform)r.Words.transform).anchoredPosition = new Vector2(24f, y);
                ((RectTransform)r.Runes.transform).anchoredPosition = new Vector2(24f, y);
                // the block is as tall as the lines it holds
                y -= r.High + 2f;
                ((RectTransform)r.Check.transform).anchoredPosition = new Vector2(24f, y);
                // An 8-unit gap after the box's top, then room for the box scaled by its alpha, so
                // a box at half alpha takes half of ReadCheckH.
                y -= 8f;
                y -= ReadCheckH * r.Check.alpha;
            }
            // y runs downward from ReadTop and goes negative.
            y -= 8f;
            // .., then the question, then its two answers
            ((RectTransform)_readingQuestion.transform).anchoredPosition = new Vector2(24f, y);
            y -= 50f;
            ((RectTransform)_readingNoButton.transform).anchoredPosition = new Vector2(230f, y);
            ((RectTransform)_readingYesButton.transform).anchoredPosition = new Vector2(410f, y);
            // and the back of it holds all of what has been laid out
            _readingEdge.sizeDelta = new Vector2(ReadingW, -y + 34f);
        }
        // the tick box under one line; clicking it on the current line moves the reading on
        void ReadCheck(ReadLine line, int index)
        {
            // A fully transparent fill, so the whole 240 by 24 block catches clicks but draws
            // nothing of its own.
            var box = Widgets.Fill("read", _readingLines, new Color(0, 0, 0, 0));
            Widgets.Place(box.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(240f, 24f));
            line.Check = box.gameObject.AddComponent<CanvasGroup>();
            // Starts hidden; StepReading brings it up when this row becomes current.
            line.Check.alpha = 0f;
            // the whole block is the check
            var button = box.gameObject.AddComponent<Button>();
            // With no transition, the block shows no tint on hover or press.
            button.transition = Selectable.Transition.None;
            // Each row captures its own index, so a click counts only while that row is current
            // and moves the reading on by exactly one.
            button.onClick.AddListener(() => { if (_readAt == index) _readAt++; });
            // The tick mark's enabled flag is what StepReading switches for rows already passed.
            line.Tick = Widgets.TickBox(box.transform, 2f, 18f);
            var label = Widgets.Label(box.transform, new Vector2(28f, 0f), new Vector2(210f, 24f),
                12, ReadCheckGrey, TextAnchor.MiddleLeft, 0f);
            label.text = Txt.T("quavevio_reading_check");
        }
        // lettering becomes an image: every word is wrapped onto its line, every letter
        // spelled out and stroked in; kept per size and text
        static Texture2D RuneLines(string text, int w, int h, int lines)
        {
            // Size and line count are in the key, so the same paragraph at another width gets its
            // own texture; nothing here ever removes entries.
            string key = w + "x" + h + "x" + lines + ":" + text;
            // The null check skips cache entries whose texture Unity has already destroyed.
            if (RuneCache.TryGetValue(key, out Texture2D ready) && ready != null) return ready;
            // Rich-text tags are stripped, the text is uppercased, and some letter pairs and
            // letters are folded before runes are looked up; for example "Thing" becomes "@I#".
            string spelled = Regex.Replace(text, "<[^>]*>", "").ToUpperInvariant()
                .Replace("TH", "@").Replace("NG", "#").Replace("X", "KS").Replace("Q", "K").Replace("Z", "S");
            // A new Color array starts fully transparent, so only stroked pixels show.
            Color[] px = new Color[w * h];
            // Each wrapped line gets an equal band; with h = 40 and lines = 2, each band is 20
            // pixels tall.
            float high = (float)h / lines;
            int wrapped = 0;
            int at = 0;
            foreach (string word in spelled.Split(new[] { ' ', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Width is estimated at 10 pixels per letter; the inter-word gap is not counted.
                int need = word.Length * 10;
                // A word wraps only if the line already holds something, so a word wider than w
                // stays on its own line and is clipped by RuneStroke.
                if (at > 0 && at + need > w) { wrapped++; at = 0; }
                // Words past the label's own line count are dropped.
                if (wrapped >= lines) break;
                // Texture rows count upward from the bottom, so band 0 is at the top and a
                // 12-pixel glyph is centred in its band; with h = 40 and high = 20, cy is 24 for
                // the first line and 4 for the second.
                int cy = Mathf.RoundToInt(h - (wrapped + 1) * high + (high - 12f) * 0.5f);
                foreach (char c in word)
                {
                    // Segments come in groups of four (x0, y0, x1, y1), scaled by 7 across and 12
                    // up; characters without a rune draw nothing and take no space.
                    float[] g = Stand.Rune(c);
                    if (g != null)
                    {
                        // The i + 3 bound ignores a trailing incomplete group.
                        for (int i = 0; i + 3 < g.Length; i += 4)
                            RuneStroke(px, w, h, at + Mathf.RoundToInt(g[i] * 7), cy + Mathf.RoundToInt(g[i + 1] * 12),
                                at + Mathf.RoundToInt(g[i + 2] * 7), cy + Mathf.RoundToInt(g[i + 3] * 12));
                        // 7 pixels of glyph plus a 3-pixel gap.
                        at += 10;
                    }
                }
                // A zero-length stroke puts a dot at mid-height after each word, then 6 pixels of
                // space follow.
                RuneStroke(px, w, h, at + 1, cy + 6, at + 1, cy + 6);
                at += 6;
            }
            // Pixels are filled bottom row first, matching the cy * w + cx indexing; Apply(false)
            // uploads the pixels without building mipmaps.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            tex.Apply(false);
            tex.name = "quavevio_reading_runes";
            tex.filterMode = FilterMode.Bilinear;
            RuneCache[key] = tex;
            return tex;
        }
        // one stroke of a rune, two pixels wide
        static void RuneStroke(Color[] px, int w, int h, int x0, int y0, int x1, int y1)
        {
            // Uses one sample per pixel along the longer axis, at least 1, so a zero-length stroke
            // still plots one dot.
            int steps = Mathf.Max(1, Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0)));
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                int cx = Mathf.RoundToInt(Mathf.Lerp(x0, x1, t));
                int cy = Mathf.RoundToInt(Mathf.Lerp(y0, y1, t));
                // A second pixel to the right at half alpha gives the two-pixel width; pixels
                // falling outside the texture are skipped.
                for (int dx = 0; dx < 2; dx++)
                    if (cx + dx >= 0 && cx + dx < w && cy >= 0 && cy < h)
                        px[cy * w + cx + dx] = new Color(1f, 1f, 1f, dx == 0 ? 1f : 0.5f);
            }
        }

        // the reading's answers: to Yes it stops asking, to No the terminal blows up and throws the player back
        void AnswerYes()
        {
            // Both answers start the same way, calling ForgetRefusals and hiding the reading
            // panel.
            ForgetRefusals();
            if (_reading != null) _reading.SetActive(false);
        }

        void AnswerNo()
        {
            ForgetRefusals();
            if (_reading != null) _reading.SetActive(false);
            // Kept in a local before Hide(), so everything after it acts on this terminal.
            var terminal = _terminal;
            Hide();
            // Nothing more happens unless there is a terminal and LetsIn(false) is true.
            if (terminal == null || !terminal.LetsIn(false)) return;
            // The blast effect is looked up by prefab name; if it is missing, a warning is logged
            // and the terminal is removed anyway.
            var burst = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_dynamite_explosion") : null;
            if (burst != null)
                UnityEngine.Object.Instantiate(burst, terminal.transform.position + Vector3.up * 0.8f, Quaternion.identity);
            else QUAVEVIOPlugin.Log.LogWarning("reading test: no fx_dynamite_explosion in this game; the terminal goes quietly");
            // A built piece goes through WearNTear.Remove; otherwise the object is destroyed
            // through ZNetScene.
            var built = terminal.GetComponent<global::WearNTear>();
            if (built != null) built.Remove(false);
            else if (ZNetScene.instance != null) ZNetScene.instance.Destroy(terminal.gameObject);
            var player = Player.m_localPlayer;
            if (player != null)
            {
                // Flat direction from the terminal to the player; if they are within 1 cm of each
                // other (a squared distance of 1e-4), it falls back to pushing the player
                // backward.
                var away = player.transform.position - terminal.transform.position;
                away.y = 0f;
                away = away.sqrMagnitude > 1e-4f ? away.normalized : -player.transform.forward;
                try
                {
                    // The soft-landing window ends SoftLandingTime seconds from now on scaled
                    // time.
                    _softLandingUntil = Time.time + SoftLandingTime;
                    // A little lift is added before normalizing, so (1, 0, 0) becomes about (0.94,
                    // 0.33, 0).
                    player.ApplyPushback((away + Vector3.up * 0.35f).normalized, Knockback);
                    player.Stagger(away);
                    // Health only goes down to 1, never up.
                    if (player.GetHealth() > 1f) player.SetHealth(1f);
                }
                catch (Exception e) { QUAVEVIOPlugin.Log.LogWarning("reading test: could not throw the player back, " + e.Message); }
                player.Message(MessageHud.MessageType.Center, Txt.T("quavevio_reading_no"));
            }
        }

        bool ConfirmOpen => _confirm != null && _confirm.activeSelf;
        bool SettingsOpen => _settings != null && _settings.activeSelf;
        void BuildSettings(Transform t)
        {
            // The button's place is set later by PlaceSettingsButton.
            _settingsButton = Widgets.MakeButton(t, new Vector2(362f, TitleY), SideButtonW,
                Txt.T("quavevio_settings"), OpenSettings).gameObject;

            _settings = new GameObject("settings", typeof(RectTransform));
            _settings.transform.SetParent(t, false);
            Widgets.Stretch((RectTransform)_settings.transform);
            // A 60% black backdrop; clicking it behaves like Done, so unsaved changes are still
            // asked about.
            var dim = Widgets.Fill("dim", _settings.transform, new Color(0f, 0f, 0f, 0.6f));
            Widgets.Stretch(dim.rectTransform);
            var dimButton = dim.gameObject.AddComponent<Button>();
            dimButton.transition = Selectable.Transition.None;
            dimButton.onClick.AddListener(AskToCloseSettings);

            // The customize page is built first, because _customBox must exist before it is hidden
            // below.
            BuildCustomize(_settings.transform);

            // the first page
            var box = Widgets.Dialog("main", _settings.transform, new Vector2(420f, 322f), out Transform body);
            Widgets.Label(body, new Vector2(20f, -12f), new Vector2(380f, 26f), 18,
                Jotunn.Managers.GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, 0f).text = Txt.T("quavevio_settings");
            // Created with empty text; PaintSettings writes the on or off wording.
            _tipsToggle = Widgets.LabelOf(Widgets.MakeButton(body, new Vector2(210f, -68f), SideButtonW * 2.4f,
                "", ToggleTips));
            Widgets.MakeButton(body, new Vector2(210f, -108f), SideButtonW * 2.4f,
                Txt.T("quavevio_reset_tutorials"), ResetTips);
            _lightLabel = Widgets.Label(body, new Vector2(32f, -134f), new Vector2(356f, PeekHead), 15,
                Jotunn.Managers.GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, 0f);
            _lightLabel.supportRichText = true;
            // the slider's callback is handed in when it is made, not added after
            _lightSlider = ValueSlider(body, 348f, -172f, 1f, FrameLightChanged);
            Widgets.MakeButton(body, new Vector2(210f, -218f), SideButtonW * 2.4f, Txt.T("quavevio_customize"), OpenCustomize);
            Widgets.MakeButton(body, new Vector2(210f, -280f), SideButtonW * 0.8f, Txt.T("quavevio_button_done"), AskToCloseSettings);
            box.gameObject.AddComponent<QuavevioDragSink>();

            _mainBox = box.gameObject;
            _customBox.SetActive(false);
            // Built last, so it is the last sibling and draws above both pages.
            BuildConfirm(_settings.transform);
            // The whole overlay stays hidden until OpenSettings.
            _settings.SetActive(false);
        }

        // a slider with the ranges the options use
        static Slider ValueSlider(Transform parent, float width, float y, float most, UnityEngine.Events.UnityAction<float> moved)
        {
            var slider = Widgets.MakeSlider(parent, width, y, moved);
            slider.minValue = 0f;
            slider.maxValue = most;
            return slider;
        }

        // the settings button sits by the stash button, lower for each row of the inventory
        void PlaceSettingsButton()
        {
            if (_settingsButton == null || _stashButton == null) return;
            var stash = (RectTransform)_stashButton.transform;
            // Integer division with a minimum of 1; with 8 columns, 24 slots give 3 rows and 20
            // slots give 2.
            int rows = Mathf.Max(1, _inventorySlots.Count / InventoryColumns);
            // The button sits rows × Cell below the stash button's drop point, then is lifted 20.
            float beyond = stash.anchoredPosition.y + SideButtonDrop;
            ((RectTransform)_settingsButton.transform).anchoredPosition =
                new Vector2(stash.anchoredPosition.x, beyond - rows * Widgets.Cell + 20f);
        }

        void PaintSettings()
        {
            if (_tipsToggle != null) _tipsToggle.text = TipsOn ? Txt.T("quavevio_tutorials_on") : Txt.T("quavevio_tutorials_off");
            if (_lightSlider != null)
            {
                float strength = Mathf.Clamp01(QUAVEVIOPlugin.FrameLight.Value);
                // SetValueWithoutNotify updates the slider without calling FrameLightChanged, so
                // repainting does not loop.
                if (!Mathf.Approximately(_lightSlider.value, strength)) _lightSlider.SetValueWithoutNotify(strength);
                if (_lightLabel != null)
                    _lightLabel.text = Txt.T("quavevio_frame_light") + "   <color=#9e9178>"
                        + (strength <= 0.005f ? Txt.T("quavevio_off") : Mathf.RoundToInt(strength * 100) + "%") + "</color>";
            }
            PaintStandSliders();
            // The sweep button is shown only when DevTools is on.
            if (_sweepButton != null) _sweepButton.SetActive(QUAVEVIOPlugin.DevTools);
            if (_customBox != null && _customBox.activeSelf) PaintChoices();
        }

        void OpenSettings()
        {
            if (_settings == null) return;
            CancelDrag();
            EndTips(false);
            // Painted before showing, so the overlay opens with current values and always on the
            // main page.
            PaintSettings();
            if (_customBox != null) _customBox.SetActive(false);
            if (_mainBox != null) _mainBox.SetActive(true);
            // Moved to last among its siblings so it draws on top.
            _settings.transform.SetAsLastSibling();
            _settings.SetActive(true);
            WantLayout("settings");
        }

        // the customize page takes the main settings page's place
        void OpenCustomize()
        {
            if (_customBox == null) return;
            if (_mainBox != null) _mainBox.SetActive(false);
            _picked = -1;
            _customBox.SetActive(true);
            PaintSettings();
            // The preview started here is stopped by ShowSettingsMain or CloseSettings.
            StartPreview();
            WantLayout("customize");
        }

        // Done on an editor page puts the settings page back.
        void ShowSettingsMain()
        {
            StopPreview();
            if (_customBox != null) _customBox.SetActive(false);
            if (_mainBox != null) _mainBox.SetActive(true);
            PaintSettings();
        }

        // how much light the frame makes, from nothing at all to the full glow, in steps of a twentieth
        void FrameLightChanged(float strength)
        {
            // With 20 steps, 0.37 becomes 7.4, then 7, then 0.35.
            strength = Mathf.Round(Mathf.Clamp01(strength) * 20f) / 20f;
            // The config is written only on a real change, not on every drag tick.
            if (!Mathf.Approximately(QUAVEVIOPlugin.FrameLight.Value, strength)) QUAVEVIOPlugin.FrameLight.Value = strength;
            if (_light != null && _terminal != null)
            {
                // no light while the terminal's tier is unknown
                var colour = _light.color;
                // The light colour's alpha carries the strength; it is forced to 0 while the tier
                // is unknown.
                colour.a = _terminal.Tier == CoreTier.Unknown ? 0f : strength;
                _light.color = colour;
            }
            // The slider still holds the raw value, so this repaint moves it onto the snapped step
            // without notifying.
            PaintSettings();
        }

        void CloseSettings()
        {
            if (_settings != null) _settings.SetActive(false);
            CloseConfirm();
            StopPreview();
            // a tutorial reset shows the intro once the settings are closed
            if (_introOnClose) { _introOnClose = false; WantIntro(); }
        }

        void ToggleTips()
        {
            QUAVEVIOPlugin.ShowTips.Value = !QUAVEVIOPlugin.ShowTips.Value;
            PaintSettings();
        }

        // forgets which tutorials this player has seen, turns them on and closes the settings,
        // so the intro comes up again
        void ResetTips()
        {
            // Removing SeenKey from the player's custom data forgets which tutorials were seen.
            if (Player.m_localPlayer != null) Player.m_localPlayer.m_customData.Remove(SeenKey);
            QUAVEVIOPlugin.ShowTips.Value = true;
            _introOnClose = true;
            // If the confirm dialog comes up instead, _introOnClose stays set until the settings
            // do close.
            AskToCloseSettings();
        }

        // unsaved changes are asked about before the settings close
        void AskToCloseSettings()
        {
            // The dialog appears only when the terminal has unsaved changes and the dialog exists;
            // otherwise the settings close at once.
            if (_terminal != null && _terminal.Unsaved && _confirm != null)
            {
                // the dialog is put over everything else in the settings
                _confirm.transform.SetAsLastSibling();
                _confirm.SetActive(true);
            }
            else CloseSettings();
        }

        void CloseConfirm()
        {
            if (_confirm != null) _confirm.SetActive(false);
        }

        // throws the unsaved layout away and tells the player
        void DropUnsaved()
        {
            CloseConfirm();
            // This does nothing when there is nothing unsaved.
            if (_terminal == null || !_terminal.Unsaved) return;
            _terminal.DiscardDraft();
            var player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.Center, Txt.T("quavevio_unsaved_discarded"));
        }

        // the unsaved-changes dialog: keep editing, discard or save
        void BuildConfirm(Transform settings)
        {
            _confirm = new GameObject("confirm", typeof(RectTransform));
            _confirm.transform.SetParent(settings, false);
            Widgets.Stretch((RectTransform)_confirm.transform);
            var dim = Widgets.Fill("dim", _confirm.transform, new Color(0, 0, 0, 0.7f));
            Widgets.Stretch(dim.rectTransform);
            dim.gameObject.AddComponent<QuavevioDragSink>();

            var box = Widgets.Dialog("box", _confirm.transform, new Vector2(460f, 150f), out Transform body);
            box.gameObject.AddComponent<QuavevioDragSink>();
            Widgets.Label(body, new Vector2(20f, -14f), new Vector2(420f, 26f), 18,
                Jotunn.Managers.GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, 0f).text = Txt.T("quavevio_unsaved_changes");
            Widgets.Label(body, new Vector2(20f, -46f), new Vector2(420f, 40f), 14,
                Jotunn.Managers.GUIManager.Instance.ValheimBeige, TextAnchor.UpperLeft, 0f).text = Txt.T("quavevio_unsaved_text");
            _confirmKeep = Widgets.MakeButton(body, new Vector2(84f, -116f), 130f, Txt.T("quavevio_keep_editing"), CloseConfirm);
            Widgets.MakeButton(body, new Vector2(230f, -116f), 120f, Txt.T("quavevio_discard"),
                () => { DiscardChanges(); CloseConfirm(); CloseSettings(); });
            Widgets.MakeButton(body, new Vector2(380f, -116f), 120f, Txt.T("quavevio_save"),
                () => { if (!SaveStand()) { CloseConfirm(); return; } CloseConfirm(); CloseSettings(); });
            _confirm.SetActive(false);
        }

        // sets the hover text a slot shows, refreshing the box if that slot's tip is up
        static void Tip(QuavevioSlot slot, string topic, string text)
        {
            // A null slot is ignored, and null texts are stored as "" so StepTipBox's length
            // checks cannot fail.
            if (slot == null) { return; }
            slot.TipTopic = topic ?? "";
            slot.TipText = text ?? "";
            // The box is refreshed only when it is currently showing this slot.
            if (slot.Owner != null && slot.Owner._tipSlot == slot) slot.Owner.FillTipBox();
        }

        // the hover text goes up half a second after resting on a slot
        void TipHover(QuavevioSlot slot)
        {
            _tipSlot = slot;
            // Waits TipDelay of unscaled time; any visible box is hidden so it comes back for the
            // new slot.
            _tipDue = Time.unscaledTime + TipDelay;
            HideTipBox();
        }

        // moving off it puts it away
        void TipLeave()
        {
            _tipSlot = null;
            HideTipBox();
        }
        void HideTipBox()
        {
            if (_itemTipBox != null) _itemTipBox.SetActive(false);
        }

        // shows, fills and places the hovered slot's tooltip
        void StepTipBox()
        {
            // The box hides while nothing is hovered, the slot is inactive, something is held, the
            // delay has not passed, or both texts are empty.
            if (_tipSlot == null || !_tipSlot.isActiveAndEnabled || Holding || Time.unscaledTime < _tipDue
                || (_tipSlot.TipTopic.Length == 0 && _tipSlot.TipText.Length == 0))
            {
                HideTipBox();
                return;
            }
            // Made on first need; if it cannot be made, nothing is shown.
            if (_itemTipBox == null && !MakeTipBox()) return;
            // Filled only when it appears; later text changes come through Tip.
            if (!_itemTipBox.activeSelf)
            {
                FillTipBox();
                _itemTipBox.SetActive(true);
                _itemTipBox.transform.SetAsLastSibling();
            }
            // the box follows the pointer
            _itemTipBox.transform.position = VeltaVex.Pad.Pointer;
            // Only the first child is clamped to the screen.
            if (_itemTipBox.transform.childCount > 0)
                KeepOnScreen((RectTransform)_itemTipBox.transform.GetChild(0));
        }

        bool MakeTipBox()
        {
            if (TipPrefab == null || _panel == null) return false;
            var canvas = _panel.GetComponentInParent<Canvas>();
            // Placed under the canvas that holds the panel, or under the panel's parent when no
            // canvas is found.
            var home = canvas != null ? canvas.transform : _panel.transform.parent;
            _itemTipBox = UnityEngine.Object.Instantiate(TipPrefab, home);
            _itemTipBox.name = "QUAVEVIO_Tooltip";
            var cg = _itemTipBox.GetComponent<CanvasGroup>() ?? _itemTipBox.AddComponent<CanvasGroup>();
            // The tooltip ignores the pointer, so hover stays on the slot underneath.
            cg.blocksRaycasts = false;
            cg.interactable = false;
            // Fields are found by child name and may be null; FillTipBox checks for that.
            _itemTipTopic = TextNamed(_itemTipBox.transform, "Topic");
            _itemTipText = TextNamed(_itemTipBox.transform, "Text");
            _itemTipBox.SetActive(false);
            return true;
        }

        void FillTipBox()
        {
            if (_itemTipBox == null || _tipSlot == null) return;
            // Localized at fill time, so tokens in the tip text get resolved.
            if (_itemTipTopic != null) _itemTipTopic.text = Localization.instance.Localize(_tipSlot.TipTopic);
            if (_itemTipText != null) _itemTipText.text = Localization.instance.Localize(_tipSlot.TipText);
        }

        static TMP_Text TextNamed(Transform root, string name)
        {
            // Inactive children are included, and the first one with that name wins.
            foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
                if (t.gameObject.name == name) return t;
            return null;
        }

        // pushes the tooltip back onto the screen
        static void KeepOnScreen(RectTransform box)
        {
            // Unity's GetWorldCorners gives corner 0 as bottom-left and corner 2 as top-right.
            box.GetWorldCorners(TipCorners);
            float left = TipCorners[0].x, bottom = TipCorners[0].y, right = TipCorners[2].x, top = TipCorners[2].y;
            Vector3 push = Vector3.zero;
            if (right > Screen.width) push.x = Screen.width - right;
            // Checked after the right push, so on a box wider than the screen the left edge wins;
            // for example, right = 1980 on a 1920-wide screen gives a push of -60.
            if (left + push.x < 0f) push.x = -left;
            if (bottom < 0f) push.y = -bottom;
            // Checked last, so for a box taller than the screen the top edge wins.
            if (top + push.y > Screen.height) push.y = Screen.height - top;
            if (push != Vector3.zero) box.position += push;
        }
    }
}
