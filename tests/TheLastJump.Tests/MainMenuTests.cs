/*
 * Starts the program and types main-menu commands into it, then checks the shown text, the exit
 * state and the saved options.json. Starting a new program on the first one's Data folder checks
 * that saved preferences are loaded again and that a damaged file is reported.
 */
using System.IO;
using Xunit;

// The main menu's jobs, typed into the started program.
public class MainMenuTests
{
    [Fact]
    public void The_menu_opens_and_the_chosen_courier_enters_the_meadow()
    {
        using var game = new StartedGame();
        var shown = game.Type("click fenn", "click play", "wait 0.5");
        Assert.Contains("== GameScene ==", shown);
        Assert.Contains("Seilbär", shown);
    }

    [Fact]
    public void Exit_quits_the_program()
    {
        using var game = new StartedGame();
        game.Type("click exit");
        Assert.True(game.Exited());
    }

    [Fact]
    public void Preferences_are_saved_loaded_reverted_and_a_damaged_file_is_reported()
    {
        using var first = new StartedGame();
        first.Type("click options", "type music 40", "click invert-y", "click apply", "wait 1");
        var file = Path.Combine(first.Data, "options.json");
        Assert.Contains("\"Music\": 40", File.ReadAllText(file));
        // Passing first.Data makes the second program read the options file the first one wrote.
        using var second = new StartedGame(first.Data);
        var shown = second.Type("click options");
        Assert.Contains("music = 40", shown);
        Assert.Contains("[invert-y] Ein", shown);
        // Revert is expected to show music 100, not the 40 that was just loaded.
        Assert.Contains("music = 100", second.Type("click revert"));
        // The file is overwritten with text that is not valid JSON, so the third program must
        // report it and block saving.
        File.WriteAllText(file, "{kaputt");
        using var third = new StartedGame(first.Data);
        Assert.Contains("file-message: Die Einstellungsdatei bleibt unverändert. Speichern ist gesperrt.", third.Type("click options"));
    }

    [Fact]
    public void Escape_leaves_the_options_page_and_the_previous_arrow_steps_a_row_back()
    {
        using var game = new StartedGame();
        Assert.Contains("[play] Spielen", game.Type("click options", "press escape"));
        Assert.Contains("[window-mode] Fenster", game.Type("click options", "click video-tab", "click window-mode ‹"));
    }

    [Fact]
    public void A_new_display_is_kept_only_when_confirmed()
    {
        using var game = new StartedGame();
        var shown = game.Type("click options", "click video-tab", "click window-mode", "click apply", "wait 1");
        Assert.Contains("Neue Anzeige behalten?", shown);
        Assert.Contains("[window-mode] Beibehalten", game.Type("click undo-display", "wait 0.5"));
        // No keep or undo follows, so "wait 13" lets the preview run out before the check.
        Assert.Contains("Die Vorschau ist abgelaufen.", game.Type("click window-mode", "click apply", "wait 13"));
        game.Type("click window-mode", "click apply", "wait 1", "click keep-display", "wait 1");
        // ScreenMode 1 reaches the file only after keep-display confirms the new display.
        Assert.Contains("\"ScreenMode\": 1", File.ReadAllText(Path.Combine(game.Data, "options.json")));
    }

    [Fact]
    public void A_control_is_rebound_to_the_next_key_unless_cancelled_or_taken()
    {
        using var game = new StartedGame();
        Assert.Contains("[key-jump] J", game.Type("click options", "click binding-tab", "click key-jump", "press j"));
        Assert.Contains("[key-power] Q", game.Type("click key-power", "press escape"));
        // J was bound to jump two steps earlier, so binding it to start is refused with a notice.
        Assert.Contains("Diese Taste ist schon für „Springen“ belegt.", game.Type("click key-start", "press j"));
    }
}
