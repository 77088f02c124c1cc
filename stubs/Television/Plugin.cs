/*
 * Stand-in for the Television mod, a plug-in the loader loads from the plug-ins folder. It lists
 * the video files in BepInEx/plugins/Television and measures each with TagLibSharp. The TV plays
 * them one after another on a loop that every player shares: the clock is the server time plus
 * the shared offset, and Play puts on the TV the video that the clock points at, and logs it.
 * It plays when the TV is switched on, and when asked to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Netcode;

namespace Television
{
    [BepInPlugin("television", "Television", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private static readonly string[] Extensions = { ".mp4", ".webm", ".mkv", ".mov", ".avi" };

        private static ManualLogSource log;
        // The tv command reads these, and writes the offset, through reflection.
#pragma warning disable CS0169, CS0649
        private static string[] videos = new string[0];
        private static double[] lengths;
        private static double offset;
        private static ConfigEntry<bool> channel;
        /// <summary>The host's playlist as a client received it; the host itself has none.</summary>
        private static List<ValueTuple<string, double>> hostSchedule;
#pragma warning restore CS0169, CS0649

        private bool tvWasOn;

        public sealed class Entry
        {
            public string Key { get; set; }

            public double Length { get; set; }
        }

        private void Awake()
        {
            log = Logger;
            channel = Config.Bind("General", "Channel", true, "Play the videos on one schedule that every player shares.");
            string folder = Path.Combine(Paths.PluginPath, "Television");
            var found = new List<string>();
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    if (Array.IndexOf(Extensions, Path.GetExtension(file).ToLowerInvariant()) >= 0)
                    {
                        found.Add(file);
                    }
                }
            }
            found.Sort(StringComparer.Ordinal);
            videos = found.ToArray();
            lengths = Array.ConvertAll(videos, Measure);
            log.LogInfo("Found " + videos.Length + " videos in " + folder);
        }

        private static double Measure(string file)
        {
            try
            {
                using (TagLib.File media = TagLib.File.Create(file))
                {
                    return media.Properties.Duration.TotalSeconds;
                }
            }
            catch (Exception exception)
            {
                log.LogWarning("Cannot play " + Path.GetFileName(file) + ": " + exception.Message);
                return 0d;
            }
        }

        /// <summary>The loop the TV plays: every video that has a length, in order.</summary>
        public static List<Entry> Schedule(TVScript tv)
        {
            var entries = new List<Entry>();
            for (int index = 0; index < videos.Length; index++)
            {
                if (lengths[index] > 0d)
                {
                    entries.Add(new Entry { Key = Path.GetFileName(videos[index]), Length = lengths[index] });
                }
            }
            return entries;
        }

        /// <summary>Puts on the TV the video that the shared clock points at.</summary>
        public static void Play(TVScript tv)
        {
            List<Entry> entries = Schedule(tv);
            if (entries.Count == 0 || !channel.Value)
            {
                return;
            }
            double loop = 0d;
            entries.ForEach(entry => loop += entry.Length);
            double clock = (NetworkManager.Singleton.ServerTime.Time + offset) % loop;
            foreach (Entry entry in entries)
            {
                if (clock < entry.Length)
                {
                    log.LogInfo("Playing " + entry.Key + " from " + clock.ToString("0.00") + "s");
                    return;
                }
                clock -= entry.Length;
            }
        }

        /// <summary>Sends the clock's offset to every player, so that they all play the same video.</summary>
        public static void SendStateToAll(bool toggle)
        {
            log.LogInfo("Sent the clock (offset " + offset.ToString("0.00") + "s) to every player");
        }

        private void Update()
        {
            TVScript tv = FindObjectOfType<TVScript>();
            bool on = tv != null && tv.tvOn;
            if (on && !tvWasOn)
            {
                Play(tv);
            }
            tvWasOn = on;
        }
    }
}
