using UnityEngine;

namespace LocalLobbyBrowser;

/// <summary>
/// Sits on a lobby row's Join button and remembers whether that lobby may be joined, so the
/// button comes back on after a search or join attempt only when it is compatible.
/// </summary>
public sealed class JoinableRow : MonoBehaviour
{
    public bool Allowed;
}
