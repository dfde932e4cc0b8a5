/*
 * Pins down the pure rules with direct calls to BrowserPolicy, ModerationPolicy and
 * LobbyBrowserPlugin.ModPage. It then drives the search, join, manifest and ban-history failure
 * paths through the same scripted Game as the job tests, checking the status text each one leaves
 * on screen.
 */
using LocalLobbyBrowser;
using Xunit;
using static LobbyBrowser.Tests.Game;

namespace LobbyBrowser.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Clean_FlattensControlCharactersAndCapsLength()
    {
        // null gives an empty string, and a tab or line break each becomes a space, so \r\n turns
        // into two. Past the cap the text is cut and an ellipsis added: abc with cap 2 gives ab…
        // of three characters.
        Assert.Equal("", BrowserPolicy.Clean(null));
        Assert.Equal("a b  c", BrowserPolicy.Clean("a\tb\r\nc"));
        Assert.Equal("abc", BrowserPolicy.Clean("abc", 3));
        Assert.Equal("ab…", BrowserPolicy.Clean("abc", 2));
    }

    [Fact]
    public void CanJoin_NeedsSameVersionAndAFreeSlot()
    {
        // The arguments are two versions, a member count and a limit. 3 of 4 passes, while a
        // version mismatch, two empty versions, a full 4/4, a zero limit or a negative count are
        // refused.
        Assert.True(BrowserPolicy.CanJoin("1.0", "1.0", 3, 4));
        Assert.False(BrowserPolicy.CanJoin("1.0", "1.1", 1, 4));
        Assert.False(BrowserPolicy.CanJoin("", "", 1, 4));
        Assert.False(BrowserPolicy.CanJoin("1.0", "1.0", 4, 4));
        Assert.False(BrowserPolicy.CanJoin("1.0", "1.0", 0, 0));
        Assert.False(BrowserPolicy.CanJoin("1.0", "1.0", -1, 4));
    }

    [Fact]
    public void Matches_BlankQueryOrNameOrHostAnyCase()
    {
        // A whitespace query matches anything, even a null name and host. Otherwise the query may
        // hit either the name or the host, in any case.
        Assert.True(BrowserPolicy.Matches(null, null, " "));
        Assert.True(BrowserPolicy.Matches("Big Pond", "Alice", "pOND"));
        Assert.True(BrowserPolicy.Matches("Big Pond", "Alice", "ALI"));
        Assert.False(BrowserPolicy.Matches("Big Pond", "Alice", "lake"));
    }

    [Fact]
    public void ModPage_OnlyForAuthorNameVersionPackages()
    {
        // Only author-name-version with a three-part version makes a URL, with underscores kept. A
        // missing or two-part version, an extra dash or null gives null.
        Assert.Equal("https://thunderstore.io/c/how-to-fish/p/Ann/Big_Rods/v/1.2.30/", LobbyBrowserPlugin.ModPage("Ann-Big_Rods-1.2.30"));
        Assert.Null(LobbyBrowserPlugin.ModPage("Ann-Rods"));
        Assert.Null(LobbyBrowserPlugin.ModPage("Ann-Rods-1.2"));
        Assert.Null(LobbyBrowserPlugin.ModPage("Ann-Big-Rods-1.2.3"));
        Assert.Null(LobbyBrowserPlugin.ModPage(null));
    }

    [Fact]
    public void AcceptNotice_TurnsAwayEachMismatch()
    {
        const string P = ModerationPolicy.Protocol;
        // The ids come in three pairs, and every pair must agree; a zero first pair is refused.
        // The protocol must equal ModerationPolicy.Protocol, and an empty reason is refused.
        Assert.True(ModerationPolicy.AcceptNotice(5, 5, 7, 7, 9, 9, P, "1"));
        Assert.False(ModerationPolicy.AcceptNotice(0, 0, 7, 7, 9, 9, P, "1"));
        Assert.False(ModerationPolicy.AcceptNotice(5, 6, 7, 7, 9, 9, P, "1"));
        Assert.False(ModerationPolicy.AcceptNotice(5, 5, 8, 7, 9, 9, P, "1"));
        Assert.False(ModerationPolicy.AcceptNotice(5, 5, 7, 7, 8, 9, P, "1"));
        Assert.False(ModerationPolicy.AcceptNotice(5, 5, 7, 7, 9, 9, "HTFLB_MODERATION_2", "1"));
        Assert.False(ModerationPolicy.AcceptNotice(5, 5, 7, 7, 9, 9, null, "1"));
        Assert.False(ModerationPolicy.AcceptNotice(5, 5, 7, 7, 9, 9, P, ""));
    }

    [Fact]
    public void Search_ErrorPaths_LoggedOffInSessionAndTimeout()
    {
        using var game = new Game();
        // With Steam off, the browser waits for a connection instead of searching.
        Assert.Contains("Waiting for Steam connection.", game.Run("steam off", "click Join Game", "show"));
        game.Run("steam on", "click ID / friends", "click Back");
        game.Host();
        // The menu is hidden in a session: press its Refresh as the game would if it were shown.
        System.Array.Find(UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(UnityEngine.FindObjectsInactive.Include), x => x.name == "BrowserButton" && x.GetComponentInChildren<TMPro.TMP_Text>(true).text == "Refresh").onClick.Invoke();
        // The status read back in the browser after leaving must be the refusal from that
        // in-session press.
        Assert.Contains("Leave the current session first.", game.Run("esc", "click Leave", "click Join Game", "click Public lobbies", "show"));
        // A 30 s Steam delay outlasts the search, and its timeout message is up by 22.1 s.
        Assert.Contains("Steam timed out. Try again.", game.Run("steam delay 30", "click Refresh", "wait 22.1", "show"));
    }

    [Fact]
    public void Join_Refusals_ClosedFullAndDeniedEntry()
    {
        using var game = new Game();
        string pond = game.Lobby(Alice + " Alice 2 1.0.0 Pond");
        game.Run("click Join Game", "wait 0.3");
        // Pond allows 2 members and Bob's entry fills it, so Join is refused.
        Assert.Contains("Lobby full or version mismatch.", game.Run("enter " + Bob + " Bob " + pond, "click Join", "wait 0.3", "show"));
        string lake = game.Lobby(Bob + " Bob 2 1.0.0 Lake");
        // Lake is closed after being listed, so joining the stale row fails.
        game.Run("click Refresh", "wait 0.3", "close " + lake);
        Assert.Contains("Lobby closed. Refresh the list.", game.Run("click Join", "wait 0.3", "show"));
        string sea = game.Lobby(Bob + " Bob 2 1.0.0 Sea");
        // Carol fills Sea while the 1 s Steam delay holds the join, and Steam's denial code is
        // passed through in the message.
        game.Run("click Refresh", "wait 0.3", "steam delay 1", "click Join", "wait 1.1", "enter 76561198000000004 Carol " + sea);
        Assert.Contains("Steam denied entry (code 4). Refresh the list.", game.Run("wait 1", "show"));
    }

    [Fact]
    public void Manifest_InvalidEndsTheJoin_MissingCountJoinsUnchecked()
    {
        using var game = new Game();
        string pond = game.Lobby(Alice + " Alice 4 1.0.0 Pond");
        // A hash without a matching Local entry, and later a package name that is not
        // author-name-version, both fail the join with InvalidDataException.
        game.Run("data " + pond + " lb_mods_count 1", "data " + pond + " lb_mods_0 {\"Local\":[],\"LocalHashes\":[\"ab\"],\"Packages\":[]}");
        Assert.Contains("Connection failed: InvalidDataException", game.Run("click Join Game", "wait 0.3", "click Join", "wait 0.3", "show"));
        game.Run("data " + pond + " lb_mods_0 {\"Local\":[],\"LocalHashes\":[],\"Packages\":[\"Ann Rods-1.0.0\"]}");
        Assert.Contains("Connection failed: InvalidDataException", game.Run("click Join", "wait 0.3", "show"));
        // With the count at 25, the join goes ahead even though lb_mods_0 still holds the invalid
        // package name.
        game.Run("data " + pond + " lb_mods_count 25");
        Assert.Contains("Lobby joined. Connecting to the game…", game.Run("click Join", "wait 0.5", "show"));
    }

    [Fact]
    public void BanHistory_UnreadableFileBlocksChangesAndSaysSo()
    {
        using var game = new Game("BepInEx/config/LobbyBrowser-bans.json", "not json");
        game.Host();
        string shown = game.Run("enter " + Alice + " Alice", "esc", "wait 0.6", "click Bans", "show");
        Assert.Contains("Could not read ban history.", shown);
        // With the history unreadable, a ban is not saved, the file stays untouched and Alice is
        // not kicked.
        shown = game.Run("click Close", "click Ban 2", "click Confirm", "show");
        Assert.Contains("Could not save the ban. Please try again.", shown);
        Assert.Equal("not json", game.Read("BepInEx/config/LobbyBrowser-bans.json"));
        Assert.Contains("," + Alice, game.Run("wait 2", "lobbies"));
    }
}
