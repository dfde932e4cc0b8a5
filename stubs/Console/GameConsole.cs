// The stand-in game's console: the screen, mouse and keyboard, and the rest of the Steam world,
// one typed command a line (shared/DESIGN.md). Each command is echoed, run, then one frame runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class GameConsole
{
    public GameConsole(string root) { StandInGame.Start(root); }

    /// <summary>Runs one command line; false once the game has ended.</summary>
    public bool Execute(string line)
    {
        Console.WriteLine("> " + line);
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Rest(int from) => string.Join(" ", words.Skip(from));
        ulong Id(int index) => ulong.Parse(words[index], CultureInfo.InvariantCulture);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null: break;
                case "quit": StandInGame.Quit(); return false;
                case "show": foreach (var item in Screen()) Console.WriteLine(item.Line); break;
                case "click": Click(words); break;
                case "type": Type(words[1], Rest(2)); break;
                case "esc": UnityEngine.Object.FindAnyObjectByType<PauseManager>()?.PauseInput(); break;
                case "wait": for (float left = float.Parse(words[1], CultureInfo.InvariantCulture); left > 0.0001f; left -= StandInGame.FrameTime) StandInGame.Frame(); break;
                case "locale": StandInGame.SetLocale(words[1]); break;
                case "steam" when words[1] == "delay": SteamWorld.Delay = float.Parse(words[2], CultureInfo.InvariantCulture); break;
                case "steam": SteamWorld.LoggedOn = words[1] == "on"; break;
                case "lobby": NewLobby(Id(1), words[2], int.Parse(words[3], CultureInfo.InvariantCulture), words[4], Rest(5)); break;
                case "enter": Enter(Id(1), words[2], words.Length > 3 ? Id(3) : SteamManager.CurrentLobbyID.m_SteamID); break;
                case "data": Lobby(Id(1)).Data[words[2]] = Rest(3); break;
                case "close": SteamWorld.Lobbies.Remove(Lobby(Id(1))); break;
                case "say": if (!SteamWorld.Say(SteamManager.CurrentLobbyID.m_SteamID, Id(1), Encoding.UTF8.GetBytes(Rest(2)))) Console.WriteLine("refused: not a member of the current lobby"); break;
                case "lobbies": PrintLobbies(); break;
                default: Console.WriteLine("unknown command: " + words[0]); break;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException || ex is ArgumentException) { Console.WriteLine("cannot run that: " + ex.Message); }
        StandInGame.Frame();
        return true;
    }

    /// <summary>What is on screen: every active UI object under an active canvas, canvases in
    /// sorting order, indented by depth.</summary>
    private static List<(string Line, Component Item)> Screen()
    {
        var lines = new List<(string, Component)>();
        foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude).OrderBy(x => x.sortingOrder))
        {
            lines.Add(("# " + canvas.name, canvas));
            Walk(canvas.transform, 1, lines);
        }
        return lines;
    }

    private static void Walk(Transform parent, int depth, List<(string, Component)> lines)
    {
        string indent = new string(' ', depth * 2);
        foreach (Transform child in parent)
        {
            if (!child.gameObject.activeSelf) continue;
            var input = child.GetComponent<TMP_InputField>();
            var button = child.GetComponent<Button>();
            var label = child.GetComponent<TMP_Text>();
            if (input) lines.Add((indent + "<" + input.name + ": " + input.text + ">", input));
            else if (button) lines.Add((indent + "[" + Caption(button) + "]" + (button.interactable ? "" : " (off)"), button));
            else
            {
                if (label && label.text.Length > 0) lines.Add((indent + label.text.Replace("\n", " | "), label));
                Walk(child, depth + 1, lines);
            }
        }
    }

    private static string Caption(Button button) { return button.GetComponentInChildren<TMP_Text>()?.text ?? ""; }

    private static void Click(string[] words)
    {
        bool counted = words.Length > 2 && int.TryParse(words[words.Length - 1], out _);
        int n = counted ? int.Parse(words[words.Length - 1]) : 1;
        string text = string.Join(" ", words.Skip(1).Take(words.Length - (counted ? 2 : 1)));
        var button = Screen().Select(x => x.Item).OfType<Button>().Where(x => Caption(x).Contains(text)).Skip(n - 1).FirstOrDefault();
        if (!button) Console.WriteLine("no button [" + text + "] on screen");
        else if (!Usable(button)) return;
        else { EventSystem.current.SetSelectedGameObject(button.gameObject); button.onClick.Invoke(); }
    }

    private static void Type(string name, string text)
    {
        var field = Screen().Select(x => x.Item).OfType<TMP_InputField>().FirstOrDefault(x => x.name == name || (x.placeholder as TMP_Text)?.text == name);
        if (!field) Console.WriteLine("no input field " + name + " on screen");
        else if (Usable(field)) { EventSystem.current.SetSelectedGameObject(field.gameObject); field.text = text; }
    }

    /// <summary>A control takes input when it is interactable and its canvas's raycaster is on.</summary>
    private static bool Usable(Selectable control)
    {
        var canvas = control.transform;
        while (!canvas.GetComponent<Canvas>()) canvas = canvas.parent;
        bool usable = control.interactable && canvas.GetComponent<GraphicRaycaster>().enabled;
        if (!usable) Console.WriteLine("refused: " + control.name + (control.interactable ? " is behind a dialog" : " is off"));
        return usable;
    }

    private static SteamLobby Lobby(ulong id) { return SteamWorld.Find(id) ?? throw new ArgumentException("no lobby " + id); }

    private static void NewLobby(ulong owner, string ownerName, int limit, string version, string name)
    {
        SteamWorld.Names[owner] = ownerName;
        var lobby = Lobby(SteamWorld.CreateLobby(owner, ELobbyType.k_ELobbyTypePublic, limit));
        lobby.Data["version"] = version;
        if (name.Length > 0) lobby.Data["name"] = name;
        Console.WriteLine("lobby " + lobby.Id);
    }

    /// <summary>Another user enters a lobby; in the local user's session their client connects.</summary>
    private static void Enter(ulong user, string name, ulong lobby)
    {
        SteamWorld.Names[user] = name;
        uint response = SteamWorld.Enter(lobby, user);
        if (response != 1) Console.WriteLine("refused: " + (response == 4 ? "the lobby is full" : "no lobby " + lobby));
        else if (lobby == SteamManager.CurrentLobbyID.m_SteamID && Player.LocalPlayer) ConnectionManager.Instance.Connect(user);
    }

    private static void PrintLobbies()
    {
        foreach (var lobby in SteamWorld.Lobbies)
        {
            Console.WriteLine("lobby " + lobby.Id + " " + lobby.Type.ToString().Substring("k_ELobbyType".Length).ToLowerInvariant() + " owner " + lobby.Owner + " members " + string.Join(",", lobby.Members) + " limit " + lobby.Limit);
            foreach (var item in lobby.Data) Console.WriteLine("  " + item.Key + " = " + item.Value);
            foreach (var message in lobby.Chat) Console.WriteLine("  chat " + message.Sender + ": " + Encoding.UTF8.GetString(message.Bytes));
        }
    }
}
