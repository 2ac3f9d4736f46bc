// The host's part: starts the loader with the plug-in (and any plug-in in <root>/BepInEx/plugins),
// starts the game's world, runs frames in real time, and passes each line read from standard input
// to the game's console, printing what it prints. Ends at the end of input.
//   dotnet run --project example [--root <dir>]     (root: ./run by default)
//     [--server <port>]          open the world to players on that loopback port
//     [--connect <host>:<port>]  play on that server instead; back to your own world when it ends
//     [--name <player>] [--vanilla]   the player's name; --vanilla starts the game without the plug-in
// A changed settings file (<root>/BepInEx/config/*.cfg) is read again while the game runs.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

string root = Path.Combine(Directory.GetCurrentDirectory(), "run");
int open = -1, port = 0;
string host = null, name = "Player";
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--root") root = Path.GetFullPath(args[i + 1]);
    else if (args[i] == "--server") open = int.Parse(args[i + 1]);
    else if (args[i] == "--name") name = args[i + 1];
    else if (args[i] == "--connect")
    {
        int colon = args[i + 1].LastIndexOf(':');
        host = args[i + 1].Substring(0, colon);
        port = int.Parse(args[i + 1].Substring(colon + 1));
    }
}

var assemblies = new List<Assembly>();
if (System.Array.IndexOf(args, "--vanilla") < 0) assemblies.Add(typeof(MutagenicWilds.Plugin).Assembly);
string plugins = Path.Combine(root, "BepInEx", "plugins");
if (Directory.Exists(plugins))
    foreach (string dll in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories)) assemblies.Add(Assembly.LoadFrom(dll));
Chainloader.Start(root, assemblies.ToArray());
GameWorld.Start(playerName: name, openPort: open, serverHost: host, serverPort: port);

var lines = new ConcurrentQueue<string>();
var ended = new ManualResetEventSlim();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null) lines.Enqueue(line);
    ended.Set();
}) { IsBackground = true }.Start();

const float dt = 0.02f;
var clock = Stopwatch.StartNew();
var stamps = new Dictionary<string, System.DateTime>();
for (long frame = 1; ; frame++)
{
    bool last = ended.IsSet;
    while (lines.TryDequeue(out string line))
    {
        if (line.Trim().Length == 0) continue;
        System.Console.WriteLine("> " + line);
        foreach (string printed in GameWorld.Command(line)) System.Console.WriteLine(printed);
    }
    EngineLoop.Step(dt);
    // The screen: messages on the HUD are printed once.
    if (MessageHud.instance != null)
    {
        foreach (MessageHud.Message m in MessageHud.instance.m_messages) System.Console.WriteLine("[HUD] " + m.m_text);
        MessageHud.instance.m_messages.Clear();
    }
    // A client whose server let it go is back at the start; it plays its own world from here on.
    if (host != null && ZNet.instance != null && ZNet.instance.GetServerPeer() == null
        && ZNet.instance.GetConnectionStatus() >= ZNet.ConnectionStatus.ErrorVersion)
    {
        System.Console.WriteLine("Left the server (" + ZNet.instance.GetConnectionStatus() + "): back to your own world");
        host = null;
        GameWorld.Start(playerName: name);
    }
    // A settings file saved while the game runs is read again, as a settings manager would apply it.
    if (frame % 50 == 0)
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            if (info.Instance == null || !File.Exists(info.Instance.Config.ConfigFilePath)) continue;
            string path = info.Instance.Config.ConfigFilePath;
            if (stamps.TryGetValue(path, out System.DateTime seen) && seen != File.GetLastWriteTimeUtc(path)) info.Instance.Config.Reload();
            stamps[path] = File.GetLastWriteTimeUtc(path);
        }
    if (last) break;
    int wait = (int)(frame * dt * 1000 - clock.ElapsedMilliseconds);
    if (wait > 0) Thread.Sleep(wait);
}
GameWorld.Stop();
