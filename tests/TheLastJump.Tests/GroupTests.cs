/*
 * Drives two started programs as host and guest of one online group, checking the text each shows
 * after the typed commands. Host opens a group and reads its lobby code from the shown text, and
 * Join types that code on the guest's join tab. The tests check error messages for bad codes, the
 * member counts both sides show, and what each side sees when the other one leaves.
 */
using System.Text.RegularExpressions;
using Xunit;

// An online group: two started programs on this machine, host and guest.
public class GroupTests
{
    static (StartedGame Host, string Code) Host()
    {
        var host = new StartedGame();
        var shown = host.Type("click multiplayer", "click group-start", "wait 1", "press escape");
        // The code is taken from a line like "| ABCD1234-EFGH5678-IJKL9012-MNOP3456", meaning four
        // groups of eight digits or capital letters joined by hyphens. Groups[1] holds all four
        // groups.
        var code = Regex.Match(shown, @"\| ([0-9A-Z]{8}(-[0-9A-Z]{8}){3})\n").Groups[1].Value;
        host.Type("press escape");
        return (host, code);
    }

    static string Join(StartedGame guest, string code) =>
        guest.Type("wait 0.2", "click multiplayer", "click join-tab", "type join-code " + code, "click group-start", "wait 2");

    [Fact]
    public void A_guest_joins_by_the_lobby_code_and_both_see_the_group()
    {
        var (host, code) = Host();
        using var _ = host;
        using var guest = new StartedGame();
        Assert.Contains("group-error: Bitte gib einen Lobbycode ein.", guest.Type("click multiplayer", "click join-tab", "click group-start"));
        Assert.Contains("group-error: Der Lobbycode ist unvollständig", guest.Type("type join-code XYZ", "click group-start"));
        guest.Type("click group-back");
        Assert.Contains("| Gast  2/6", Join(guest, code));
        Assert.Contains("| Host  2/6", host.Type("wait 0.1"));
        // The guest walks to the rope on its own prediction; the host counts it there, so the
        // countdown starts as soon as the host comes too.
        guest.WalkTo("Seilmitte");
        host.StartRound();
        Assert.Contains("| Bereit zum Sprung", host.Look("wait 0.1"));
    }

    [Fact]
    public void A_leaving_guest_is_seen_to_go_and_a_closed_group_sends_the_guest_home()
    {
        var (host, code) = Host();
        using var _ = host;
        using var guest = new StartedGame();
        Join(guest, code);
        Assert.Contains("| Host  2/6", host.Look("wait 0.1"));
        Assert.Contains("== MainMenu ==", guest.Type("press escape", "click pause-leave", "wait 1"));
        Assert.Contains("| Host  1/6", host.Look("wait 1"));
        // A guest that left can join again with the same code, so the group stays open after a
        // guest leaves. It closes only when the host leaves, which is checked next.
        Assert.Contains("| Gast  2/6", Join(guest, code));
        Assert.Contains("== MainMenu ==", host.Type("press escape", "click pause-leave", "wait 2"));
        Assert.Contains("group-notice: Der Host hat die Gruppe geschlossen.", guest.Type("wait 1"));
    }
}
