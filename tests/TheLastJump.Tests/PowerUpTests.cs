using System.Text.RegularExpressions;
using Xunit;

// Power-ups and tricks on the meadow, typed into the started program.
public class PowerUpTests
{
    [Fact]
    public void A_collected_power_up_is_activated_and_shown_as_active()
    {
        using var game = new StartedGame();
        game.Type("click play", "wait 0.3");
        game.StartRound();
        game.Type("wait 12");
        for (int walk = 0; walk < 5 && !game.Look("wait 0.02").Contains("Aktivieren"); walk++) game.WalkTo(@"Power-up \w+", 0);
        Assert.Contains("| Aktivieren", game.Look("wait 0.02"));
        // The badge then counts down its seconds, or reads "Aktiv" while it lasts.
        var shown = game.Look("press q");
        Assert.DoesNotContain("Aktivieren", shown);
        Assert.Matches(new Regex(@"\| (Aktiv|(Seil-Turbo   )?\d+ [sm])\n"), shown);
    }

    [Fact]
    public void An_online_host_casts_a_trick_the_round_allows()
    {
        using var game = new StartedGame();
        game.Type("click multiplayer", "click group-start", "wait 1", "press escape", "click round-rules", "click tricks-open");
        Assert.Contains("tricks-count: 8 von 8 aktiv", game.Type("click tricks-all"));
        game.Type("click tricks-back", "click round-apply", "press escape");
        game.StartRound();
        game.Type("wait 10");
        // Stations offer kinds at random and refill once taken; the walk goes to one that is thrown or
        // aimed, else takes any to make room, and a plain power-up held is used up first.
        const string aimed = @"Power-up (Apple|Honey|Reverse|Leaves)";
        for (int walk = 0; walk < 40 && !game.Look("wait 1").Contains("Halten zum Zielen"); walk++)
        {
            var screen = game.Look("wait 0.02");
            if (screen.Contains("| Aktivieren")) game.Type("press q");
            game.WalkTo(Regex.IsMatch(screen, aimed) ? aimed : @"Power-up \w+", 0);
        }
        Assert.Contains("| Halten zum Zielen", game.Look("wait 0.02"));
        Assert.DoesNotContain("Halten zum Zielen", game.Look("hold q 0.5"));
    }
}
