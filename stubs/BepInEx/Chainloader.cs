// Stand-in for the BepInEx mod loader: see README.md. Finds the plug-ins and starts each one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's part: paths under rootFolder, then every [BepInPlugin] class of the
        // assemblies on a GameObject of its own (AddComponent wakes it, so Awake runs).
        public static void Start(string rootFolder, params Assembly[] assemblies)
        {
            Paths.SetRoot(rootFolder);
            PluginInfos.Clear();
            var log = new ManualLogSource("BepInEx");
            var found = new List<(PluginInfo info, Type type)>();
            foreach (Assembly asm in assemblies ?? new Assembly[0])
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    if (!t.IsClass || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null) continue;
                    if (PluginInfos.ContainsKey(meta.GUID))
                    {
                        log.LogWarning("Skipping [" + meta.Name + "]: a plug-in with GUID " + meta.GUID + " is already loaded");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    found.Add((info, t));
                }
            }
            // In the order of their GUIDs, as the loader does when no dependency says otherwise.
            found.Sort((x, y) => string.CompareOrdinal(x.info.Metadata.GUID, y.info.Metadata.GUID));
            log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");
            foreach (var (info, type) in found)
            {
                log.LogInfo("Loading [" + info + "]");
                try
                {
                    var go = new GameObject(info.Metadata.Name);
                    // Plug-ins live for the whole game, across worlds.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}
