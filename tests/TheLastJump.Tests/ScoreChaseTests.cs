/*
 * Drives a ScoreChase directly through gathering, countdown, running and finishing under chase,
 * race and thief rules. A helper brings each game to the running state, and the tests then feed
 * jumps, hits and time steps and check state, points, ranks and eliminations.
 */
using TheLastJump.GameModes;
using Xunit;

public class ScoreChaseTests
{
    /// <summary>
    /// Marks the first given number of slots as playing, configures with six team entries of zero,
    /// gathers, and asserts each state on the way, so a broken setup shows at the step that failed.
    /// </summary>
    static ScoreChase Running(MatchRules rules, int players)
    {
        var game = new ScoreChase(180f, 3f, 6, 30f, false);
        for (int i = 0; i < players; i++) game.SetPlaying(i, true);
        Assert.True(game.Configure(rules, new int[6]));
        Assert.True(game.TryGather(true, 20f));
        game.Advance(0.5, true);
        Assert.Equal(RoundState.Countdown, game.State);
        // Advancing 3.25 seconds ends the countdown, and the first test finds 0.25 of it already
        // counted as elapsed round time.
        game.Advance(3.25, false);
        Assert.Equal(RoundState.Running, game.State);
        return game;
    }

    [Fact]
    public void A_solo_chase_gathers_counts_down_scores_and_finishes_on_time()
    {
        var game = Running(new MatchRules(ContestKind.Chase, TeamMode.Solo, 0, 60, 0), 1);
        Assert.Equal(0.25, game.Elapsed, 6);
        Assert.Equal(1, game.HandleSuccessfulJump(0));
        Assert.Equal(2, game.HandleSuccessfulJump(0));
        // After two jumps that returned 1 and 2 and an accepted hit, the display reads 3 points.
        Assert.True(game.TakeHit(0));
        Assert.Equal(3, game.DisplayAt(0).Points);
        Assert.Equal(0, game.Rank(0));
        // Rank reads 0 while the round runs and 1 once it has finished.
        game.Advance(60, false);
        Assert.Equal(RoundState.Finished, game.State);
        Assert.Equal(60, game.FinishTime);
        Assert.Equal(1, game.Rank(0));
        Assert.True(game.CanStart);
    }

    [Fact]
    public void Configure_refuses_invalid_rules_and_unknown_teams_and_start_issues_block_gathering()
    {
        var game = new ScoreChase(180f, 3f, 6, 30f, false);
        game.SetPlaying(0, true);
        Assert.False(game.Configure(new MatchRules(ContestKind.Chase, TeamMode.Solo, 0, 100, 0), new int[6]));
        // Manual teams are refused when a player is given team 3 while only two teams are set.
        Assert.False(game.Configure(new MatchRules(ContestKind.Race, TeamMode.Manual, 2, 180, 50), new[] { 3, 0, 0, 0, 0, 0 }));
        // Thief rules with a single playing slot configure but leave a start issue that blocks
        // gathering.
        Assert.True(game.Configure(new MatchRules(ContestKind.Thief, TeamMode.Solo, 0, 180, 20), new int[6]));
        Assert.NotNull(game.StartIssue);
        Assert.False(game.TryGather(true, 20f));
        Assert.True(game.Configure(new MatchRules(ContestKind.Race, TeamMode.Auto, 2, 180, 50), new int[6]));
        // Auto teams put player 0 in team 1 and player 1 in team 2 once both slots play, which
        // clears the issue.
        game.SetPlaying(1, true);
        Assert.Equal(1, game.TeamOf(0));
        Assert.Equal(2, game.TeamOf(1));
        Assert.Null(game.StartIssue);
    }

    [Fact]
    public void Contests_decide_a_race_at_the_target_a_thief_round_by_the_last_stock_and_a_tied_chase_in_overtime()
    {
        var race = Running(new MatchRules(ContestKind.Race, TeamMode.Solo, 0, 180, 2), 3);
        race.HandleSuccessfulJump(0); race.HandleSuccessfulJump(1);
        race.Advance(0.02, false);
        race.HandleSuccessfulJump(0); race.HandleSuccessfulJump(1);
        race.Advance(0.02, false);
        Assert.Equal(RoundState.Running, race.State);
        // Two jumps each leave the race running with Decision at 1 and the jumpless player 2
        // eliminated; player 1's third jump then finishes it.
        Assert.Equal(1, race.Decision);
        Assert.True(race.Eliminated(2));
        race.HandleSuccessfulJump(1);
        race.Advance(0.02, false);
        Assert.Equal(RoundState.Finished, race.State);
        Assert.Equal(1, race.Rank(1));
        Assert.Equal(2, race.Rank(0));

        var thief = Running(new MatchRules(ContestKind.Thief, TeamMode.Solo, 0, 180, 1), 2);
        thief.HandleSuccessfulJump(0);
        thief.Advance(0.02, false);
        Assert.Equal(RoundState.Finished, thief.State);
        Assert.Equal(1, thief.Rank(0));
        Assert.Equal(2, thief.Rank(1));

        var chase = Running(new MatchRules(ContestKind.Chase, TeamMode.Solo, 0, 60, 0), 2);
        chase.Advance(60, false);
        // A 0 to 0 tie at the 60 second limit goes to overtime instead of finishing, and the next
        // jump decides it.
        Assert.True(chase.InOvertime);
        Assert.Equal(RoundState.Running, chase.State);
        chase.HandleSuccessfulJump(1);
        chase.Advance(0.02, false);
        Assert.Equal(RoundState.Finished, chase.State);
        Assert.Equal(1, chase.Rank(1));
    }
}
