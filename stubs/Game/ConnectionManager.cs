// Stand-in for the game's ConnectionManager (hosting, players joining and being kicked), its
// Server and its SaveManager.
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using Steamworks;
using UnityEngine;

public sealed class ConnectionManager : MonoBehaviour
{
    public static ConnectionManager Instance { get; private set; }

    private void Awake() { Instance = this; SaveManager.CurServerSave = null; }

    /// <summary>Hosts the current save: a Steam lobby with maxPlayers members, friends-only for a
    /// public save and private otherwise, and the server with the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateOnlineLobby(int maxPlayers)
    {
        var type = SaveManager.CurServerSave.IsPublic ? ELobbyType.k_ELobbyTypeFriendsOnly : ELobbyType.k_ELobbyTypePrivate;
        var lobby = new CSteamID(SteamWorld.CreateLobby(SteamUser.GetSteamID().m_SteamID, type, maxPlayers));
        SteamMatchmaking.SetLobbyData(lobby, "version", Application.version);
        Server.Instance.IsServerInitialized = true;
        SteamManager.CurrentLobbyID = lobby;
        StartSession();
    }

    /// <summary>The session in the current lobby: a player for each member, the menu hidden.</summary>
    internal void StartSession()
    {
        foreach (ulong member in SteamWorld.Find(SteamManager.CurrentLobbyID.m_SteamID)?.Members.ToArray() ?? new ulong[0]) Connect(member);
        MainMenuManager.ToggleMenu(false);
    }

    /// <summary>A lobby member's client connected: their player spawns.</summary>
    internal void Connect(ulong steamId)
    {
        if (PlayerManager.Players.Any(x => x && x.SteamID == steamId)) return;
        var player = new GameObject("Player " + steamId, typeof(Player)).GetComponent<Player>();
        player.SteamID = steamId;
        player.SteamName = SteamFriends.GetFriendPersonaName(new CSteamID(steamId));
        player.Owner = new NetworkConnection();
        player.Mouth = new GameObject("Mouth", typeof(PlayerMouth)).GetComponent<PlayerMouth>();
        player.Mouth.transform.SetParent(player.transform, false);
        if (steamId == SteamWorld.LocalUser) Player.LocalPlayer = player;
    }

    public void KickSteamUserIfConnected(CSteamID steamId)
    {
        var player = PlayerManager.Players.FirstOrDefault(x => x && x.SteamID == steamId.m_SteamID && x.Owner.IsActive);
        if (!player) return;
        player.Owner.Disconnect(true);
        Destroy(player.gameObject);
        SteamWorld.Leave(SteamManager.CurrentLobbyID.m_SteamID, steamId.m_SteamID);
    }

    internal void EndSession()
    {
        foreach (var player in PlayerManager.Players.ToArray()) if (player) Destroy(player.gameObject);
        Server.Instance.IsServerInitialized = false;
        SaveManager.CurServerSave = null;
    }
}

public sealed class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }
    private void Awake() { Instance = this; }
}

public sealed class ServerSave
{
    public bool IsPublic;
}

public static class SaveManager
{
    /// <summary>The save being played; null outside a session.</summary>
    public static ServerSave CurServerSave;
}
