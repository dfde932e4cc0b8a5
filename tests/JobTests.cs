/*
 * Runs each plugin job end to end in a scripted game. A test builds a Game, optionally seeded with
 * pairs of relative path and file contents, then sends it console commands through Run (click,
 * type, wait, enter, say, lobbies, show). It checks the returned text, the config text or files
 * under Root. Lobby registers a lobby from owner id, owner name, member limit, version and
 * optional name, and returns its id for later commands. Host starts the local player's own
 * session, and Restart loads again over the same folder so saved settings can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;
using static LobbyBrowser.Tests.Game;

namespace LobbyBrowser.Tests;

/// <summary>A second plugin: this DLL, placed in the plugins folder, is a loose local mod.</summary>
[BepInEx.BepInPlugin("test.extra", "Extra", "1.0.0")]
public sealed class ExtraPlugin : BepInEx.BaseUnityPlugin { }

/// <summary>One test a job the plugin does, driven through the console's commands.</summary>
public class JobTests
{
    /// <summary>
    /// Owner id of the plugin's Harmony patches; the plugin itself is looked up by a different GUID
    /// further down.
    /// </summary>
    private const string HarmonyId = "local.howtofish.lobbybrowser.management";

    [Fact]
    public void LoadsConfigPatchesAndBanHistory()
    {
        // One active ban with reason code 1 is seeded, and the BannedSteamIds line below must be
        // filled from it at load.
        using var game = new Game("BepInEx/config/LobbyBrowser-bans.json", "[{\"Active\":true,\"Name\":\"Alice\",\"Reason\":\"1\",\"SteamId\":\"" + Alice + "\"}]");
        Assert.Contains("Lobby Browser loaded.", game.Log);
        foreach (string line in new[] { "[Hosting]", "ServerName = ", "Capacity = 8", "PublishMyOpenSessions = false", "[Browser]", "SameVersionOnly = true", "[Moderation]", "BannedSteamIds = " + Alice })
            Assert.Contains(line, game.Config);
        // Exactly these two methods may carry a prefix owned by HarmonyId, compared in name order.
        Assert.Equal(new[] { "CreateOnlineLobby", "PauseInput" }, Harmony.GetAllPatchedMethods().Where(x => Harmony.GetPatchInfo(x).Prefixes.Any(p => p.owner == HarmonyId)).Select(x => x.Name).OrderBy(x => x));
    }

    [Fact]
    public void JoinScreenHasBrowserAndIdTabs()
    {
        using var game = new Game();
        // The chosen tab shows its own button as (off), and each tab hides the other tab's input
        // field.
        string shown = game.Run("click Join Game", "show");
        Assert.Contains("[Public lobbies] (off)", shown);
        Assert.Contains("<Search: >", shown);
        Assert.DoesNotContain("<LobbyIdInput", shown);
        shown = game.Run("click ID / friends", "show");
        Assert.Contains("[ID / friends] (off)", shown);
        Assert.Contains("<LobbyIdInput: >", shown);
        Assert.DoesNotContain("<Search", shown);
    }

    [Fact]
    public void SearchListsOpenLobbiesOfThisVersionMostPlayersFirst()
    {
        using var game = new Game();
        // Bob's unnamed lobby is 1/2, and Pond is 2/4 once Carol enters. Dave's 0.9.0 lobby and
        // Eve's full 1/1 lobby drop out, leaving three. Pond's two players put it ahead of Bob's
        // row, which is labelled Lobby plus its id.
        string bob = game.Lobby(Bob + " Bob 2 1.0.0");
        string pond = game.Lobby(Alice + " Alice 4 1.0.0 Pond");
        game.Run("enter 76561198000000004 Carol " + pond);
        game.Lobby("76561198000000005 Dave 4 0.9.0 Old lake");
        game.Lobby("76561198000000006 Eve 1 1.0.0 Full");
        game.Lobby("76561198000000007 Войти 4 1.0.0 Лобби Васи");
        string shown = game.Run("click Join Game", "wait 0.3", "show");
        Assert.Contains("Lobbies found: 3", shown);
        // Names are shown as they are, not translated.
        Assert.Contains("Лобби Васи", shown);
        Assert.Contains("Войти", shown);
        Assert.Contains("2/4  ·  1.0.0", shown);
        Assert.True(shown.IndexOf("Pond") < shown.IndexOf("Lobby " + bob));
        Assert.DoesNotContain("Old lake", shown);
        Assert.DoesNotContain("Full", shown);
    }

    [Fact]
    public void SearchFieldFiltersByNameOrHostAnyCase()
    {
        using var game = new Game();
        game.Lobby(Alice + " Alice 4 1.0.0 Pond");
        game.Lobby(Bob + " Bob 4 1.0.0 Lake");
        // ali matches Pond only through its host Alice, and LAKE matches the name Lake in another
        // case.
        string shown = game.Run("click Join Game", "wait 0.3", "type Search ali", "show");
        Assert.Contains("Pond", shown);
        Assert.DoesNotContain("Lake", shown);
        shown = game.Run("type Search LAKE", "show");
        Assert.Contains("Lake", shown);
        Assert.DoesNotContain("Pond", shown);
    }

    [Fact]
    public void VersionToggleSearchesAgainAndPersists()
    {
        using var game = new Game();
        game.Lobby("76561198000000005 Dave 4 0.9.0 Old lake");
        string shown = game.Run("click Join Game", "wait 0.3", "show");
        Assert.Contains("[✓  Same version only]", shown);
        Assert.DoesNotContain("Old lake", shown);
        // Unticking searches again and saves at once. The 0.9.0 lobby now lists as 1/4, but its
        // Join stays (off) because joining still needs the same version.
        shown = game.Run("click Same version only", "wait 0.3", "show");
        Assert.Contains("[○  Same version only]", shown);
        Assert.Contains("1/4  ·  0.9.0", shown);
        Assert.Contains("[Join] (off)", shown);
        Assert.Contains("SameVersionOnly = false", game.Config);
    }

    [Fact]
    public void JoinChecksTheLobbyThenTheGameJoinsIt()
    {
        using var game = new Game();
        string pond = game.Lobby(Alice + " Alice 4 1.0.0 Pond");
        // The join goes in steps: an availability check, the lobby entry about 0.4 s later, then
        // the game's connection. That last step leaves the main menu and lists the local player
        // after the owner.
        Assert.Contains("Checking lobby availability…", game.Run("click Join Game", "wait 0.3", "click Join", "show"));
        Assert.Contains("Lobby joined. Connecting to the game…", game.Run("wait 0.4", "show"));
        string shown = game.Run("wait 0.3", "show", "lobbies");
        Assert.DoesNotContain("# MainMenu", shown);
        Assert.Contains("lobby " + pond + " public owner " + Alice + " members " + Alice + "," + Local, shown);
    }

    [Fact]
    public void DifferentModListOpensServerModsDialog()
    {
        // Locally Ann-Rods and Bo-Bait are installed, and only Ann-Rods has an icon. The host
        // lists Ann-Rods, Cy-Nets and a loose DLL, so each of the four rows below gets a different
        // status.
        using var game = new Game("mods.yml", "- manifestVersion: 1\n  name: Ann-Rods\n  versionNumber:\n    major: 1\n    minor: 2\n    patch: 0\n- manifestVersion: 1\n  name: Bo-Bait\n  versionNumber:\n    major: 0\n    minor: 1\n    patch: 0\n",
            "web/gcdn.thunderstore.io/live/repository/icons/Ann-Rods-1.2.0.png", "");
        string pond = game.Lobby(Alice + " Alice 4 1.0.0 Pond");
        // lb_mods_count is the number of manifest chunks, and lb_mods_0 is the first one, holding
        // loose mods, their hashes and packages.
        game.Run("data " + pond + " lb_mods_count 1", "data " + pond + " lb_mods_0 {\"Local\":[\"Loose 1.0\"],\"LocalHashes\":[\"ab\"],\"Packages\":[\"Ann-Rods-1.2.0\",\"Cy-Nets-2.0.0\"]}");
        string shown = game.Run("click Join Game", "wait 0.3", "click Join", "wait 0.3", "show");
        Assert.Contains("Server mods", shown);
        Assert.Contains("[Rods  ↗]", shown);
        Assert.Contains("Ann · 1.2.0 · ✓ installed", shown);
        Assert.Contains("Cy · 2.0.0 · + required", shown);
        Assert.Contains("Bo · 0.1.0 · Extra local mod — remove from your profile", shown);
        Assert.Contains("Loose 1.0 | Local mod — not found on Thunderstore. Ask the host.", shown);
        Assert.Equal(2, shown.Split('\n').Count(x => x.Trim() == "…")); // Rods' icon loaded; Nets' and Bait's did not
        Assert.Contains("Open URL: https://thunderstore.io/c/how-to-fish/p/Cy/Nets/v/2.0.0/", game.Run("click Nets"));
        // The dialog halts the join, so the local player never becomes a member.
        Assert.DoesNotContain(Local, game.Run("lobbies"));
    }

    [Fact]
    public void CreateWindowOptionsPersist()
    {
        using var game = new Game();
        string shown = game.Run("click Create Game", "show");
        Assert.Contains("<ServerName: >", shown);
        Assert.Contains("[○  List my server]", shown);
        Assert.Contains("[Slots: 8]", shown);
        // From the default 8, one Slots click wraps round to 2. Ticking List my server shows the
        // friends note, and Private unticks it again.
        shown = game.Run("type ServerName My lake", "click List my server", "click Slots", "show");
        Assert.Contains("[✓  List my server]", shown);
        Assert.Contains("Public: friends can join", shown);
        Assert.Contains("[Slots: 2]", shown);
        Assert.Contains("[○  List my server]", game.Run("click Private", "show"));
        // Name and slots come back from the config after the restart. Publishing stays off because
        // Private was the last choice.
        game.Restart();
        shown = game.Run("click Create Game", "show");
        Assert.Contains("<ServerName: My lake>", shown);
        Assert.Contains("[Slots: 2]", shown);
        Assert.Contains("PublishMyOpenSessions = false", game.Config);
    }

    [Fact]
    public void CreatedLobbyTakesTheSlotCount()
    {
        using var game = new Game();
        // The plugin's own once-a-second publish pass is not due yet, so the limit is the prefix's.
        game.Host("click Slots", "click Slots");
        // Two clicks step the slot count from 8 to 2, then to 3.
        Assert.Contains("members " + Local + " limit 3", game.Run("lobbies"));
    }

    [Fact]
    public void OwnLobbyGetsManifestNameAndIsMadePublic()
    {
        using var game = new Game("mods.yml", "- manifestVersion: 1\n  name: Ann-Rods\n  versionNumber:\n    major: 1\n    minor: 2\n    patch: 0\n" +
            "- manifestVersion: 1\n  name: Bo-Bait\n  enabled: false\n  versionNumber:\n    major: 0\n    minor: 1\n    patch: 0\n");
        // This test DLL, copied under plugins and found there after the restart, counts as a loose
        // mod. Bo-Bait is disabled in mods.yml and must be left out of Packages.
        string extra = Path.Combine(game.Root, "BepInEx/plugins/Loose/Extra.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(extra));
        File.Copy(typeof(ExtraPlugin).Assembly.Location, extra);
        game.Restart();
        Assert.Equal(extra, Chainloader.PluginInfos["test.extra"].Location);
        game.Host("type ServerName My lake", "click List my server");
        // After 1.1 s the once-a-second publish pass has run, making the lobby public and writing
        // its name and mod data.
        string shown = game.Run("wait 1.1", "lobbies");
        // The expected LocalHashes entry is the SHA-256 of the DLL's bytes in lowercase hex.
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(extra))).ToLowerInvariant();
        Assert.Contains(" public owner " + Local, shown);
        Assert.Contains("lb_mods_count = 1", shown);
        Assert.Contains("lb_mods_0 = {\"Local\":[\"Extra 1.0.0\"],\"LocalHashes\":[\"" + hash + "\"],\"Packages\":[\"Ann-Rods-1.2.0\"]}", shown);
        Assert.Contains("name = My lake", shown);
    }

    [Fact]
    public void PlayersPanelSetsEachPlayersVoiceVolume()
    {
        using var game = new Game();
        game.Host();
        // Esc opens the pause menu, and the wait lets the players panel show, with the host named
        // Angler and every voice at 100%.
        string shown = game.Run("enter " + Alice + " Alice", "esc", "wait 0.6", "show");
        Assert.Contains("Players", shown);
        Assert.Contains("Angler (you)", shown);
        Assert.Contains("Voice: 100%", shown);
        // One − click takes ten points off, from 100% to 90%. The value is saved under Alice's id
        // as 0.9 and set on her Mouth's AudioSource, checked to three decimals.
        Assert.Contains("Voice: 90%", game.Run("click −", "wait 0.6", "show"));
        Assert.Contains(Alice + " = 0.9", game.Config);
        var alice = Object.FindObjectsByType<Player>(FindObjectsInactive.Include).Single(x => x.SteamID.ToString() == Alice);
        Assert.Equal(0.9f, alice.Mouth.GetComponent<AudioSource>().volume, 3);
    }

    [Fact]
    public void BanSendsNoticeKicksRecordsAndKicksAgain()
    {
        using var game = new Game();
        game.Host();
        game.Run("enter " + Alice + " Alice", "esc", "wait 0.6");
        // Ban 2 is Alice's row, second after the host. One Reason click reaches Abuse /
        // harassment, which is code 1 in the notice.
        string shown = game.Run("click Ban 2", "click Reason", "show");
        Assert.Contains("Ban player", shown);
        Assert.Contains("[Reason: Abuse / harassment  ›]", shown);
        // The notice is posted to lobby chat while Alice is still a member; the kick follows only
        // within the next 1.5 s.
        shown = game.Run("click Confirm", "lobbies");
        Assert.Contains("chat " + Local + ": {\"Ban\":true,\"Protocol\":\"HTFLB_MODERATION_1\",\"Reason\":\"1\",\"Target\":" + Alice + "}", shown);
        Assert.Contains("members " + Local + "," + Alice, shown);
        Assert.Contains("members " + Local + " limit", game.Run("wait 1.5", "lobbies"));
        // The ban is saved to both the history file and BannedSteamIds. It kicks her again when
        // she re-enters and survives a restart with its reason text.
        Assert.Contains("\"Active\":true", game.Read("BepInEx/config/LobbyBrowser-bans.json"));
        Assert.Contains("BannedSteamIds = " + Alice, game.Config);
        Assert.Contains("members " + Local + " limit", game.Run("enter " + Alice + " Alice", "wait 2.1", "lobbies"));
        game.Restart();
        game.Host();
        Assert.Contains("Alice · " + Alice + " | Abuse / harassment", game.Run("esc", "wait 0.6", "click Bans", "show"));
    }

    [Fact]
    public void OwnersNoticeToThisUserLeavesAndExplains()
    {
        using var game = new Game();
        string pond = game.Lobby(Alice + " Alice 4 1.0.0 Pond");
        game.Run("enter " + Bob + " Bob " + pond, "click Join Game", "wait 0.3", "click Join", "wait 0.8");
        string notice = "{\"Ban\":false,\"Protocol\":\"HTFLB_MODERATION_1\",\"Reason\":\"2\",\"Target\":" + Local + "}";
        // None of these may act. The first notice is from Bob, not the owner, the second is plain
        // chat, and the third is the owner's but names Bob.
        game.Run("say " + Bob + " " + notice, "say " + Alice + " hello", "say " + Alice + " " + notice.Replace(Local, Bob));
        Assert.Contains("," + Local, game.Run("lobbies"));
        // The owner's notice naming this user with Ban false sends it back to the main menu, with
        // reason code 2 read as Spam / loud microphone.
        string shown = game.Run("say " + Alice + " " + notice, "show", "lobbies");
        Assert.Contains("You were kicked from the server", shown);
        Assert.Contains("Reason: Spam / loud microphone", shown);
        Assert.Contains("[Join Game]", shown);
        Assert.DoesNotContain("," + Local, shown);
    }

    [Fact]
    public void BanHistoryListsNewestFirstAndUnbanCancelsTheKick()
    {
        using var game = new Game("BepInEx/config/LobbyBrowser-bans.json",
            "[{\"Active\":false,\"BannedUtc\":\"2026-01-02T10:00:00Z\",\"Name\":\"Bob\",\"Reason\":\"3\",\"SteamId\":\"" + Bob + "\"},{\"Active\":true,\"BannedUtc\":\"2026-03-04T10:00:00Z\",\"Name\":\"Alice\",\"Reason\":\"0\",\"SteamId\":\"" + Alice + "\"}]");
        game.Host();
        string shown = game.Run("enter " + Alice + " Alice", "esc", "wait 0.6", "click Bans", "show");
        Assert.Contains("Ban history", shown);
        Assert.Contains("Alice · " + Alice + " | Disruptive behaviour", shown);
        // Alice's record has the later BannedUtc, so it lists first though stored second. Reason 3
        // reads Cheating and reason 0 Disruptive behaviour.
        Assert.True(shown.IndexOf("Alice · ") < shown.IndexOf("Bob · "));
        Assert.Contains("Cheating · ", shown);
        // Unban needs two clicks: one to ask, one to confirm.
        Assert.Contains("Remove ban?", game.Run("click Unban", "show"));
        shown = game.Run("click Unban", "show");
        Assert.Contains("| Unbanned", shown.Split('\n').Single(x => x.Contains("Alice · ")));
        // The record is kept with its BannedUtc and only Active turns false. BannedSteamIds
        // empties, and Alice is no longer kicked.
        Assert.Contains("\"Active\":false,\"BannedUtc\":\"2026-03-04T10:00:00Z\"", game.Read("BepInEx/config/LobbyBrowser-bans.json"));
        Assert.Contains("BannedSteamIds = \n", game.Config);
        Assert.Contains("," + Alice, game.Run("wait 2", "lobbies"));
    }

    [Fact]
    public void LocaleSwitchRelabelsBrowserOptionsPanelAndDialog()
    {
        using var game = new Game();
        string shown = game.Run("click Join Game", "locale ru", "show");
        Assert.Contains("[Открытые лобби] (off)", shown);
        Assert.Contains("[✓  Только моя версия]", shown);
        shown = game.Run("click Back", "click Create Game", "show");
        Assert.Contains("[○  В списке серверов]", shown);
        Assert.Contains("[Мест: 8]", shown);
        // Bans is clicked by its Russian label. Switching locale then relabels the open dialog and
        // the players panel in both directions.
        game.Run("click Create", "esc", "wait 0.6", "click Баны");
        shown = game.Run("locale en", "wait 0.6", "show");
        Assert.Contains("Ban history", shown);
        Assert.Contains("Angler (you)", shown);
        Assert.Contains("История банов", game.Run("locale ru", "show"));
    }

    [Fact]
    public void DialogBlocksGameInputAndFocusedFieldStopsHoverSelect()
    {
        using var game = new Game();
        // Hover-select is read by reflection on every active UIButton. A focused Search field
        // turns it off on all of them, and clicking Refresh, which takes focus away, turns it on
        // again.
        var hover = AccessTools.Field(typeof(UIButton), "_selectOnPointerEnter");
        game.Run("click Join Game", "wait 0.3", "type Search x");
        Assert.All(Object.FindObjectsByType<UIButton>(FindObjectsInactive.Exclude), x => Assert.False((bool)hover.GetValue(x)));
        game.Run("click Refresh");
        Assert.All(Object.FindObjectsByType<UIButton>(FindObjectsInactive.Exclude), x => Assert.True((bool)hover.GetValue(x)));
        game.Run("click Back");
        game.Host();
        game.Run("esc", "wait 0.6", "click Bans");
        // With the ban dialog open, Resume is refused; after Close it shows again and works.
        Assert.Contains("refused: Resume is behind a dialog", game.Run("click Resume", "esc"));
        Assert.Contains("[Resume]", game.Run("click Close", "show"));
        Assert.DoesNotContain("[Resume]", game.Run("click Resume", "show"));
    }

    [Fact]
    public void DestroyingThePluginRemovesItsUiAndPatches()
    {
        using var game = new Game();
        game.Host();
        game.Run("esc", "wait 0.6", "click Bans");
        // Destroying the instance found by the plugin's GUID must, within 0.05 s, remove its
        // dialog, its panel and every patch under HarmonyId.
        Object.Destroy(Chainloader.PluginInfos["local.howtofish.lobbybrowser"].Instance);
        string shown = game.Run("wait 0.05", "show");
        Assert.DoesNotContain("Ban history", shown);
        Assert.DoesNotContain("Players", shown);
        Assert.False(Harmony.HasAnyPatches(HarmonyId));
        // Afterwards the join screen has no browser, and a new session gets limit 4, with no
        // prefix left to set the slot count.
        shown = game.Run("click Leave", "click Join Game", "show");
        Assert.DoesNotContain("Public lobbies", shown);
        Assert.DoesNotContain("Search", shown);
        game.Run("click Back");
        game.Host();
        Assert.Contains("limit 4", game.Run("lobbies"));
    }
}
