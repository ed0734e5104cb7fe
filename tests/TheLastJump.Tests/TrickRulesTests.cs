/*
 * Checks which power-up kinds a trick set permits, whom a cast may affect under the team settings,
 * and that an aimed throw follows the caster's last walking direction, using a real motor, party
 * and camera.
 */
using TheLastJump.Bootstrap;
using TheLastJump.GameModes;
using TheLastJump.Player;
using TheLastJump.PowerUps;
using TheLastJump.Rope;
using UnityEngine;
using Xunit;

public class TrickRulesTests
{
    [Fact]
    public void Allowed_needs_the_tricks_own_bit_and_always_allows_plain_power_ups()
    {
        // Plain kinds such as Shield pass even when no tricks are allowed.
        Assert.True(TrickRules.Allowed(PowerUpKind.Shield, TrickSet.None));
        Assert.True(TrickRules.Allowed(PowerUpKind.Whirlwind, TrickSet.Whirlwind));
        Assert.True(TrickRules.Allowed(PowerUpKind.Gust, TrickSet.Gust));
        Assert.False(TrickRules.Allowed(PowerUpKind.Gust, TrickSet.Swap));
        Assert.False(TrickRules.Allowed(PowerUpKind.Leaves, TrickSet.None));
    }

    [Fact]
    public void A_trick_spares_its_caster_and_teammates_unless_team_attack_is_on()
    {
        // Equal first two arguments, or -1 as the second, are refused even with the last flag on;
        // team 0 on both sides does not count as a shared team.
        Assert.False(MatchRules.MayAffect(1, 1, 0, 0, true));
        Assert.False(MatchRules.MayAffect(0, -1, 0, 0, true));
        Assert.True(MatchRules.MayAffect(0, 1, 0, 0, false));
        Assert.False(MatchRules.MayAffect(0, 1, 2, 2, false));
        Assert.True(MatchRules.MayAffect(0, 1, 2, 2, true));
        Assert.True(MatchRules.MayAffect(0, 1, 1, 2, false));
    }

    [Fact]
    public void An_aimed_throw_lands_the_way_the_caster_walked()
    {
        var body = new GameObject("Courier");
        body.AddComponent<CharacterController>();
        var motor = body.AddComponent<PlayerMotor>();
        var party = new MeadowParty(new ScoreChase(180f, 3f, 6, 30f, false), ScriptableObject.CreateInstance<RoundSettings>(),
            ScriptableObject.CreateInstance<RopeSettings>(), motor, Courier.Milla, new GameObject("Milla"), new GameObject("Fenn"));
        var aim = new TrickAiming(new GameObject("Camera").AddComponent<Camera>(), new TrickTuning());
        foreach (var way in new[] { Vector2.right, Vector2.down })
        {
            // One 0.02 second step of walking sets the direction Sample reads; a dot product above
            // 0.99 keeps the throw within about 8 degrees of it.
            motor.Simulate(0.02f, new MovementInput(way, false, false, false));
            Assert.True(aim.Sample(true, false, new PowerStatus(PowerUpKind.Honey, false, 0f, 1), 0,
                motor.transform.position, party, 6, null, out var target, true));
            Assert.True(Vector2.Dot(target.Vector.normalized, way) > 0.99f, $"{target.Vector}");
        }
    }
}
