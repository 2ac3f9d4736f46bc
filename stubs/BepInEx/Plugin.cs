// Stand-in for the BepInEx mod loader: see README.md. The plug-in base class, its attribute and paths.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }

    // Config and logger exist from the constructor on, so Awake can bind at once.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// BepInEx's BaseUnityPlugin also exposes Info, its PluginInfo; this stub has none.
        /// </summary>
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            // This throw is the stub's own; BepInEx's constructor has no such check on the paths.
            if (Paths.ConfigPath == null)
                throw new InvalidOperationException("Chainloader.Start sets the paths before a plug-in is made");
            if (Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) && info.Instance == null)
                info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; }

        internal static void SetRoot(string root)
        {
            ConfigPath = Path.Combine(Path.GetFullPath(root), "BepInEx", "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
