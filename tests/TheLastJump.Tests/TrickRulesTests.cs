using TheLastJump.GameModes;
using TheLastJump.PowerUps;
using Xunit;

public class TrickRulesTests
{
    [Fact]
    public void Allowed_needs_the_tricks_own_bit_and_always_allows_plain_power_ups()
    {
        Assert.True(TrickRules.Allowed(PowerUpKind.Shield, TrickSet.None));
        Assert.True(TrickRules.Allowed(PowerUpKind.Whirlwind, TrickSet.Whirlwind));
        Assert.True(TrickRules.Allowed(PowerUpKind.Gust, TrickSet.Gust));
        Assert.False(TrickRules.Allowed(PowerUpKind.Gust, TrickSet.Swap));
        Assert.False(TrickRules.Allowed(PowerUpKind.Leaves, TrickSet.None));
    }

    [Fact]
    public void A_trick_spares_its_caster_and_teammates_unless_team_attack_is_on()
    {
        Assert.False(MatchRules.MayAffect(1, 1, 0, 0, true));
        Assert.False(MatchRules.MayAffect(0, -1, 0, 0, true));
        Assert.True(MatchRules.MayAffect(0, 1, 0, 0, false));
        Assert.False(MatchRules.MayAffect(0, 1, 2, 2, false));
        Assert.True(MatchRules.MayAffect(0, 1, 2, 2, true));
        Assert.True(MatchRules.MayAffect(0, 1, 1, 2, false));
    }
}
