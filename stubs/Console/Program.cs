// The stand-in game's start: dotnet run --project stubs -- GAME_FOLDER [--version V] [--steam-id ID] [--name NAME]
// loads the plugins under GAME_FOLDER/BepInEx/plugins, opens the main menu and reads one command a
// line from standard input until its end or quit.
using System;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: GAME_FOLDER [--version V] [--steam-id ID] [--name NAME]"); return 2; }
        for (int i = 1; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--version": StandInGame.Version = args[i + 1]; break;
                case "--steam-id": StandInGame.SteamId = ulong.Parse(args[i + 1]); break;
                case "--name": StandInGame.PersonaName = args[i + 1]; break;
            }
        var console = new GameConsole(args[0]);
        string line;
        while ((line = Console.ReadLine()) != null) if (!console.Execute(line)) return 0;
        console.Execute("quit");
        return 0;
    }
}
