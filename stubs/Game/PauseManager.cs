// Stand-in for the game's PauseManager (the pause key and pause screen in a session) and
// PlayerCamera (whether the mouse is free).
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class PauseManager : MonoBehaviour
{
    public static bool IsPaused { get; private set; }
    private GameObject _pauseHolder;
    private GameObject _mainScreen;

    private void Awake()
    {
        IsPaused = false;
        _pauseHolder = GameUI.Node("PauseHolder", transform);
        _mainScreen = GameUI.Node("MainScreen", _pauseHolder.transform);
        GameUI.Label(_mainScreen.transform, "PauseTitle", "Paused");
        GameUI.Button(_mainScreen.transform, "Resume", PauseInput);
        GameUI.Button(_mainScreen.transform, "Leave", SteamManager.LeaveLobby);
        _pauseHolder.SetActive(false);
    }

    /// <summary>Without a player there is nothing to pause.</summary>
    private void Update() { if (IsPaused && !Player.LocalPlayer) SetPaused(false); }

    /// <summary>The pause key: in a session it opens or closes the pause screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PauseInput() { if (Player.LocalPlayer) SetPaused(!IsPaused); }

    private void SetPaused(bool paused)
    {
        IsPaused = paused;
        _pauseHolder.SetActive(paused);
        PlayerCamera.ToggleMouse(paused);
    }
}

public static class PlayerCamera
{
    public static bool MouseFree { get; private set; }
    public static void ToggleMouse(bool free) { MouseFree = free; }
}
