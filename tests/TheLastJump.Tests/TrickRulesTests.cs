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
}
