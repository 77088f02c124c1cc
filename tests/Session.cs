/*
 * Test helper: one game process as the example runs it. Start lays out a fresh game folder with
 * the mod (and any other plug-ins) in BepInEx/plugins, an optional config file, history and videos, has the loader
 * load them, sets up the ship and runs its first frame. Keys go to the terminal's input field as
 * the example sends them, Escape and Tab to the game's quit action too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LinuxTerminal;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinuxTerminal.Tests
{
    internal sealed class Session
    {
        internal string Root;
        internal Terminal Terminal;
        internal PlayerControllerB Player;
        internal StartOfRound Round;

        internal static Session Start(string config = "", string history = "", string player = "Alice",
            Dictionary<string, int> videos = null, params Type[] plugins)
        {
            // One process loads the mod once per test: the earlier load's patches and history go.
            Engine.Reset();
            new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
            ((List<string>)typeof(CommandHistory).GetField("Entries", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();

            var session = new Session { Root = Path.Combine(Path.GetTempPath(), "linuxterminal-" + Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(Path.Combine(session.Root, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(session.Root, "BepInEx", "plugins", "Television"));
            foreach (Type plugin in new List<Type>(plugins) { typeof(Plugin) })
            {
                File.Copy(plugin.Assembly.Location, Path.Combine(session.Root, "BepInEx", "plugins", Path.GetFileName(plugin.Assembly.Location)));
            }
            if (config.Length > 0)
            {
                File.WriteAllText(session.ConfigFile, config);
            }
            if (history.Length > 0)
            {
                File.WriteAllText(session.HistoryFile, history);
            }
            foreach (var video in videos ?? new Dictionary<string, int>())
            {
                WriteVideo(Path.Combine(session.Root, "BepInEx", "plugins", "Television", video.Key), video.Value);
            }

            Chainloader.Initialize(session.Root);
            Chainloader.Start();
            Ship.Build(player);
            session.Terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            session.Player = GameNetworkManager.Instance.localPlayerController;
            session.Round = StartOfRound.Instance;
            session.Frames(3);
            return session;
        }

        internal string ConfigFile => Path.Combine(Root, "BepInEx", "config", "linuxterminal.cfg");

        internal string HistoryFile => Path.Combine(Root, "BepInEx", "config", "LinuxTerminal.history.txt");

        internal string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));

        /// <summary>The screen's text without its rich-text tags.</summary>
        internal string Screen => Regex.Replace(Terminal.screenText.text, "<[^<>]+>", "");

        /// <summary>What is typed after the prompt.</summary>
        internal string Line => Terminal.screenText.text.Substring(Terminal.screenText.text.Length - Terminal.textAdded);

        internal Session Frames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Engine.Frame();
            }
            return this;
        }

        internal Session Seconds(float seconds) => Frames((int)Math.Ceiling(seconds * 60f));

        internal Session Open()
        {
            Terminal.BeginUsingTerminal();
            return Frames(2);
        }

        internal Session Type(string text)
        {
            foreach (char character in text)
            {
                Terminal.screenText.ProcessEvent(new UnityEngine.Event { character = character });
            }
            return Frames(1);
        }

        internal Session Press(KeyCode key, bool control = false, bool alt = false)
        {
            Terminal.screenText.ProcessEvent(new UnityEngine.Event { keyCode = key, control = control, alt = alt });
            if (key == KeyCode.Escape || key == KeyCode.Tab)
            {
                Terminal.PressESC(new InputAction.CallbackContext(new KeyControl(key == KeyCode.Tab ? Key.Tab : Key.Escape), null));
            }
            return Frames(1);
        }

        internal Session Enter(string command) => Type(command).Press(KeyCode.Return);

        /// <summary>The smallest MP4 that gives a length: a file type box, and a movie header in a movie box.</summary>
        private static void WriteVideo(string path, int seconds)
        {
            byte[] header = new byte[100];
            BigEndian(1000).CopyTo(header, 12);
            BigEndian(seconds * 1000).CopyTo(header, 16);
            BigEndian(0x10000).CopyTo(header, 20);
            var file = new List<byte>(Box("ftyp", System.Text.Encoding.ASCII.GetBytes("isom"), BigEndian(512), System.Text.Encoding.ASCII.GetBytes("isom")));
            file.AddRange(Box("moov", Box("mvhd", header)));
            File.WriteAllBytes(path, file.ToArray());
        }

        private static byte[] Box(string type, params byte[][] parts)
        {
            var box = new List<byte>();
            foreach (byte[] part in parts)
            {
                box.AddRange(part);
            }
            box.InsertRange(0, System.Text.Encoding.ASCII.GetBytes(type));
            box.InsertRange(0, BigEndian(box.Count + 4));
            return box.ToArray();
        }

        private static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

        /// <summary>Calls a member the mod keeps to itself.</summary>
        internal static object Call(Type type, string method, params object[] arguments) =>
            type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, arguments);
    }
}
