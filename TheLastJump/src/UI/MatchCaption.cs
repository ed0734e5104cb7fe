/*
 * Shows a single-line banner at the top centre summing up the round. It gives either the rules
 * name with a target, or a decision number with a mode hint, followed by the team and a ghost mark
 * when they apply. Present hides it while a menu or the stats are open. It also hides it when
 * there is nothing to add: a survival round with no team count and no running decision. The last
 * shown values are cached so unchanged frames skip rebuilding the text, and the panel width
 * follows the measured text.
 */
using TheLastJump.GameModes;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastJump.UI;

internal sealed class MatchCaption
{
    private readonly RectTransform _panel;
    private readonly Text _text;
    private int _target, _decision;
    private ContestKind _mode;
    private TeamMode _teams;
    private bool _out;
    /// <summary>
    /// Starts at -1, so the first visible Present misses the cache for any team number of 0 or
    /// more.
    /// </summary>
    private int _team = -1;

    internal MatchCaption(RectTransform root, Image template, Font font)
    {
        _panel = new GameObject("Round details", typeof(RectTransform)).transform as RectTransform;
        _panel.SetParent(root, false);
        _panel.gameObject.layer = root.gameObject.layer;
        _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 1f);
        _panel.anchoredPosition = new Vector2(0f, -126f);
        var frame = _panel.gameObject.AddComponent<Image>();
        frame.raycastTarget = false;
        frame.color = template.color;
        frame.sprite = template.sprite;
        frame.type = template.type;
        frame.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
        var box = new GameObject("Contest", typeof(RectTransform)).transform as RectTransform;
        box.SetParent(_panel, false);
        box.gameObject.layer = root.gameObject.layer;
        box.anchorMin = Vector2.zero;
        box.anchorMax = Vector2.one;
        // Shrinks the text box by 16 on each side inside the panel.
        box.sizeDelta = new Vector2(-32f, 0f);
        _text = box.gameObject.AddComponent<Text>();
        _text.raycastTarget = false;
        _text.font = font;
        _text.fontStyle = FontStyle.Bold;
        _text.fontSize = 21;
        _text.horizontalOverflow = HorizontalWrapMode.Overflow;
        _text.alignment = TextAnchor.MiddleCenter;
        _text.color = new Color32(0xff, 0xf2, 0xd2, 0xff);
        _panel.gameObject.SetActive(false);
    }

    internal void Hide()
    {
        _panel.gameObject.SetActive(false);
    }

    internal void Present(in RoundReadout data, bool menu, bool stats)
    {
        // A decision only counts while the round is running; any other state shows the regular
        // line.
        var decision = data.State == RoundState.Running ? data.Decision : 0;
        // For example, a survival round with no team count and no running decision shows nothing.
        var show = !menu && !stats && (decision > 0 || data.Rules.TeamCount != 0 || data.Rules.Mode != ContestKind.Survival);
        if (_panel.gameObject.activeSelf != show) _panel.gameObject.SetActive(show);
        if (!show) return;
        if (_mode == data.Rules.Mode && _target == data.Target && _team == data.Team &&
            _teams == data.Rules.Teams && _out == data.Eliminated && _decision == decision) return;
        _mode = data.Rules.Mode;
        _target = data.Target;
        _teams = data.Rules.Teams;
        _team = data.Team;
        _out = data.Eliminated;
        _decision = decision;
        var text = data.Rules.Name;
        // A running decision replaces the rules name and the target entirely.
        if (decision > 0)
        {
            text = $"Entscheidung {decision}";
            text += _mode switch
            {
                ContestKind.Race => "   ·   Nächster Sprung gewinnt",
                ContestKind.Thief => "   ·   Letzter Punkt",
                _ => "   ·   Punktejagd",
            };
        }
        else if (_target > 0) text += _mode == ContestKind.Race ? $"   ·   Ziel {_target}" : $"   ·   Start {_target}";
        // Team 0 adds no team part.
        if (_team != 0) text += "   ·   Team " + MatchRules.TeamName(_team);
        if (_out) text += "   ·   Geist";
        _text.text = text;
        // For example, text measuring 300.2 gives 301 + 44 = 345. That covers the 32 trimmed from
        // the text box plus 12 spare.
        _panel.sizeDelta = new Vector2(Mathf.Ceil(_text.preferredWidth) + 44f, 44f);
    }
}
