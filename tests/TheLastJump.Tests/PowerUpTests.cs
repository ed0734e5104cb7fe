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
        game.WalkTo("Seilbär", 2);
        game.Type("press e", "press e", "wait 0.1");
        game.WalkTo("Seilmitte");
        game.Type("wait 12");
        for (int walk = 0; walk < 5 && !game.Look("wait 0.02").Contains("Aktivieren"); walk++) game.WalkTo("Power-up", 0);
        Assert.Contains("| Aktivieren", game.Look("wait 0.02"));
        // The badge then counts down its seconds, or reads "Aktiv" while it lasts.
        var shown = game.Look("press q");
        Assert.DoesNotContain("Aktivieren", shown);
        Assert.Matches(new Regex(@"\| (Aktiv|(Seil-Turbo   )?\d+ [sm])\n"), shown);
    }
}
