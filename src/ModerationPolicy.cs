namespace LocalLobbyBrowser;

public static class ModerationPolicy
{
    public const string Protocol = "HTFLB_MODERATION_1";
    /// <summary>
    /// A notice counts only when it belongs to the current lobby, was sent by that lobby's owner,
    /// targets the local user, carries this protocol and gives a reason.
    /// </summary>
    public static bool AcceptNotice(ulong currentLobby, ulong noticeLobby, ulong sender, ulong owner, ulong target, ulong self, string protocol, string reason) =>
        currentLobby != 0 && noticeLobby == currentLobby && sender == owner && target == self && protocol == Protocol && !string.IsNullOrEmpty(reason);
}
