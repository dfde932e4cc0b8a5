namespace LocalLobbyBrowser;

/// <summary>
/// The kick or ban notice a host sends as lobby chat. Reason is an index into the reason list, as
/// a string. A new message carries the protocol marker that receivers look for.
/// </summary>
public sealed class ModerationMessage
{
    public ulong Target;
    public bool Ban;
    public string Reason;
    public string Protocol = ModerationPolicy.Protocol;
}
