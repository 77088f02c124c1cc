/*
 * Stand-in for the BepInEx loader: the plug-in base class and attribute, the folders (Paths),
 * the log (BepInEx/LogOutput.log) and the Chainloader. Chainloader.Initialize sets the game's
 * folder and starts a new log, into which the engine's log goes too; Chainloader.Start loads every DLL under BepInEx/plugins and creates
 * each plug-in class it finds on a GameObject of its own, which runs its Awake, and lists it in
 * PluginInfos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory();

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static bool listening;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The game's folder: BepInEx/config and BepInEx/plugins are under it, and a new log is started.</summary>
        public static void Initialize(string gameRoot)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Logger.Start(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            if (!listening)
            {
                var unity = Logger.CreateLogSource("Unity Log");
                // Every Unity log type other than Log, warnings included, is written as Error
                // here; BepInEx logs Unity warnings at Warning level.
                Application.logMessageReceived += (condition, stackTrace, type) =>
                    unity.Log(type == LogType.Log ? LogLevel.Info : LogLevel.Error, condition);
                listening = true;
            }
        }

        public static void Start()
        {
            PluginInfos.Clear();
            var log = Logger.CreateLogSource("BepInEx");
            string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                foreach (Type type in PluginTypes(file))
                {
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    // Each plug-in gets a GameObject of its own named after it, while BepInEx adds
                    // all plug-ins as components of one shared manager object.
                    var plugin = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                    // A second plug-in whose GUID is already listed is still created and replaces
                    // the earlier entry; BepInEx loads only one plug-in per GUID and skips the
                    // other.
                    PluginInfos[metadata.GUID] = plugin.Info;
                }
            }
            log.LogInfo("Chainloader startup complete");
        }

        private static IEnumerable<Type> PluginTypes(string file)
        {
            Type[] types;
            try
            {
                types = Load(file).GetTypes();
            }
            catch (ReflectionTypeLoadException partly)
            {
                types = partly.Types;
            }
            catch (BadImageFormatException)
            {
                yield break;
            }

            foreach (Type type in types)
            {
                if (type != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) &&
                    Attribute.IsDefined(type, typeof(BepInPlugin)))
                {
                    yield return type;
                }
            }
        }

        /// <summary>An assembly already loaded or known to the process by that name is used as it is.</summary>
        private static Assembly Load(string file)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded.GetName().Name == name.Name)
                {
                    return loaded;
                }
            }
            try
            {
                return Assembly.Load(name);
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(file);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels here, numbered 0 to 2, unlike BepInEx, whose LogLevel is a flags enum that
    /// also has Fatal, Message and Debug.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        private static string file;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Start(string path)
        {
            file = path;
            File.WriteAllText(file, "");
        }

        internal static void Write(string line)
        {
            if (file != null)
            {
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }
}
