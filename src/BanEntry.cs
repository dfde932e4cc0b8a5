namespace LocalLobbyBrowser;

/// <summary>
/// One record of the ban history in BepInEx/config/LobbyBrowser-bans.json. Dates are UTC in the
/// round-trip ("o") format; UnbannedUtc stays null while the ban is active.
/// </summary>
public sealed class BanEntry
{
    public string SteamId;
    public string Name;
    public string Reason;
    public string BannedUtc;
    public string UnbannedUtc;
    public bool Active;
}
