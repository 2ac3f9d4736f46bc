// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A text console: commands register themselves in the shared table; a typed line runs the
// command named by its first word, and output lines are kept in m_chatBuffer.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;

        /// <summary>
        /// The description and isCheat are dropped in this stub, so every registered command runs
        /// for anyone. The game lists descriptions in its help and refuses cheat commands unless
        /// dev commands are turned on.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) { action(args); }
    }

    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    public const int m_maxLines = 200;
    public List<string> m_chatBuffer = new List<string>();
    // Lines added so far (the buffer drops old ones): the host prints what a command added.
    internal int m_added;

    protected virtual void Awake() { InitTerminal(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("removedrops", "remove every item lying on the ground", args =>
        {
            int n = 0;
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
            {
                // Prefabs are templates, not drops.
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(drop.name) == drop.gameObject) continue;
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(drop.gameObject);
                else Object.Destroy(drop.gameObject);
                n++;
            }
            args.Context.AddString("Removed item drops: " + n);
        }, true);
        // The game's own spawn: the ZNetScene prefab, instantiated a few metres ahead of the player.
        new ConsoleCommand("spawn", "spawn <prefab> [amount] [level]", args =>
        {
            GameObject prefab = args.Args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args.Args[1]) : null;
            Player me = Player.m_localPlayer;
            if (prefab == null || me == null) { args.Context.AddString("Missing object " + (args.Args.Length > 1 ? args.Args[1] : "")); return; }
            int amount = args.Args.Length > 2 && int.TryParse(args.Args[2], out int a) ? a : 1;
            int level = args.Args.Length > 3 && int.TryParse(args.Args[3], out int l) ? l : 1;
            for (int i = 0; i < amount; i++)
            {
                Vector3 at = me.transform.position + me.transform.forward * 2f + Random.insideUnitSphere * 0.5f * i;
                at.y = me.transform.position.y;
                Character c = Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
                if (c != null && level > 1) c.SetLevel(level);
            }
            args.Context.AddString("Spawning object " + args.Args[1]);
        }, true);
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        m_added++;
        while (m_chatBuffer.Count > m_maxLines) m_chatBuffer.RemoveAt(0);
    }

    /// <summary>
    /// This stub ignores skipAllowedCheck, because it has no cheat check for the flag to bypass.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Args.Length == 0) return;
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(args);
        else if (!silentFail)
            AddString("Unknown command: " + args.Args[0]);
    }
}
