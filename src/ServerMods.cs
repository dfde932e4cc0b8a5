namespace LocalLobbyBrowser;

/// <summary>
/// The mod manifest a host publishes in lobby data. Packages are Author-Name-major.minor.patch;
/// Local and LocalHashes are parallel: each loose plugin's name and version, and its file's
/// SHA-256.
/// </summary>
public sealed class ServerMods
{
    public string[] Packages;
    public string[] Local;
    public string[] LocalHashes;
}
