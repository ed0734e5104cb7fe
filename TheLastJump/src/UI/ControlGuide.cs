/*
 * Drives a Unity UI hint overlay with two panels that never show together: a card listing actions
 * with keycaps, and a single-line prompt. Awake reads the bindings, builds the movement labels and
 * clones the last serialized row to add one more. ShowCard and ShowPrompt each show their own
 * panel, hide the other and set its alpha. They rebuild text and sizes only when their inputs or
 * the canvas scale factor changed since the last rebuild. SetCap sizes every keycap to its text,
 * and SetMovement can make the first row taller and push the rows below it down.
 */
using System;
using TheLastJump.Bootstrap;
using TheLastJump.Networking;
using TheLastJump.Player;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastJump.UI
{
    public sealed class ControlGuide : MonoBehaviour
    {
        /// <summary>
        /// Horizontal padding added around a key's text inside its cap, and subtracted again when
        /// SetMovement computes how far to shrink the font.
        /// </summary>
        private const float CapPadding = 26f;
        private const float CapGap = 16f;

        [SerializeField] private CanvasGroup _card;
        [SerializeField] private CanvasGroup _prompt;
        [SerializeField] private Row[] _rows;
        [SerializeField] private Text _action;
        [SerializeField] private Text _key;
        private FieldBindings _bindings;
        /// <summary>
        /// _movement is the one-line keyboard movement label and _movementPairs the two-line
        /// fallback; _lastAction caches the prompt's last text.
        /// </summary>
        private string _movement, _movementPairs, _lastAction;
        private FieldCommand? _lastCommand;
        /// <summary>
        /// _cardReady false forces the next ShowCard to rebuild even if its arguments match the
        /// cached ones.
        /// </summary>
        private bool _pad, _paused, _cardReady, _promptPad, _guest, _online, _admitting;
        /// <summary>
        /// _extraHeight is the vertical space currently added for a two-line movement cap; it feeds
        /// the card height.
        /// </summary>
        private float _cardScale, _promptScale, _extraHeight;

        [Serializable]
        private struct Row
        {
            public Text Action;
            public Text Key;
        }

        private void Awake()
        {
            _bindings = SceneFlow.Options.Bindings;
            string up = _bindings.Label(FieldCommand.Up);
            string left = _bindings.Label(FieldCommand.Left);
            string down = _bindings.Label(FieldCommand.Down);
            string right = _bindings.Label(FieldCommand.Right);
            // Four one-character labels are joined with no separator; if any label is longer, all
            // four are separated by middots.
            _movement = up.Length == 1 && left.Length == 1 && down.Length == 1 && right.Length == 1
                ? up + left + down + right
                : up + " · " + left + " · " + down + " · " + right;
            _movementPairs = up + " · " + left + "\n" + down + " · " + right;

            // The clone is placed 44 units below the template, the same row pitch ShowCard uses
            // for the card height, and is appended to _rows.
            var template = _rows[_rows.Length - 1];
            var anchor = (RectTransform)template.Action.transform.parent;
            var row = Instantiate(anchor, anchor.parent, false);
            row.name = "Row 10";
            row.anchoredPosition += Vector2.down * 44f;
            Array.Resize(ref _rows, _rows.Length + 1);
            // The copy's Text components are found by the template's child names, so the new entry
            // refers to the clone and not the template; Key is looked up through its cap's name,
            // inactive children included.
            _rows[_rows.Length - 1] = new Row
            {
                Action = row.Find(template.Action.name).GetComponent<Text>(),
                Key = row.Find(template.Key.transform.parent.name).GetComponentInChildren<Text>(true)
            };
        }

        internal void UseOnlineMenu(bool admitting)
        {
            // A repeat call with the same admitting value changes nothing.
            if (_online && _admitting == admitting) return;
            _online = true;
            _admitting = admitting;
            // If the card was never built there is nothing to redo, because the next ShowCard
            // reads the new flags. Otherwise the cache is cleared, and an active card is rebuilt
            // at once with its last arguments and current alpha.
            if (!_cardReady) return;
            _cardReady = false;
            if (_card.gameObject.activeSelf) ShowCard(_pad, _paused, _card.alpha, _guest);
        }

        internal void ShowCard(bool pad, bool paused, float alpha, bool guest = false)
        {
            if (alpha <= 0f)
            {
                Hide();
                return;
            }
            _prompt.gameObject.SetActive(false);
            _card.alpha = alpha;
            _card.gameObject.SetActive(true);
            // The rebuild is skipped only when every cached input, including the canvas scale
            // factor, still matches.
            if (_cardReady && _pad == pad && _paused == paused && _guest == guest && _cardScale == _rows[0].Key.canvas.scaleFactor) return;

            _cardReady = true;
            _pad = pad;
            _paused = paused;
            _guest = guest;
            _cardScale = _rows[0].Key.canvas.scaleFactor;
            // The talk row is listed only for a player who is neither a guest nor in admitting
            // mode.
            bool canTalk = !guest && !_admitting;
            // Paused shows 10 rows, or 9 without the talk row; otherwise 6.
            int shown = paused ? (canTalk ? 10 : 9) : 6;
            // SetMovement runs first so _extraHeight is current before the height is set: 10 rows
            // with no extra gives 77 + 440 = 517.
            SetMovement(pad);
            ((RectTransform)_card.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 77 + shown * 44 + _extraHeight);
            for (int i = 0; i < _rows.Length; i++) _rows[i].Action.transform.parent.gameObject.SetActive(i < shown);

            SetRow(1, "Sprinten", _bindings.Label(FieldCommand.Sprint, pad));
            SetRow(2, "Sprung · 2× hechten", _bindings.Label(FieldCommand.Jump, pad));
            SetRow(3, "Kamera drehen", pad ? "R-Stick" : "Maus");
            SetRow(4, "Zoomen", pad ? "Steuerkreuz" : "Mausrad");
            if (paused)
            {
                // The paused rows fill indices 5 to 9 when canTalk and 5 to 8 otherwise, matching
                // the row counts chosen above.
                int index = 5;
                if (canTalk) SetRow(index++, "Bär ansprechen", _bindings.Label(FieldCommand.StartRound, pad));
                SetRow(index++, "Rangliste", _bindings.Label(FieldCommand.Stats, pad));
                SetRow(index++, "Weiterspielen", pad ? "Start" : "Esc");
                SetRow(index++, "Hauptmenü", _bindings.Label(FieldCommand.ReturnToMenu, pad));
                SetRow(index, "Power-up", _bindings.Label(FieldCommand.Power, pad));
            }
            else SetRow(5, guest || _online ? "Menü" : "Pause", pad ? "Start" : "Esc");
        }

        /// <summary>
        /// Fills row 0 with the movement keys. A pad shows a single label. The keyboard tries one
        /// line, then two lines, and finally a smaller font.
        /// </summary>
        private void SetMovement(bool pad)
        {
            var row = _rows[0];
            row.Action.text = "Laufen";
            float actionField = ((RectTransform)row.Action.transform.parent).rect.width;
            // capSpace is the width left for the cap after the action text and the gap.
            float capSpace = actionField - Mathf.Ceil(row.Action.preferredWidth) - CapGap;
            // The font size is reset to row 1's size first, so a shrink from an earlier call does
            // not carry over.
            row.Key.fontSize = _rows[1].Key.fontSize;
            float width = SetCap(row.Key, pad ? _bindings.Label(FieldCommand.Up, true) : _movement);
            float extra = 0f;
            if (!pad && width > capSpace)
            {
                width = SetCap(row.Key, _movementPairs);
                if (width > capSpace)
                {
                    // Padding is fixed, so only the text part is scaled: with capSpace 126 and
                    // width 176 the factor is 100/150, turning font 24 into 16. The result is
                    // floored and never goes below resizeTextMinSize, so the text can still
                    // overflow at the minimum size.
                    float scale = (capSpace - CapPadding) / (width - CapPadding);
                    row.Key.fontSize = Mathf.Max(row.Key.resizeTextMinSize, Mathf.FloorToInt(row.Key.fontSize * scale));
                    SetCap(row.Key, _movementPairs);
                }
                // Half the two-line text height becomes the extra; a preferred height of 50 gives
                // 25.
                extra = Mathf.Ceil(row.Key.preferredHeight * 0.5f);
            }
            if (extra == _extraHeight) return;

            // The delta is negative when the extra shrinks, for example on a switch to pad, which
            // gives back the previous extra.
            float delta = extra - _extraHeight;
            _extraHeight = extra;
            var layoutRow = (RectTransform)row.Key.transform.parent;
            layoutRow.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layoutRow.rect.height + delta);
            // Row 0 moves down by half the delta and every later row by the full delta, so the
            // rows below clear the taller cap.
            for (int i = 0; i < _rows.Length; i++)
                ((RectTransform)_rows[i].Action.transform.parent).anchoredPosition += Vector2.down * (i == 0 ? delta * 0.5f : delta);
        }

        private void SetRow(int index, string action, string key)
        {
            _rows[index].Action.text = action;
            SetCap(_rows[index].Key, key);
        }

        /// <summary>
        /// Copies row 1's cap into the given parent, anchored to its top-right corner with a
        /// right-center pivot, and returns the copy's Text for use with SetCap.
        /// </summary>
        internal Text CreateKeycap(RectTransform parent)
        {
            var instance = Instantiate((RectTransform)_rows[1].Key.transform.parent, parent, false);
            instance.name = "Keycap";
            instance.anchorMin = instance.anchorMax = Vector2.one;
            instance.pivot = new Vector2(1f, 0.5f);
            return instance.GetComponentInChildren<Text>(true);
        }

        /// <summary>
        /// Rich text is turned off so the key string shows literally. The cap is the text width
        /// rounded up plus 26, but at least 40: a text width of 13.2 gives 14 + 26 = 40. The width
        /// is returned so callers can fit the rest of the layout around it.
        /// </summary>
        internal static float SetCap(Text label, string key)
        {
            label.supportRichText = false;
            label.text = key;
            float width = Mathf.Max(40f, Mathf.Ceil(label.preferredWidth) + CapPadding);
            ((RectTransform)label.transform.parent).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            return width;
        }

        internal void ShowPrompt(string action, FieldCommand? command = null, bool pad = false, float alpha = 1f)
        {
            if (alpha <= 0f)
            {
                Hide();
                return;
            }
            _card.gameObject.SetActive(false);
            _prompt.gameObject.SetActive(true);
            _prompt.alpha = alpha;
            // The same cache idea as ShowCard: text, command, pad flag and scale factor must all
            // match to skip the relayout.
            if (_lastAction == action && _lastCommand == command && _promptPad == pad && _promptScale == _action.canvas.scaleFactor) return;

            _lastAction = action;
            _lastCommand = command;
            _promptPad = pad;
            _promptScale = _action.canvas.scaleFactor;
            _action.text = action;
            _key.transform.parent.gameObject.SetActive(command != null);
            // The cap width plus the gap, or zero when there is no command and the cap is hidden.
            float width = command != null ? SetCap(_key, _bindings.Label(command.Value, pad)) + CapGap : 0f;
            // Shifting the action text right by half the cap space, then sizing the panel to text
            // + cap + 52, keeps the text and cap together in the middle.
            _action.rectTransform.anchoredPosition = new Vector2(width * 0.5f, 0f);
            ((RectTransform)_prompt.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Ceil(_action.preferredWidth) + width + 52f);
        }

        internal void Hide()
        {
            _card.gameObject.SetActive(false);
            _prompt.gameObject.SetActive(false);
        }
    }
}
