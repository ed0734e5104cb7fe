/*
 * Builds a dialog panel, hidden at first, at the bottom centre of the given root. It holds a
 * speaker name, a question, and two key hints, each a keycap followed by a label. Present can be
 * called repeatedly: it shows or hides the panel from the conversation's Open flag. It rewrites
 * and re-lays out the texts only when the panel becomes visible, the pad flag flips, or the canvas
 * scale factor changes. The hints are laid out left to right by Action, which returns its right
 * edge so the next hint and the panel width can follow it.
 */
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Player;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastJump.UI;

internal sealed class KeeperDialog
{
    private readonly UnityEngine.RectTransform _panel;
    private readonly Text _speaker;
    private readonly Text _question;
    private readonly Text _confirm;
    private readonly Text _later;
    private readonly Text _startKey;
    private readonly Text _backKey;
    private bool _pad;
    private float _scale;
    private readonly Color32 _gold = new(0xff, 0xd4, 0x77, 0xff);
    private readonly Color32 _cream = new(0xff, 0xf6, 0xde, 0xff);

    internal KeeperDialog(RectTransform root, Image sample, Font font, ControlGuide guide)
    {
        _panel = new GameObject("Keeper dialog", typeof(RectTransform)).transform as RectTransform;
        _panel.SetParent(root, false);
        _panel.gameObject.layer = root.gameObject.layer;
        _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0f);
        _panel.anchoredPosition = new Vector2(0f, 60f);
        _panel.sizeDelta = new Vector2(628f, 196f);
        var panel = _panel.gameObject.AddComponent<Image>();
        panel.sprite = sample.sprite;
        panel.type = sample.type;
        panel.pixelsPerUnitMultiplier = sample.pixelsPerUnitMultiplier;
        panel.raycastTarget = false;
        panel.color = new Color32(0x0d, 0x31, 0x32, 0xf6);
        _speaker = Label("Speaker", font, 26, 37, _gold);
        _question = Label("Question", font, 31, 82, _cream);
        _startKey = guide.CreateKeycap(_panel);
        _backKey = guide.CreateKeycap(_panel);
        _backKey.transform.parent.name = "Cancel key";
        _confirm = Label("Confirm", font, 24, 145, _gold);
        _confirm.text = "Los geht’s";
        _later = Label("Cancel", font, 23, 145, new Color32(0xbc, 0xdf, 0xd0, 0xff));
        _later.text = "Später";
        _panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// A null visit counts the same as a closed one.
    /// </summary>
    internal void Present(KeeperConversation visit, ContestKind mode, bool pad)
    {
        var show = visit is not null && visit.Open;
        var changed = _panel.gameObject.activeSelf != show;
        if (changed) _panel.gameObject.SetActive(show);
        // Returns when the panel is hidden or nothing it tracks has changed. Caching the scale
        // factor makes a canvas rescale trigger a fresh measurement of the text widths.
        if (!show || (!changed && _pad == pad && _scale == _question.canvas.scaleFactor)) return;
        _scale = _question.canvas.scaleFactor;
        _pad = pad;
        _speaker.text = visit.Name;
        _question.text = mode switch
        {
            ContestKind.Race => "Lust auf ein Punkterennen?",
            ContestKind.Thief => "Wie wär’s mit einer Runde Punktedieb?",
            _ => "Bereit für eine Runde Punktejagd?",
        };
        // For example, a question measuring 600.3 gives 601 + 76 = 677, which is wider than the
        // 620 minimum, so the width is 677.
        var width = Mathf.Max(620f, Mathf.Ceil(_question.preferredWidth) + 76f);
        var start = Action(_startKey, SceneFlow.Options.Bindings.Label(FieldCommand.StartRound, pad), _confirm, 38f);
        // The cancel hint starts at least 48 past the end of the confirm label, or at 54% of the
        // width if that is further. With width 677 that is 365.58, so a confirm label ending at
        // 250 leaves the cancel hint at 365.58.
        var close = Action(_backKey, pad ? "Start" : "Esc", _later, Mathf.Max(start + 48f, width * 0.54f));
        // The panel widens past the question width only if the cancel label plus a 38 margin
        // sticks out further.
        _panel.sizeDelta = new Vector2(Mathf.Max(width, close + 38f), 196f);
    }

    /// <summary>
    /// Places the keycap's parent frame, the part that CreateKeycap attaches under the panel, at x
    /// on the row 145 below the top edge. It then puts the label 15 past the cap width returned by
    /// SetCap and returns the label's right edge.
    /// </summary>
    private static float Action(Text key, string binding, Text label, float x)
    {
        var frame = key.transform.parent as RectTransform;
        frame.anchorMin = frame.anchorMax = Vector2.up;
        frame.pivot = new Vector2(0f, 0.5f);
        frame.anchoredPosition = new Vector2(x, -145f);
        x += ControlGuide.SetCap(key, binding) + 15f;
        label.rectTransform.anchoredPosition = new Vector2(x, -145f);
        return x + label.preferredWidth;
    }

    /// <summary>
    /// The y value counts downward from the top edge, and every label starts 38 in from the left.
    /// Overflow lets the text run past its 535-wide box, so preferredWidth reports the full text
    /// length that the layout sizes from.
    /// </summary>
    private Text Label(string name, Font font, int size, int y, Color colour)
    {
        var box = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        box.SetParent(_panel, false);
        box.gameObject.layer = _panel.gameObject.layer;
        box.anchorMin = box.anchorMax = Vector2.up;
        box.pivot = new Vector2(0f, 0.5f);
        box.anchoredPosition = new Vector2(38f, -y);
        box.sizeDelta = new Vector2(535f, 44f);
        var text = box.gameObject.AddComponent<Text>();
        text.raycastTarget = false;
        text.font = font;
        text.fontStyle = FontStyle.Bold;
        text.fontSize = size;
        text.color = colour;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.alignment = TextAnchor.MiddleLeft;
        return text;
    }
}
