/*
 * Builds uGUI panels at runtime under the template image's parent: a connection status panel, a
 * lobby-code invitation and a host admission panel. Present is given the current connection state.
 * It rewrites the count, ping and loss texts when their values change, hides everything while
 * table is true, and calls Arrange only when layout-relevant state or the canvas scale factor
 * differs from the cached copy. Arrange shows, positions and sizes the panels from those cached
 * fields. PlaceKey positions keycaps made by ControlGuide and returns their measured widths, which
 * Arrange uses to fit the neighbouring labels.
 */
using TheLastJump.Player;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastJump.UI
{
    /// <summary>Screen-space panels for the connection status, the lobby code and host admission.</summary>
    internal sealed class ConnectionHud
    {
        private static readonly Color32 Gold = new Color32(255, 210, 111, 255);
        private static readonly Color32 Cream = new Color32(255, 247, 225, 255);
        private static readonly Color32 Mint = new Color32(192, 230, 211, 255);
        /// <summary>
        /// Width of the status panel; labels that fill it use Width - 40 to leave a 20-unit inset
        /// on each side.
        /// </summary>
        private const float Width = 346f;
        private const float Inset = 20f;
        /// <summary>
        /// Shared width of the invitation and admission panels.
        /// </summary>
        private const float MenuWidth = 490f;

        private readonly FieldBindings _bindings;
        private readonly RectTransform _root, _status, _invitation, _admission;
        private readonly Text _group, _ping, _loss, _hint, _menuKey, _ongoing, _code, _copy, _selected;
        private readonly Text _choose, _left, _right, _admit;
        private readonly Font _font;
        /// <summary>
        /// Values cached from the last Present; _ready stays false until the first call, so that
        /// call always arranges.
        /// </summary>
        private bool _ready, _host, _connected, _menu, _pad, _active;
        private int _count, _capacity, _pingMs, _lossPercent;
        private string _waiting, _lobbyCode;
        /// <summary>
        /// Canvas scale factor at the last Arrange; a change on its own triggers a new Arrange.
        /// </summary>
        private float _scale;
        internal ConnectionHud(Image template, Font font, ControlGuide guide, FieldBindings bindings)
        {
            _font = font;
            _bindings = bindings;
            // The root stretches over its whole parent, with no offset or extra size.
            _root = Rect(template.transform.parent, "Connection");
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.anchoredPosition = Vector2.zero;
            _root.sizeDelta = Vector2.zero;

            _status = Panel(template, "Status");
            _group = Label(_status, "Group", 20, Gold, Inset, 26f, 114f, TextAnchor.MiddleLeft);
            _ping = Label(_status, "Ping", 18, Mint, 138f, 26f, 188f, TextAnchor.MiddleRight);
            _loss = Label(_status, "Missing updates", 17, Cream, Inset, 54f, Width - 40f, TextAnchor.MiddleLeft);
            // The hint sits almost where the loss row does, but the two never show together: loss
            // shows only for connected guests, and a guest's waiting text is cleared, so its hint
            // shows only while disconnected.
            _hint = Label(_status, "Action", 18, Cream, Inset, 61f, 220f, TextAnchor.MiddleLeft);
            // CreateKeycap returns the text inside a keycap object, so Arrange toggles and moves
            // that text's parent.
            _menuKey = guide.CreateKeycap(_status);
            // A vertical offset of 0 is a placeholder; Arrange moves this label below the rows it
            // shows.
            _ongoing = Label(_status, "Round", 18, Gold, Inset, 0f, Width - 40f,
                TextAnchor.MiddleLeft);
            _ongoing.text = "Runde läuft weiter";

            _invitation = Panel(template, "Invitation");
            // Pinned to the top-left corner by anchor and pivot.
            _invitation.anchorMin = _invitation.anchorMax = _invitation.pivot = Vector2.up;
            _invitation.anchoredPosition = new Vector2(32f, -24f);
            _invitation.sizeDelta = new Vector2(MenuWidth, 106f);
            var inviteTitle = Label(_invitation, "Title", 21, Gold, 24f, 32f, 235f, TextAnchor.MiddleLeft);
            inviteTitle.text = "Lobbycode";
            _copy = guide.CreateKeycap(_invitation);
            var copyLabel = Label(_invitation, "Copy", 18, Cream, 374f, 32f, 92f, TextAnchor.MiddleLeft);
            copyLabel.text = "Kopieren";
            _code = Label(_invitation, "Code", 20, Cream, 24f, 72f, 442f, TextAnchor.MiddleLeft);

            // The admission panel's position and height are set in Arrange, according to the
            // invitation and the waiting name.
            _admission = Panel(template, "Admission");
            _admission.anchorMin = _admission.anchorMax = _admission.pivot = Vector2.up;
            var title = Label(_admission, "Title", 19, Mint, 24f, 28f, 352f,
                TextAnchor.MiddleLeft);
            title.text = "Wartet auf Freigabe";
            _selected = Label(_admission, "Courier", 26, Gold, 24f, 61f, 352f,
                TextAnchor.MiddleLeft);
            _choose = Label(_admission, "Select", 19, Cream, 24f, 152f, 165f, TextAnchor.MiddleLeft);
            _left = guide.CreateKeycap(_admission);
            _right = guide.CreateKeycap(_admission);
            var admit = Label(_admission, "Admit", 19, Cream, 24f, 108f, 200f, TextAnchor.MiddleLeft);
            admit.text = "Freigeben";
            _admit = guide.CreateKeycap(_admission);
        }

        internal void Present(bool host, string code, bool connected, int count, int capacity,
            int pingMs, int lossPercent, bool menu, bool pad, string waiting, bool active, bool table)
        {
            // The root is toggled only when its state differs; with table true the method returns
            // early, leaving the cached state unchanged.
            if (_root.gameObject.activeSelf == table) _root.gameObject.SetActive(!table);
            if (table) return;

            // True on the first call or when host or connection status flips, which forces every
            // text and the layout to refresh.
            var changed = !_ready || _host != host || _connected != connected;
            if (changed || _count != count || _capacity != capacity)
                _group.text = connected ? $"{(host ? "Host" : "Gast")}  {count}/{capacity}" : "Verbinden …";
            if (connected && (changed || _pingMs != pingMs))
            {
                var pingLabel = host ? "Max. Gast-Ping" : "Ping";
                // A negative ping means unknown: -1 gives "Ping  –", 45 gives "Ping  45 ms", and a
                // host sees "Max. Gast-Ping".
                _ping.text = pingMs < 0 ? pingLabel + "  –" : $"{pingLabel}  {pingMs} ms";
            }

            if (connected && !host && (changed || _lossPercent != lossPercent))
                _loss.text = lossPercent < 0
                    ? "Fehlende Zustandsmeldungen  –"
                    : $"Fehlende Zustandsmeldungen  {lossPercent} %";
            // The numbers are cached even when the early return below skips Arrange.
            _count = count;
            _capacity = capacity;
            _pingMs = pingMs;
            _lossPercent = lossPercent;
            // The waiting name and lobby code are cleared where they cannot be shown, so changes
            // to them then do not trigger Arrange.
            if (!host || !connected) waiting = null;
            if (!host || !connected || !menu) code = null;
            if (!changed && _menu == menu && _waiting == waiting && _pad == pad && _active == active && _lobbyCode == code && _scale == _group.canvas.scaleFactor) return;
            _ready = true;
            _connected = connected;
            _host = host;
            _menu = menu;
            _pad = pad;
            _waiting = waiting;
            _active = active;
            _lobbyCode = code;
            _scale = _group.canvas.scaleFactor;
            Arrange();
        }

        private void Arrange()
        {
            // returning means connected with the menu open; helping means disconnected (cancel
            // hint) or a waiting player while the menu is closed.
            var returning = _connected && _menu;
            var answering = !string.IsNullOrEmpty(_waiting);
            var helping = !_connected || answering && !_menu;
            _status.anchorMin = _status.anchorMax = _status.pivot =
                _connected ? Vector2.one : Vector2.one * 0.5f;
            _status.anchoredPosition = _connected
                ? new Vector2(-32f, -24f) : Vector2.zero;
            // The group label widens to the full panel width when the ping label is hidden.
            _group.rectTransform.sizeDelta = new Vector2(_connected ? 114f : Width - 40f, 32f);
            _ping.gameObject.SetActive(_connected);
            _loss.gameObject.SetActive(_connected && !_host);
            _menuKey.transform.parent.gameObject.SetActive(helping);
            _hint.gameObject.SetActive(helping);
            if (helping)
            {
                var keycap = PlaceKey(_menuKey, _pad ? "Start" : "Esc", Inset, 61f);
                // The hint fills what remains after the keycap: with a 50-unit keycap it gets 306
                // - 50 - 12 = 244.
                _hint.rectTransform.sizeDelta = new Vector2(Width - 40f - keycap - 12f, 32f);
                _hint.text = _connected
                    ? _waiting + "   ·   Freigaben"
                    : "Abbrechen";
            }
            // Panel height: 94 with the hint row, 52 for a connected host with no loss row, and 78
            // for a connected guest.
            var rows = helping ? 94f : _host ? 52f : 78f;
            _ongoing.gameObject.SetActive(returning && _active);
            if (returning && _active)
            {
                // The ongoing-round line goes 8 below the current bottom, and the panel grows by
                // 34.
                _ongoing.rectTransform.anchoredPosition = new Vector2(Inset, -rows - 8f);
                rows += 34f;
            }
            _status.sizeDelta = new Vector2(Width, rows);

            var invitation = !string.IsNullOrEmpty(_lobbyCode);
            _invitation.gameObject.SetActive(invitation);
            _code.text = _lobbyCode;
            // The copy keycap shows "Strg+C" or "C", depending on the bindings.
            if (invitation) PlaceKey(_copy, _bindings.CopyWithControl ? "Strg+C" : "C", 128f, 32f);

            _admission.gameObject.SetActive(returning && answering);
            if (!returning || !answering) return;
            // Under the invitation, the admission panel starts at 144, which is the invitation's
            // 24 offset plus its 106 height plus a 14 gap.
            _admission.anchoredPosition = new Vector2(32f, invitation ? -144f : -24f);
            _selected.text = _waiting;
            PlaceKey(_admit, _bindings.Label(FieldCommand.StartRound, _pad), 24f, 108f);
            // A '/' in the waiting text switches to the choice layout, which adds a selection row
            // and raises the height from 146 to 190.
            var choice = _waiting.IndexOf('/') >= 0;
            _admission.sizeDelta = new Vector2(MenuWidth, choice ? 190f : 146f);
            _choose.gameObject.SetActive(choice);
            _left.transform.parent.gameObject.SetActive(choice);
            // With a gamepad only one keycap shows, and its text says left/right; a keyboard shows
            // both the Right and the Left key.
            _right.transform.parent.gameObject.SetActive(choice && !_pad);
            if (!choice) return;
            _choose.text = _pad ? "Auswählen (links/rechts)" : "Auswählen";
            var offset = 24f;
            // The offset grows by the Right keycap's width plus 8, so the Left keycap is placed
            // beside it.
            if (!_pad) offset += PlaceKey(_right, _bindings.Label(FieldCommand.Right, false), offset, 152f) + 8f;
            var keys = PlaceKey(_left, _bindings.Label(FieldCommand.Left, _pad), offset, 152f);
            // The selection label takes the rest of the row; 466 is MenuWidth minus the 24 inset.
            _choose.rectTransform.sizeDelta = new Vector2(466f - offset - keys - 12f, 32f);
        }

        /// <summary>Places a measured keyboard key or gamepad face button and returns its width.</summary>
        private static float PlaceKey(Text label, string key, float right, float down)
        {
            ((RectTransform)label.transform.parent).anchoredPosition = new Vector2(-right, -down);
            // The returned width lets callers size the labels next to the keycap.
            return ControlGuide.SetCap(label, key);
        }

        private RectTransform Panel(Image template, string name)
        {
            var panel = Rect(_root, name);
            var image = panel.gameObject.AddComponent<Image>();
            // Panels are decorative, so they do not catch pointer input.
            image.raycastTarget = false;
            image.color = template.color;
            image.sprite = template.sprite;
            image.type = template.type;
            // The panel copies the template's look so that it matches the existing UI.
            image.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
            return panel;
        }

        private Text Label(RectTransform parent, string name, int size, Color32 color,
            float left, float down, float width, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            var rect = Rect(parent, name);
            // With a top-left anchor and a left-middle pivot, left and down measure from the
            // panel's top-left corner to the label's left edge at mid-height.
            rect.anchorMin = rect.anchorMax = Vector2.up;
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(left, -down);
            rect.sizeDelta = new Vector2(width, 32f);
            var text = rect.gameObject.AddComponent<Text>();
            text.raycastTarget = false;
            text.supportRichText = false;
            text.font = _font;
            text.fontStyle = FontStyle.Bold;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            // Best fit shrinks long text from the given size down to 14 so it fits the fixed
            // width.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 14;
            text.resizeTextMaxSize = size;
            return text;
        }

        private static RectTransform Rect(Transform parent, string name)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // The new object takes its parent's layer, and SetParent with false keeps its local
            // values instead of preserving its world position.
            rect.gameObject.layer = parent.gameObject.layer;
            rect.SetParent(parent, false);
            return rect;
        }
    }
}
