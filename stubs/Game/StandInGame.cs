// Stand-in for the game program itself: its settings, its start (BepInEx loads the plugins, then
// the scene loads and runs a frame, then the game opens its main menu), its frames and its end.
using System.IO;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;

public static class StandInGame
{
    /// <summary>Game time of one frame, in seconds.</summary>
    public const float FrameTime = 0.05f;
    public static string Version = "1.0.0";
    public static ulong SteamId = 76561198000000001;
    public static string PersonaName = "Angler";

    public static void Start(string root)
    {
        Time.unscaledTime = 0;
        Application.version = Version;
        SetLocale("en");
        UnityWebRequest.WebFolder = Path.Combine(Path.GetFullPath(root), "web");
        SteamWorld.Reset(SteamId, PersonaName);
        Chainloader.Start(root);

        new GameObject("EventSystem", typeof(EventSystem));
        new GameObject("GameManagers", typeof(SteamManager), typeof(ConnectionManager), typeof(Server));
        GameUI.Canvas("MainMenu", 0).AddComponent<ButtonManager>().gameObject.AddComponent<MainMenuManager>();
        GameUI.Canvas("Pause", 10).AddComponent<PauseManager>();
        Frame();
        MainMenuManager.ToggleMenu(true);
    }

    public static void Frame() { MonoBehaviour.Frame(FrameTime); }

    /// <summary>The game's selected locale (ru, en).</summary>
    public static void SetLocale(string code) { LocalizationSettings.SelectedLocale = new Locale { Identifier = new LocaleIdentifier { Code = code } }; }

    /// <summary>Every object is destroyed, OnDestroy called, and Steam shut down.</summary>
    public static void Quit()
    {
        foreach (var item in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include)) if (!item.parent) Object.Destroy(item.gameObject);
        Object.DestroyDoomed();
    }
}
