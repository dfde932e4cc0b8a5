/*
 * Static rules for a lobby list: flattening display text to one capped line, deciding whether a
 * lobby can be joined, and filtering lobbies by a search query.
 */
using System;

namespace LocalLobbyBrowser;

public static class BrowserPolicy
{
    public static string Clean(string value, int max = 100)
    {
        if (string.IsNullOrEmpty(value)) return "";
        string stripped = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        // Longer text is cut to max characters plus an ellipsis, so max 3 turns "abcd" into
        // "abc…".
        return stripped.Length <= max ? stripped : stripped.Substring(0, max) + "…";
    }
    /// <summary>
    /// Joining needs an exact, non-empty version match and a free slot, so 4 players in capacity 4
    /// fails.
    /// </summary>
    public static bool CanJoin(string localVersion, string hostVersion, int players, int capacity) =>
        !string.IsNullOrEmpty(hostVersion) && hostVersion == localVersion && players >= 0 && capacity > 0 && players < capacity;
    /// <summary>
    /// A blank query matches every lobby.
    /// </summary>
    public static bool Matches(string name, string host, string query) =>
        string.IsNullOrWhiteSpace(query) || name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
        host.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
}
