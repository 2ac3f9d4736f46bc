// Stand-in for the game's own assembly: see README.md.
// A single-player world, started and ended the way the game does it (for the host in example/ and tests):
// the session (a local server), the scene's managers, the HUD and console, and the local player.
using System.Collections.Generic;
using UnityEngine;

public static class GameWorld
{
    // Where the local player appears, facing +z.
    public static Vector3 SpawnPoint = Vector3.zero;

    // Starts a world (ending the one running): ZNet wakes first, then ObjectDB and ZNetScene with the
    // game's content, the world's systems, HUD and console, and last the local player at the spawn point.
    // openPort >= 0 opens the server to players on that loopback port (0: any free one); a serverHost
    // makes this game a client of the server there instead (it connects on the first frame).
    public static Player Start(string worldName = "World", Heightmap.Biome biome = Heightmap.Biome.Meadows,
        string playerName = "Player", int openPort = -1, string serverHost = null, int serverPort = 0)
    {
        if (ZNet.instance != null) Stop();
        ZNet.m_isServer = serverHost == null;
        ZNet.m_openServer = openPort >= 0;
        ZNet.m_hostPort = openPort;
        ZNet.m_serverHost = serverHost ?? "";
        ZNet.m_serverPort = serverPort;
        ZNet.m_isDedicated = false;
        ZNet.m_worldName = worldName;
        Heightmap.m_worldBiome = biome;
        ZNetView.m_forceDisableInit = false;

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        GameContent.FillDB(main.AddComponent<ObjectDB>());
        GameContent.FillScene(main.AddComponent<ZNetScene>());
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Game>().m_playerName = playerName;
        main.AddComponent<SpawnSystem>().m_spawnLists.AddRange(GameContent.SpawnLists);
        main.SetActive(true);

        var gui = new GameObject("_GUI");
        gui.SetActive(false);
        foreach (var t in new[] { typeof(Hud), typeof(MessageHud), typeof(EnemyHud), typeof(Menu), typeof(Minimap), typeof(InventoryGui), typeof(TextInput) })
            gui.AddComponent(t);
        foreach (var t in new[] { typeof(Console), typeof(Chat) })
        {
            var terminal = new GameObject(t.Name);
            terminal.transform.SetParent(gui.transform, false);
            terminal.AddComponent(t);
        }
        gui.SetActive(true);

        var camera = new GameObject("_GameCamera");
        camera.transform.position = SpawnPoint + new Vector3(0f, 2f, -4f);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), SpawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(1L, playerName);
        return player;
    }

    // Ends the world: every scene object goes (the loader's plug-ins and the content, kept with
    // DontDestroyOnLoad, stay), and the statics the world set are cleared. The console's command
    // table stays, as in the game.
    public static void Stop()
    {
        EngineLoop.UnloadScene();
        ZNet.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        Player.m_localPlayer = null;
        Character.GetAllCharacters().Clear();
        Player.GetAllPlayers().Clear();
        Console.instance = null;
        Chat.instance = null;
    }

    // Runs a console line as if typed (no echo) and returns the lines the console printed.
    public static List<string> Command(string line)
    {
        Terminal console = Console.instance;
        if (console == null) return new List<string> { "(no console: start a world first)" };
        int before = console.m_added;
        console.TryRunCommand(line);
        int added = System.Math.Min(console.m_added - before, console.m_chatBuffer.Count);
        return console.m_chatBuffer.GetRange(console.m_chatBuffer.Count - added, added);
    }

    // Spawns a creature or item the way the game's spawners do: its ZNetScene prefab, instantiated.
    public static GameObject Spawn(string prefab, Vector3 position)
    {
        GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        return p != null ? Object.Instantiate(p, position, Quaternion.identity) : null;
    }
}
