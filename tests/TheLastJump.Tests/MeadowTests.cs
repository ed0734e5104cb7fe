/*
 * Starts the program on the meadow and plays solo rounds through typed keys, walks and rope jumps.
 * Between commands the tests read the shown text to check round starts, scores, race targets, the
 * rules editor and the pause menu.
 */
using System.Text.RegularExpressions;
using Xunit;

// A solo round on the meadow, typed into the started program.
public class MeadowTests
{
    static StartedGame Meadow()
    {
        var game = new StartedGame();
        game.Type("click play", "wait 0.3");
        return game;
    }

    [Fact]
    public void The_keeper_starts_a_round_whose_cleared_passes_score()
    {
        using var game = Meadow();
        game.WalkTo("Seilbär", 2);
        Assert.Contains("Bereit für eine Runde Punktejagd?", game.Type("press e"));
        Assert.Contains("Lauf zum Seil", game.Type("press e", "wait 0.1"));
        game.WalkTo("Seilmitte");
        // Polls up to 300 times with 0.02 s waits, so about 6 s, until PUNKTE appears. If it never
        // appears, the loop simply ends and the score check below fails.
        for (int frame = 0; frame < 300 && !game.Look("wait 0.02").Contains("PUNKTE"); frame++) { }
        for (int pass = 0; pass < 3; pass++) game.JumpAtRope();
        // The leading 1-9 requires a score above zero, so "| 0  PUNKTE" would not match.
        Assert.Matches(new Regex(@"\| [1-9]\d*  PUNKTE"), game.Look("wait 0.1"));
    }

    [Fact]
    public void The_round_rules_editor_configures_the_next_round()
    {
        using var game = Meadow();
        game.Type("press escape", "click round-rules");
        var shown = game.Type("click mode-race", "click team-auto");
        Assert.Contains("Zum Start müssen zwei Teams besetzt sein.", shown);
        game.Type("click round-apply");
        Assert.Contains("mode-help: Wer zuerst die Zielpunktzahl erreicht, gewinnt.", game.Type("click round-rules"));
    }

    [Fact]
    public void A_race_left_at_auto_points_runs_past_the_first_point_to_the_shown_target()
    {
        using var game = Meadow();
        game.Type("press escape", "click round-rules", "click mode-race", "click round-apply", "press escape");
        game.StartRound();
        for (int frame = 0; frame < 300 && !game.Look("wait 0.02").Contains("PUNKTE"); frame++) { }
        Assert.Contains("| Punkterennen   ·   Ziel 180", game.Look("wait 0.02"));
        for (int pass = 0; pass < 3; pass++) game.JumpAtRope();
        var shown = game.Look("wait 0.1");
        Assert.Matches(new Regex(@"\| [1-9]\d*  PUNKTE"), shown);
        // With a target of 180, three scored passes must not yet end the race, so no result is
        // shown.
        Assert.DoesNotContain("Ergebnis", shown);
    }

    [Fact]
    public void The_pause_menu_shows_the_scores_and_leaves_for_the_menu()
    {
        using var game = Meadow();
        Assert.Contains("RANGLISTE", game.Type("press escape", "click pause-scores"));
        Assert.Contains("[pause-leave]", game.Type("click scores-back"));
        Assert.Contains("== MainMenu ==", game.Type("click pause-leave", "wait 0.2"));
    }
}
