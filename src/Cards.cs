using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QUAVEVIO
{
    // One tutorial card. The keys are kept rather than the words, so a card reads the current
    // wording (a pad's, say) each time it is shown.
    internal class Lesson
    {
        private readonly string _title;
        private readonly string _text;
        // Asked each time the card is placed, so panels that move or hide are followed.
        public readonly Func<List<RectTransform>> Target;

        public Lesson(string titleKey, string textKey, Func<List<RectTransform>> target)
        {
            _title = titleKey;
            _text = textKey;
            Target = target;
        }

        public string Title => Txt.T(_title);
        public string Text => Txt.T(_text);
    }

    // One paragraph of the reading test: its words, its runes, the tick band under it.
    internal class ReadLine
    {
        public CanvasGroup Words;
        public CanvasGroup Runes;
        public CanvasGroup Check;
        public Image Tick;
        public float High;
    }

    // One line of the window's recent log; Ok lines are drawn beige, the rest red.
    internal class LogLine
    {
        public string Text;
        public bool Ok;
    }
}
