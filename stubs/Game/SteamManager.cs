// Stand-in for the game's SteamManager: it starts Steam, runs its callbacks every frame, and joins
// and leaves lobbies; once in a lobby the game connects to its host and the client session starts.
using Steamworks;
using UnityEngine;

public sealed class SteamManager : MonoBehaviour
{
    public static CSteamID CurrentLobbyID { get; internal set; }
    private Callback<LobbyEnter_t> entered;
    /// <summary>The entered lobby whose host the game is connecting to, and when that is done.</summary>
    private ulong connecting;
    private float connectedAt;

    private void Awake()
    {
        CurrentLobbyID = CSteamID.Nil;
        SteamAPI.Init();
        entered = Callback<LobbyEnter_t>.Create(OnEntered);
    }

    private void Update()
    {
        SteamAPI.RunCallbacks();
        if (connecting == 0 || Time.unscaledTime < connectedAt) return;
        CurrentLobbyID = new CSteamID(connecting);
        connecting = 0;
        ConnectionManager.Instance.StartSession();
    }

    /// <summary>Once Steam lets the user in, the game connects to the lobby's host, which takes as
    /// long as a Steam answer.</summary>
    private void OnEntered(LobbyEnter_t data)
    {
        if (data.m_EChatRoomEnterResponse != 1 || connecting != 0 || CurrentLobbyID != CSteamID.Nil) return;
        connecting = data.m_ulSteamIDLobby;
        connectedAt = Time.unscaledTime + SteamWorld.Delay;
    }

    public static void JoinLobby(ulong lobbyId) { SteamMatchmaking.JoinLobby(new CSteamID(lobbyId)); }

    /// <summary>Leaves the lobby, ends the session and goes back to the menu.</summary>
    public static void LeaveLobby()
    {
        if (CurrentLobbyID != CSteamID.Nil) SteamMatchmaking.LeaveLobby(CurrentLobbyID);
        CurrentLobbyID = CSteamID.Nil;
        ConnectionManager.Instance.EndSession();
        MainMenuManager.ToggleMenu(true);
    }

    private void OnDestroy() { entered.Dispose(); SteamAPI.Shutdown(); }
}
