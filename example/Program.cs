// The host's part: starts the loader with the plug-in (and any plug-in in <root>/BepInEx/plugins),
// starts the game's world, runs frames in real time, and passes each line read from standard input
// to the game's console, printing what it prints. Ends at the end of input.
//   dotnet run --project example [--root <dir>]     (root: ./run by default)
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

string root = Path.Combine(Directory.GetCurrentDirectory(), "run");
for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--root") root = Path.GetFullPath(args[i + 1]);

var assemblies = new List<Assembly> { typeof(MutagenicWilds.Plugin).Assembly };
string plugins = Path.Combine(root, "BepInEx", "plugins");
if (Directory.Exists(plugins))
    foreach (string dll in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories)) assemblies.Add(Assembly.LoadFrom(dll));
Chainloader.Start(root, assemblies.ToArray());
GameWorld.Start();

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
    if (last) break;
    int wait = (int)(frame * dt * 1000 - clock.ElapsedMilliseconds);
    if (wait > 0) Thread.Sleep(wait);
}
GameWorld.Stop();
