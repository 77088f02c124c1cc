/*
 * Lists and plays Television videos through reflection on that mod's static members, and relays
 * play requests between players with a named Netcode message. Connect must run first: it fills the
 * reflected handles, and it registers the message handler only when a messaging manager exists.
 * Run goes through Answer, which rebuilds the schedule on each call, finds the video now playing,
 * numbers the videos by name, and then either prints the table or plays a match. A host plays
 * directly; a client sends the key to the host, but only after the host has answered an empty
 * probe message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace LinuxTerminal
{
    // Reads what the Television mod will play from its static fields, and
    // starts a video for every player by shifting its shared clock. On a
    // machine without Television there is simply no tv command.
    internal static class Tv
    {
        /// <summary>
        /// Stays false until Connect finds a compatible Television with the tv option on; until
        /// then, Run answers with the text in missing.
        /// </summary>
        internal static bool Available { get; private set; }

        private const string MessageName = "linuxterminal.tv";
        private const string PlayingColor = "#7CD992";
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        private static readonly string[] Headers = { "#", "Length", "Video" };

        /// <summary>
        /// Reflected handles into Television, all set together by FindTelevision; Available becomes
        /// true only when all eight resolve.
        /// </summary>
        private static FieldInfo files, lengths, clockOffset, channel, hostSchedule;
        private static MethodInfo makeSchedule, play, sendToAll;
        /// <summary>
        /// Client side: becomes true once the host has replied to a probe, showing that it handles
        /// this message.
        /// </summary>
        private static bool hostCanPlay;
        private static string missing;

        /// <summary>
        /// Resets both flags before trying, so a failed attempt never leaves the command marked
        /// available. Any exception disables the command and is logged.
        /// </summary>
        internal static void Connect()
        {
            Available = false;
            hostCanPlay = false;
            try
            {
                Available = Plugin.TvCommand.Value && FindTelevision();
                if (!Available) return;
                if (Messages != null) // Not during early startup, when there is no singleton yet.
                {
                    Messages.RegisterNamedMessageHandler(MessageName, Received);
                    FindOutIfHostCanPlay();
                }
            }
            catch (Exception exception)
            {
                Available = false;
                missing = "tv: something went wrong, see the log";
                Plugin.Log.LogError(exception);
            }
        }

        /// <summary>
        /// Scans the loaded BepInEx plugins for the Television type. A plugin that matches by name
        /// but lacks any of the eight members switches the message to the unsupported-version text,
        /// and the search goes on.
        /// </summary>
        private static bool FindTelevision()
        {
            missing = "tv: needs the Television mod by Alex Sample";
            foreach (var entry in Chainloader.PluginInfos.Values)
            {
                var type = entry.Instance == null ? null : entry.Instance.GetType();
                if (type == null || type.FullName != "Television.Plugin") continue;

                files = type.GetField("videos", AnyStatic);
                lengths = type.GetField("lengths", AnyStatic);
                clockOffset = type.GetField("offset", AnyStatic);
                channel = type.GetField("channel", AnyStatic);
                hostSchedule = type.GetField("hostSchedule", AnyStatic);
                makeSchedule = type.GetMethod("Schedule", AnyStatic);
                play = type.GetMethod("Play", AnyStatic);
                sendToAll = type.GetMethod("SendStateToAll", AnyStatic);

                if (files != null && lengths != null && clockOffset != null && channel != null &&
                    hostSchedule != null && makeSchedule != null && play != null && sendToAll != null)
                    return true;
                missing = "tv: this version of the Television mod is not supported";
            }
            return false;
        }

        // Asking whether the host has the mod happens whenever the command is
        // used too, not only when connecting.
        private static void FindOutIfHostCanPlay()
        {
            // Only a client that has not yet heard from the host sends the empty probe; any
            // exception is logged as a warning.
            try
            {
                if (!IsHost && !hostCanPlay)
                    Send(NetworkManager.ServerClientId, "");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(exception);
            }
        }

        private static CustomMessagingManager Messages
        {
            // The manager comes and goes with the session, and Connect can run
            // before there is one.
            get { return NetworkManager.Singleton == null ? null : NetworkManager.Singleton.CustomMessagingManager; }
        }

        /// <summary>
        /// Assumes a NetworkManager singleton exists.
        /// </summary>
        private static bool IsHost { get { return NetworkManager.Singleton.IsServer; } }

        /// <summary>
        /// The key is written as a full-width string into a buffer that starts at 64 bytes and may
        /// grow to 4096. ReliableSequenced keeps probes and play requests in the order they were
        /// sent.
        /// </summary>
        private static void Send(ulong to, string key)
        {
            using (var writer = new FastBufferWriter(64, Allocator.Temp, 4096))
            {
                writer.WriteValueSafe(key, false);
                Messages.SendNamedMessage(MessageName, to, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// On a client, any message counts as the host's reply. On the host, an empty key is a
        /// probe answered with an empty message, and any other key is played for everyone.
        /// </summary>
        private static void Received(ulong sender, FastBufferReader reader)
        {
            try
            {
                string key;
                reader.ReadValueSafe(out key, false);
                if (!IsHost)
                    hostCanPlay = true;
                else if (key.Length == 0) // Someone is asking whether we can answer.
                    Send(sender, "");
                else
                    PlayForEveryone(key);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError(exception);
            }
        }

        /// <summary>
        /// Reads the Value property of Television's channel setting; anything that is not a bool,
        /// including a missing value, counts as on.
        /// </summary>
        private static bool ChannelOn
        {
            get
            {
                var state = Property(channel.GetValue(null), "Value");
                return !(state is bool) || (bool)state;
            }
        }

        internal static string Run(string[] words, int columns)
        {
            if (!Available) return missing;
            try
            {
                return Answer(words, columns);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError(exception);
                return "tv: something went wrong, see the log";
            }
        }

        /// <summary>
        /// Refreshes the host probe on every use. The playing video is found before sorting,
        /// because FindLast relies on the schedule order of cumulative start times. Numbers are
        /// assigned after sorting, so they match the name order shown and the index Match uses.
        /// </summary>
        private static string Answer(string[] words, int columns)
        {
            FindOutIfHostCanPlay();
            var videos = (string[])files.GetValue(null);
            if (videos.Length == 0)
                return "tv: no videos found. Television comes without any, so install a video pack";

            var tv = FindTv();
            var all = Read(tv);
            // Read returns null while Television has not filled in its lengths yet, and an empty
            // list when nothing is playable.
            if (all == null) return "tv: still loading the videos, try again in a moment";
            if (all.Count == 0) return "tv: none of the videos can be played on this computer";

            Video playing = null;
            if (tv != null && tv.tvOn && ChannelOn)
            {
                var now = Clock(all);
                playing = all.FindLast(video => video.Start <= now);
            }

            all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            for (var number = 0; number < all.Count; number++)
                all[number].Number = number + 1;

            // 'tv play 3' and 'tv 3' mean the same; a bare 'tv' or 'tv list' prints the table.
            var first = words.Length > 1 && words[1] == "play" ? 2 : 1;
            var wanted = string.Join(" ", words, first, words.Length - first);
            if (wanted.Length == 0 || wanted == "list")
                return Draw(all, playing, columns) +
                    (tv == null
                        ? "There is no TV on the ship."
                        : "The TV is " + (tv.tvOn ? "on" : "off") + ". Type 'tv' and a number or name to play it for everyone.");

            var matches = Match(all, wanted);
            if (matches.Count == 0) return "tv: no video called '" + wanted + "'";
            if (matches.Count > 1) return Draw(matches, playing, columns) + "tv: which one?";
            return tv == null ? "tv: there is no TV on the ship" : Play(matches[0]);
        }

        private static string Play(Video video)
        {
            // Checked first, because with the channel off the shifted clock would not start
            // anything.
            if (!ChannelOn)
                return "tv: the host has to turn on Channel in Television's settings";

            // A client that has had no probe reply from the host refuses, rather than sending a
            // request nothing would handle.
            if (IsHost)
                PlayForEveryone(video.Key);
            else if (hostCanPlay)
                Send(NetworkManager.ServerClientId, video.Key);
            else
                return "tv: the host needs Linux Terminal 1.7.0 or newer too";
            return "Playing " + video.Name + ".";
        }

        // Run on the host: shifts the clock so the video starts now, sends the
        // state to everyone and turns the TV on if it is off.
        private static void PlayForEveryone(string key)
        {
            // Rebuilds the schedule on the host and ignores any key it does not have.
            var tv = FindTv();
            var all = tv == null || !ChannelOn ? null : Read(tv);
            var wanted = all == null ? null : all.Find(candidate => candidate.Key == key);
            if (wanted == null) return;

            var loop = LoopLength(all);
            // Moves the shared clock forward by the distance to the video's start, wrapped into
            // one loop, plus 0.05 s to land just inside it. With a 300 s loop, the clock at 200
            // and the video starting at 120: (−80 % 300 + 300) % 300 = 220. The offset grows by
            // 220.05, and the clock becomes 420.05 % 300 = 120.05.
            var seconds = ((wanted.Start - Clock(all)) % loop + loop) % loop + 0.05;
            clockOffset.SetValue(null, (double)clockOffset.GetValue(null) + seconds);
            // The new offset is broadcast before the TV is touched, so every player computes the
            // same clock.
            sendToAll.Invoke(null, new object[] { false });

            // A TV that is off is switched on through its interact trigger; a TV that is on is
            // told to play only if it was also on last frame.
            if (!tv.tvOn)
                TurnOn(tv);
            else if (tv.wasTvOnLastFrame)
                play.Invoke(null, new object[] { tv });
        }

        /// <summary>
        /// Finds the interact trigger whose persistent onInteract listeners target this TV and
        /// invokes it as the local player, just like pressing the TV's switch. Only persistent
        /// listeners are counted, not ones added at runtime.
        /// </summary>
        private static void TurnOn(TVScript tv)
        {
            foreach (var interact in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
            {
                var targets = interact.onInteract == null ? 0 : interact.onInteract.GetPersistentEventCount();
                for (var call = 0; call < targets; call++)
                    if (interact.onInteract.GetPersistentTarget(call) == tv)
                    {
                        interact.onInteract.Invoke(GameNetworkManager.Instance.localPlayerController);
                        return;
                    }
            }
        }

        private static TVScript FindTv()
        {
            return UnityEngine.Object.FindObjectOfType<TVScript>();
        }

        /// <summary>
        /// Builds the playlist from the host's schedule when Television has one. When there is no
        /// TV yet, it uses Television's own files that have a positive length, and otherwise its
        /// Schedule for this TV. Start times are then running sums, so lengths 60 and 90 give
        /// starts 0 and 60 and a 150-second loop.
        /// </summary>
        private static List<Video> Read(TVScript tv)
        {
            if (lengths.GetValue(null) == null) return null;

            var all = new List<Video>();
            var playlist = hostSchedule.GetValue(null) as List<ValueTuple<string, double>>;
            if (playlist != null)
                foreach (var entry in playlist)
                    all.Add(new Video(entry.Item1, entry.Item2));
            else if (tv == null)
            {
                // No TV yet: the plugin's own files, those with a length.
                var names = (string[])files.GetValue(null);
                var seconds = (double[])lengths.GetValue(null);
                for (var number = 0; number < names.Length; number++)
                    if (seconds[number] > 0) all.Add(new Video(Path.GetFileName(names[number]), seconds[number]));
            }
            else
                foreach (var entry in (System.Collections.IEnumerable)makeSchedule.Invoke(null, new object[] { tv }))
                {
                    string key = (string)Property(entry, "Key");
                    var length = (double)Property(entry, "Length");
                    all.Add(new Video(key, length));
                }

            var start = 0d;
            foreach (var video in all)
            {
                video.Start = start;
                start += video.Length;
            }
            return all;
        }

        /// <summary>
        /// The position in Television's loop: server time plus the shared offset, modulo the total
        /// length. The list must not be empty.
        /// </summary>
        private static double Clock(List<Video> videos)
        {
            return (NetworkManager.Singleton.ServerTime.Time + (double)clockOffset.GetValue(null)) % LoopLength(videos);
        }

        private static double LoopLength(List<Video> videos)
        {
            var last = videos[videos.Count - 1];
            return last.Start + last.Length;
        }

        private static object Property(object target, string name)
        {
            var property = target == null ? null : target.GetType().GetProperty(name);
            return property == null ? null : property.GetValue(target, null);
        }

        // For the terminal's word list: the names the command takes.
        internal static void AddNames(List<string> pool)
        {
            // 'list' is offered even when the videos cannot be read.
            pool.Add("list");
            try
            {
                var all = Read(FindTv());
                if (all != null)
                    all.ForEach(video => pool.Add(video.Name));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError(exception);
            }
        }

        /// <summary>
        /// A number in range picks by the sorted numbering. Otherwise an exact case-insensitive
        /// name wins, and failing that, every name containing the text matches. A number out of
        /// range falls through to name matching, so 'tv 99' can still hit a video with 99 in its
        /// name.
        /// </summary>
        private static List<Video> Match(List<Video> videos, string wanted)
        {
            int number;
            if (int.TryParse(wanted, out number) && number >= 1 && number <= videos.Count)
                return new List<Video> { videos[number - 1] };

            var exact = videos.Find(video => string.Equals(video.Name, wanted, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return new List<Video> { exact };
            return videos.FindAll(video => video.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string Draw(List<Video> videos, Video playing, int columns)
        {
            var numberWidth = Headers[0].Length;
            var durationWidth = Headers[1].Length;
            foreach (var video in videos)
            {
                numberWidth = Math.Max(numberWidth, Number(video, playing).Length);
                durationWidth = Math.Max(durationWidth, Duration(video.Length).Length);
            }
            // The name column gets whatever keeps a boxed table within columns: boxing costs ten
            // characters on top of the three widths, so 51 columns with widths 2 and 6 leave 33.
            // It never drops below 8; once that floor is hit, the table no longer fits and Table
            // draws the plain layout.
            var nameWidth = Math.Max(8, columns - numberWidth - durationWidth - 10);

            var rows = new List<Table.Row>();
            foreach (var video in videos)
            {
                var color = video == playing ? PlayingColor : null;
                rows.Add(new Table.Row
                {
                    Cells = new[] { Number(video, playing).PadLeft(numberWidth), Duration(video.Length).PadLeft(durationWidth),
                        Table.Clip(video.Name, nameWidth) },
                    Colors = new[] { color, color, color },
                });
            }
            var text = new System.Text.StringBuilder();
            Table.Draw(text, Headers, rows, columns);
            return text.ToString();
        }

        /// <summary>
        /// The playing video gets a leading star, which is why its number column can be one
        /// character wider.
        /// </summary>
        private static string Number(Video video, Video playing)
        {
            return (video == playing ? "*" : "") + video.Number;
        }

        /// <summary>
        /// Rounds to whole seconds and adds hours only from one hour up: 125 s gives 2:05, and 3725
        /// s gives 1:02:05.
        /// </summary>
        private static string Duration(double seconds)
        {
            var total = (int)Math.Round(seconds);
            var minutes = (total / 60 % 60).ToString();
            var rest = ":" + (total % 60).ToString("00");
            return total >= 3600 ? (total / 3600) + ":" + minutes.PadLeft(2, '0') + rest : minutes + rest;
        }

        /// <summary>
        /// One schedule entry. Key is what Television knows the video by. Name drops a 'game:'
        /// prefix, or else the folder and extension, then collapses runs of spaces, so 'game:My
        /// Clip' becomes 'My Clip'.
        /// </summary>
        private sealed class Video
        {
            internal readonly string Key, Name;
            internal readonly double Length;
            /// <summary>
            /// Start and Number are filled in later by Read and Answer.
            /// </summary>
            internal double Start;
            internal int Number;

            internal Video(string key, double length)
            {
                Key = key;
                Length = length;
                var name = key.StartsWith("game:", StringComparison.Ordinal)
                    ? key.Substring(5) : Path.GetFileNameWithoutExtension(key);
                Name = string.Join(" ", name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }
}
