using System;
using System.IO;
using System.Linq;
using LocalLobbyBrowser;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LobbyBrowser.Tests;

/// <summary>
/// The stand-in game on a fresh game folder with the plugin in BepInEx/plugins, driven through the
/// console's commands, as the README's start command runs it.
/// </summary>
public sealed class Game : IDisposable
{
    public const string Local = "76561198000000001", Alice = "76561198000000002", Bob = "76561198000000003";
    public readonly string Root = Path.Combine(Path.GetTempPath(), "lobby-browser-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter previous = Console.Out;
    private GameConsole console;

    /// <param name="files">Files written under the game folder before the start: path, text.</param>
    public Game(params string[] files)
    {
        string plugins = Path.Combine(Root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(typeof(BrowserPolicy).Assembly.Location, Path.Combine(plugins, "LobbyBrowser.dll"));
        for (int i = 0; i < files.Length; i += 2) Write(files[i], files[i + 1]);
        Console.SetOut(output);
        console = new GameConsole(Root);
    }

    public string Log { get { return output.ToString(); } }

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string line in lines) console.Execute(line);
        return output.ToString().Substring(start);
    }

    /// <summary>Another user's public lobby; returns its ID.</summary>
    public string Lobby(string args) { return Run("lobby " + args).Split(' ').Last().Trim(); }

    /// <summary>Hosts a game from the create window, with the options commands given first.</summary>
    public void Host(params string[] options) { Run(new[] { "click Create Game" }.Concat(options).Append("click Create").ToArray()); }

    public string Read(string path) { return File.ReadAllText(Path.Combine(Root, path)); }
    public string Config { get { return Read("BepInEx/config/local.howtofish.lobbybrowser.cfg"); } }

    public void Write(string path, string text)
    {
        path = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>Quits and starts the game again on the same folder.</summary>
    public void Restart() { console.Execute("quit"); console = new GameConsole(Root); }

    public void Dispose()
    {
        console.Execute("quit");
        Console.SetOut(previous);
        Directory.Delete(Root, true);
    }
}
