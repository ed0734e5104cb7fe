/*
 * Builds and updates a power-up HUD made of uGUI objects created in code. One card shows the held
 * power-up with its key and action hint, and a set of badges counts down active effects. Present
 * is called with the full current state; it shows or hides the root, rebuilds the card only when
 * its inputs differ from cached values, and lays badges out left to right in up to two rows.
 * Names, icons and badges are indexed by the power-up kind's integer value minus one.
 */
using TheLastJump.PowerUps;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastJump.UI {
    internal sealed class PowerUpHud {
        /// <summary>
        /// Index i belongs to kind value i + 1; Badge gives index 0, 1 and 10 special text and
        /// widths.
        /// </summary>
        static readonly string[] Names = {
            "Schild", "Seil-Turbo", "Doppelte Punkte", "Wirbelwind",
            "Riesenapfel", "Honigfalle", "Platztausch", "Falscher Rückenwind", "Verkehrte Welt",
            "Donnerpilz", "Blätterregen",
        };
        static readonly Color32 Panel = new Color32(13, 49, 50, 233);
        static readonly Color32 Gold = new Color32(255, 210, 111, 255);
        static readonly Color32 Cream = new Color32(255, 247, 225, 255);
        static readonly Color32 Mint = new Color32(192, 230, 211, 255);
        readonly Sprite[] _icons;
        readonly RectTransform _root, _card, _cap, _effects;
        readonly Image _item;
        readonly Text _name, _key, _action;
        readonly Badge _shield, _turbo, _points, _sticky, _gust, _reverse, _stumble, _leaves;
        /// <summary>
        /// These fields cache what the card last showed, and Present compares against them to skip
        /// ShowItem when nothing changed.
        /// </summary>
        PowerUpKind _held;
        bool _aiming, _targeted;
        string _binding;
        bool _ready;
        float _scale;

        public PowerUpHud(RectTransform hudRoot, Font font, Sprite[] icons) {
            // ShowItem and Make index icons in parallel with Names, so the lengths must match.
            if (icons == null || icons.Length != Names.Length)
                throw new System.ArgumentException("Expected one sprite for each power-up.", nameof(icons));
            _icons = icons;
            // Zero-sized and anchored bottom-left, so children are placed as offsets from its
            // lower-left corner.
            _root = Rect(hudRoot, "Power-ups", 36f, 36f, 0f, 0f);
            _root.gameObject.SetActive(false);
            _card = Rect(_root, "Inventory", 0f, 0f, 300f, 98f);
            Fill(_card, Panel);
            _item = Fill(Rect(_card, "Item", 10f, 10f, 78f, 78f), Color.white);
            Fill(Rect(_card, "Trim", 97f, 16f, 2f, 66f), new Color32(241, 190, 100, 145));
            _name = Label(_card, font, "Name", 114f, 51f, 230f, 38f, 26, Gold);
            _action = Label(_card, font, "Action", 114f, 13f, 145f, 33f, 20, Cream);
            _cap = Rect(_card, "Keycap", 114f, 14f, 42f, 31f);
            Fill(_cap, new Color32(255, 241, 199, 255));
            var shadow = _cap.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color32(184, 138, 66, 234);
            shadow.effectDistance = new Vector2(0f, -2.5f);
            _key = Label(_cap, font, "Key", 0f, 0f, 42f, 31f, 18, Panel, TextAnchor.MiddleCenter);
            _card.gameObject.SetActive(false);
            // Effects sit at the root origin while no card is shown; Present raises them by 106
            // when the card is visible.
            _effects = Rect(_root, "Effects", 0f, 0f, 0f, 0f);
            _shield = Make(PowerUpKind.Shield);
            _turbo = Make(PowerUpKind.Turbo);
            _points = Make(PowerUpKind.DoublePoints);
            _sticky = Make(PowerUpKind.Honey);
            _gust = Make(PowerUpKind.Gust);
            _reverse = Make(PowerUpKind.Reverse);
            _stumble = Make(PowerUpKind.Thunder);
            _leaves = Make(PowerUpKind.Leaves);

            Badge Make(PowerUpKind kind) {
                // Kind value minus one selects the icon and name and decides the badge's special
                // format.
                int index = (int) kind - 1;
                return new Badge(_effects, font, icons[index], index);
            }
        }

        internal void Hide() => _root.gameObject.SetActive(false);

        public void Present(bool visible, PowerUpKind held, string key, bool canActivate, bool shield,
            float turboLeft, float doubleLeft, TrickState tricks, int slot, TrickTuning tuning,
            TrickAiming aim) {
            bool item = held != PowerUpKind.None;
            // Aiming counts only while the aim preview is for the held kind.
            bool aiming = aim != null && aim.Active && aim.Preview.Kind == held;
            bool targeted = aiming && aim.HasTarget;
            float gustLeft = 0f;
            // A negative slot gives a default status, and the loop below does not run, so no
            // effect badges appear.
            TrickStatus status = slot < 0 ? default : tricks.Players[slot];
            // Looks for a started gust cast on this player; if several match, the last one in the
            // array sets the time. With GustSeconds 5 and age 1.2 it leaves 3.8, shown as 4 s.
            for (int i = 0; slot >= 0 && i < tricks.Count; i++) {
                ref TrickCast cast = ref tricks.Casts[i];
                float age = cast.ActiveTime(tuning);
                if (cast.Target == slot && age >= 0f && cast.Kind == PowerUpKind.Gust)
                    gustLeft = tuning.GustSeconds - age;
            }
            bool effects = gustLeft > 0f || status.Reversed > 0f || status.Sticky > 0f || status.LeafMetres > 0f || status.Stumble > 0f;
            // The root is shown only when allowed and there is at least one thing to display.
            bool presented = visible && (item || effects || shield || turboLeft > 0f || doubleLeft > 0f);
            if (_root.gameObject.activeSelf != presented) _root.gameObject.SetActive(presented);
            if (!presented) return;
            // Compared with the previous held kind, so the card and offset change only when having
            // an item changes.
            if (item != (_held != PowerUpKind.None)) {
                _card.gameObject.SetActive(item);
                _effects.anchoredPosition = new Vector2(0f, item ? 106 : 0);
            }
            // A change in canvas scale factor also triggers a rebuild, since ShowItem measures
            // preferred text widths.
            if (item && (_held != held || _binding != key || _ready != canActivate || _aiming != aiming
                || _targeted != targeted || _scale != _name.canvas.scaleFactor)) {
                _aiming = aiming;
                _targeted = targeted;
                ShowItem(held, key, canActivate);
            }
            _held = held;
            // First row holds shield, turbo and double points. Each Place returns the next free x,
            // and a hidden badge takes no space.
            float x = _shield.Place(0f, shield ? 1 : 0);
            x = _turbo.Place(x, Mathf.CeilToInt(turboLeft));
            x = _points.Place(x, Mathf.CeilToInt(doubleLeft));
            // The second row goes up 62 (badge height 56 plus a gap) only when the first row has a
            // badge; otherwise it sits at 0.
            float second = x == 0 ? 0 : 62;
            x = _sticky.Place(0f, Mathf.CeilToInt(status.Sticky), second);
            x = _gust.Place(x, Mathf.CeilToInt(gustLeft), second);
            x = _reverse.Place(x, Mathf.CeilToInt(status.Reversed), second);
            x = _stumble.Place(x, Mathf.CeilToInt(status.Stumble), second);
            _leaves.Place(x, Mathf.CeilToInt(status.LeafMetres), second);
        }

        void ShowItem(PowerUpKind held, string key, bool ready) {
            _ready = ready;
            _binding = key;
            _scale = _name.canvas.scaleFactor;
            int icon = (int) held - 1;
            _item.sprite = _icons[icon];
            _name.text = Names[icon];
            bool showKey = ready && !string.IsNullOrEmpty(key);
            _cap.gameObject.SetActive(showKey);
            float indent = 0f;
            if (showKey) {
                _key.text = key;
                // The key cap is at least 42 wide, or else the rounded text width plus 22; a
                // preferred width of 30.4 gives 53.
                float keyWidth = Mathf.Max(42f, Mathf.Ceil(_key.preferredWidth) + 22f);
                _cap.sizeDelta = _key.rectTransform.sizeDelta = new Vector2(keyWidth, 31f);
                // Shifts the action label right by the cap width plus a 13 gap.
                indent = keyWidth + 13f;
            }
            // Priority order is already active, then aiming (with or without a target), then aim
            // needed, then activate with a key, else ready.
            _action.text = !ready ? "Schon aktiv" : _aiming ? (_targeted ? "Loslassen" : "Kein Ziel im Blick")
                : TrickRules.NeedsAim(held) ? "Halten zum Zielen" : showKey ? "Aktivieren" : "Bereit";
            _action.color = ready ? Cream : Mint;
            _action.rectTransform.anchoredPosition = new Vector2(114f + indent, 13f);
            float textWidth = Mathf.Max(_name.preferredWidth, indent + _action.preferredWidth);
            // Card width is the 114 left column plus at least 150 of text plus a 21 margin; text
            // of 200 gives 335.
            _card.sizeDelta = new Vector2(114f + Mathf.Max(150f, Mathf.Ceil(textWidth)) + 21f, 98f);
        }

        static RectTransform Rect(RectTransform parent, string name, float x, float y, float width, float height) {
            var rectTransform = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rectTransform.gameObject.layer = parent.gameObject.layer;
            rectTransform.SetParent(parent, false);
            // Anchors and pivot at the bottom-left make x and y offsets from the parent's
            // lower-left corner.
            rectTransform.anchorMin = rectTransform.anchorMax = rectTransform.pivot = Vector2.zero;
            rectTransform.anchoredPosition = new Vector2(x, y);
            rectTransform.sizeDelta = new Vector2(width, height);
            return rectTransform;
        }

        static Image Fill(RectTransform rect, Color32 color) {
            var image = rect.gameObject.AddComponent<Image>();
            // HUD graphics never catch pointer raycasts.
            image.raycastTarget = false;
            image.color = color;
            return image;
        }

        static Text Label(RectTransform parent, Font font, string name, float x, float y, float width,
            float height, int size, Color32 color, TextAnchor alignment = TextAnchor.MiddleLeft) {
            var text = Rect(parent, name, x, y, width, height).gameObject.AddComponent<Text>();
            text.font = font;
            text.fontStyle = FontStyle.Bold;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            // Text overflows instead of wrapping or clipping, because widths are set by the
            // callers.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = false;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// A single effect badge that shows itself, moves itself and updates its text only when its
        /// input changes.
        /// </summary>
        sealed class Badge {
            readonly RectTransform _rect;
            readonly Text _value;
            readonly bool _permanent;
            readonly float _width;
            int _seconds;
            float _left, _bottom;
            readonly bool _metres, _rope;
            public Badge(RectTransform parent, Font font, Sprite sprite, int index) {
                // Index 0 shows "Aktiv" in mint, index 1 is wider and names the rope turbo, and
                // index 10 counts metres rather than seconds.
                _permanent = index == 0;
                _rope = index == 1;
                _metres = index == 10;
                _width = _permanent ? 119 : _rope ? 222 : 106;
                _rect = Rect(parent, Names[index], 0f, 0f, _width, 56f);
                Fill(_rect, Panel);
                Fill(Rect(_rect, "Icon", 7f, 6f, 44f, 44f), Color.white).sprite = sprite;
                _value = Label(_rect, font, "Status", 51f, 0f, _width - 58f, 56f, 20, Cream, TextAnchor.MiddleCenter);
                _rect.gameObject.SetActive(false);
            }
            /// <summary>
            /// Hides itself and returns x unchanged when seconds is zero or less; otherwise it
            /// places itself at x and returns x plus width plus 7, so a shield at 0 leaves the next
            /// badge at 126.
            /// </summary>
            public float Place(float x, int seconds, float y = 0f) {
                if (seconds <= 0) {
                    if (_seconds > 0) _rect.gameObject.SetActive(false);
                    _seconds = 0;
                    return x;
                }
                if (_seconds == 0) _rect.gameObject.SetActive(true);
                // The position is written only when x or y differs from the cached values.
                if (_left != x || _bottom != y) _rect.anchoredPosition = new Vector2(_left = x, _bottom = y);
                if (_seconds != seconds) {
                    _seconds = seconds;
                    _value.text = _permanent ? "Aktiv" : _metres ? seconds + " m"
                        : _rope ? "Seil-Turbo   " + seconds + " s" : seconds + " s";
                    // Counts of 2 or less turn gold as a warning; the permanent badge stays mint.
                    _value.color = _permanent ? Mint : seconds <= 2 ? Gold : Cream;
                }
                return x + _width + 7f;
            }
        }
    }
}
