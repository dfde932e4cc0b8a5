// Stand-in for the game's Player, PlayerManager and PlayerMouth (the player's voice output).
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Players sit in PlayerManager.Players while alive; destroying the local one clears LocalPlayer.
/// </summary>
public sealed class Player : NetworkBehaviour
{
    public static Player LocalPlayer { get; internal set; }
    public ulong SteamID;
    public string SteamName;
    public PlayerMouth Mouth;

    private void Awake() { PlayerManager.Players.Add(this); }

    private void OnDestroy()
    {
        PlayerManager.Players.Remove(this);
        if (LocalPlayer == this) LocalPlayer = null;
    }
}

public static class PlayerManager
{
    public static readonly List<Player> Players = new List<Player>();
}

public sealed class PlayerMouth : MonoBehaviour
{
    private AudioSource _voiceChatSource;
    private void Awake() { _voiceChatSource = gameObject.AddComponent<AudioSource>(); }
}
