// The example host: plays the mod loader and the game. It loads the plug-in as the loader does,
// starts a server or a client on 127.0.0.1, runs frames and takes a player's typed lines.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;

/// <summary>
/// Parses the command line into a server or client session, fills the scene with the game
/// components and, on a host that plays or a client, a player object. It then loops: each pass
/// advances the engine, runs the queued console lines and sleeps 50 ms. A background thread feeds
/// the shared lines queue. The run ends on a quit command or at end of input, both through Quit.
/// The wait command sets the shared resumeAt time, which holds back further lines while frames go
/// on.
/// </summary>
internal static class Program
{
    private static readonly BlockingCollection<string> lines = new();
    private static float resumeAt;

    private static int Main(string[] args)
    {
        // The first argument picks the role; a server defaults its name to host, while a client
        // without --name, or any other first argument, gets the usage text and exit code 2.
        bool server = args.FirstOrDefault() == "server";
        string name = Option(args, "--name") ?? (server ? "host" : null);
        if (!server && (args.FirstOrDefault() != "client" || name == null))
        {
            Console.WriteLine("Usage: server [--dedicated] [--port P] [--dir D] | client --name N [--port P] [--dir D] [--latency MS] [--vanilla]");
            return 2;
        }
        string dir = Path.GetFullPath(Option(args, "--dir") ?? ".");
        int port = int.Parse(Option(args, "--port") ?? "2456", CultureInfo.InvariantCulture);
        bool dedicated = server && args.Contains("--dedicated");
        Directory.CreateDirectory(dir);
        UnitySynchronizationContext.InitializeMainThread();

        // The loader starts the plug-in before any world exists, as the game's main menu.
        if (!args.Contains("--vanilla"))
        {
            // ConfigPath must be set before the plug-in component is added, since the plug-in's
            // base constructor builds its settings file path from it.
            Paths.ConfigPath = dir;
            new GameObject("BepInEx_Manager").AddComponent(typeof(TooManyLagsStandalone.Plugin));
        }
        ZNet net = server ? ZNet.StartServer(port, dedicated, dir, name) : ZNet.StartClient(port, name, int.Parse(Option(args, "--latency") ?? "0", CultureInfo.InvariantCulture));
        if (net == null)
        {
            Console.WriteLine("No server answers on port " + port + ".");
            return 1;
        }
        var game = new GameObject("_GameMain");
        foreach (Type type in new[] { typeof(ZoneSystem), typeof(ZNetScene), typeof(InventoryGui), typeof(TextInput), typeof(MessageHud), typeof(GameCamera), typeof(Terminal) }) game.AddComponent(type);
        if (server) Layout();
        if (!dedicated)
        {
            // Only a host that plays, or a client, gets a player object at the origin, with its
            // name and 100 health.
            ZDO player = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            player.Set(Player.s_playerName, name);
            player.Set(ZDOVars.s_health, 100f);
        }
        Console.WriteLine(name + " uid " + ZDOMan.GetSessionID());

        // Console.ReadLine blocks, so a background thread fills the shared queue and marks it
        // complete at end of input.
        new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Each frame advances by the wall-clock seconds since the previous one, so the 50 ms
            // sleep sets only a rough frame rate.
            Engine.Frame((float)(now - last));
            last = now;
            // After wait 2 at unscaled time 10, resumeAt is 12, and queued lines stay untaken
            // until a frame at or past 12.
            while (Time.unscaledTime >= resumeAt && lines.TryTake(out string line))
                if (!Run(line, game.GetComponent<Terminal>())) return Quit();
            // IsCompleted turns true only once input has ended and every queued line was taken, so
            // lines held back by a wait still run first.
            if (lines.IsCompleted) return Quit();
            Thread.Sleep(50);
        }
    }

    private static int Quit()
    {
        if (ZNet.instance) ZNet.instance.Shutdown();
        Engine.Frame(0.05f);
        return 0;
    }

    // The server lays out one of each object near the origin.
    private static void Layout()
    {
        Place("door", 40, 0);
        Place("chest", -40, 0);
        Place("sign", 0, 40);
        Place("portal", 0, -40);
        Place("incinerator", 40, 40);
        Place("smelter", -40, 40);
        Place("wolf", -40, -40).Set(ZDOVars.s_tamed, 1);
        Place("raider", 40, -40);
    }

    private static ZDO Place(string prefab, float x, float z) => ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, z), prefab.GetStableHashCode());

    private static bool Run(string line, Terminal terminal)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        Player player = Player.m_localPlayer;
        // A missing argument or a non-numeric value throws here, and the catch prints the message
        // instead of ending the loop.
        try
        {
            switch (words[0])
            {
                case "quit": return false;
                case "wait": resumeAt = Time.unscaledTime + Number(words[1]); break;
                case "move": if (player) player.transform.position = new Vector3(Number(words[1]), 0, Number(words[2])); break;
                case "look": if (GameCamera.instance) GameCamera.instance.Look(Number(words[1])); break;
                case "use": Find(words[1])?.GetComponent<Interactable>()?.Interact(player); break;
                case "open": Find(words[1])?.GetComponent<Container>()?.Interact(player); break;
                case "close": InventoryGui.instance?.Hide(); break;
                // The text after the first type in the line is passed on, so type hello world
                // types hello world.
                case "type": TextInput.instance?.Type(line.Substring(line.IndexOf("type", StringComparison.Ordinal) + 4).Trim()); break;
                case "owners": Owners(); break;
                default: terminal.TryRunCommand(line); break;
            }
        }
        catch (Exception error) { Console.WriteLine("Error: " + error.GetBaseException().Message); }
        return true;
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static GameObject Find(string name)
    {
        // Takes the first scene instance whose name matches, ignoring case; with no scene it
        // reports the object as missing.
        GameObject found = ZNetScene.instance ? ZNetScene.instance.Instances.Select(v => v.gameObject).FirstOrDefault(o => string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase)) : null;
        if (!found) Console.WriteLine("No " + name + " here.");
        return found;
    }

    // Each player and object with its owner uid and position, and a creature's target here.
    private static void Owners()
    {
        if (ZDOMan.instance == null) { Console.WriteLine("No world."); return; }
        foreach (ZDO zdo in ZDOMan.instance.Objects)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // A player's stored name wins; other objects show their prefab name, or ? when the
            // prefab is unknown.
            string label = zdo.GetString(Player.s_playerName, prefab ? prefab.name : "?");
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            MonsterAI ai = view ? view.GetComponent<MonsterAI>() : null;
            Character target = ai ? ai.GetTarget() : null;
            Console.WriteLine("owner " + label + " " + zdo.GetOwner() + " " + zdo.GetPosition() + (target ? " target " + target.name : ""));
        }
    }

    private static string Option(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        // A flag that is last or absent gives null, so --port as the final argument falls back to
        // 2456.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
