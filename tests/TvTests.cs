/*
 * The tv job with the Television plug-in loaded and short videos in its folder, then how a
 * video is matched, lengths, the shared clock, the client's path, and what is said when
 * Television, its videos or the TV are missing.
 */
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LinuxTerminal.Tests
{
    public class TvTests
    {
        /// <summary>
        /// Test videos as file name to length in seconds. Together they run 3725 + 125 + 65 = 3915
        /// seconds, the loop the clock test wraps on, and the listing shows 3725 as 1:02:05.
        /// </summary>
        private static readonly Dictionary<string, int> Videos = new Dictionary<string, int>
        {
            ["Credits Roll.mp4"] = 3725,
            ["Ship Safety.mp4"] = 125,
            ["Ship Tour.mp4"] = 65,
        };

        /// <summary>
        /// Starts a session with the Television plug-in loaded and the given videos, falling back
        /// to Videos, and opens it so commands can be entered at once.
        /// </summary>
        private static Session WithTelevision(Dictionary<string, int> videos = null) =>
            Session.Start(videos: videos ?? Videos, plugins: typeof(Television.Plugin)).Open();

        /// <summary>
        /// Reads the scene's TV, so it is only usable while a TVScript object exists.
        /// </summary>
        private static bool TvOn => Object.FindObjectOfType<TVScript>().tvOn;

        [Fact]
        public void TvListsPlaysForEveryoneAndStarsThePlayingOne()
        {
            var session = WithTelevision();
            session.Enter("tv");
            Assert.Contains("| 1 | 1:02:05 | Credits Roll |\n| 2 |    2:05 | Ship Safety  |\n| 3 |    1:05 | Ship Tour    |\n", session.Screen);
            Assert.Contains("The TV is off.", session.Screen);

            session.Enter("tv 2");
            Assert.EndsWith("$ tv 2\nPlaying Ship Safety.\nalice@ship:~$ ", session.Screen);
            Assert.True(TvOn);
            // One frame passes before listing, so the star is checked only after playback has
            // taken effect.
            session.Frames(1).Enter("tv");
            Assert.Contains("| *2 |    2:05 | Ship Safety  |", session.Screen);
            // Lower-case "ship tour" still selects "Ship Tour", so name matching ignores case.
            session.Enter("tv play ship tour");
            Assert.EndsWith("Playing Ship Tour.\nalice@ship:~$ ", session.Screen);
            // The log names the file with its extension and the position playback starts from.
            Assert.Contains("Playing Ship Safety.mp4 from 0.0", session.Log);
            Assert.Contains("Playing Ship Tour.mp4 from 0.0", session.Log);
        }

        [Fact]
        public void PlayingMovesTheSharedClockToTheVideosStart()
        {
            var session = WithTelevision();
            session.Enter("tv 2");

            // The shared clock is Time.time plus a private static offset, wrapped by the total
            // length. Playing video 2 must put it just past 3725, the end of Credits Roll, where
            // Ship Safety begins.
            double offset = (double)typeof(Television.Plugin).GetField("offset", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.InRange((Time.time + offset) % (3725 + 125 + 65), 3725.05, 3725.07);
        }

        [Fact]
        public void VideosAreMatchedByNumberThenWholeNameThenAnyPart()
        {
            // Numbering here follows the names: Top 99 is 1, Tour is 2 and Tour Extended is 3.
            // "tour" names one video exactly, so that beats the longer name containing it. With
            // only three videos "99" is no number, so it matches part of "Top 99".
            var session = WithTelevision(new Dictionary<string, int> { ["Tour.mp4"] = 60, ["Tour Extended.mp4"] = 90, ["Top 99.mp4"] = 30 });
            session.Enter("tv tour");
            Assert.EndsWith("Playing Tour.\nalice@ship:~$ ", session.Screen);
            session.Enter("tv 99");
            Assert.EndsWith("Playing Top 99.\nalice@ship:~$ ", session.Screen);
            session.Enter("tv 3");
            Assert.EndsWith("Playing Tour Extended.\nalice@ship:~$ ", session.Screen);
            session.Enter("tv tou");
            // "tou" is part of two names, so both are listed, with the star still on 3, and the
            // user is asked to choose.
            Assert.Contains("|  2 |   1:00 | Tour          |\n| *3 |   1:30 | Tour Extended |\n+----+--------+---------------+\ntv: which one?\n", session.Screen);
            session.Enter("tv xyz");
            Assert.EndsWith("tv: no video called 'xyz'\nalice@ship:~$ ", session.Screen);

            // Tab offers "list" plus every video name in lower case.
            session.Type("tv ").Press(KeyCode.Tab);
            Assert.EndsWith("alice@ship:~$ tv \nlist           top 99         tour\ntour extended\nalice@ship:~$ tv ", session.Screen);
        }

        [Fact]
        public void LengthsShowHoursOnlyFromAnHour()
        {
            // Seconds round to whole seconds, so 59.6 shows as 1:00, and hours appear only from
            // 3600 up.
            Assert.Equal("2:05", Session.Call(typeof(Tv), "Duration", 125.0));
            Assert.Equal("1:00", Session.Call(typeof(Tv), "Duration", 59.6));
            Assert.Equal("1:02:05", Session.Call(typeof(Tv), "Duration", 3725.0));
        }

        [Fact]
        public void AClientAsksTheHostOnlyOnceTheHostHasAnswered()
        {
            var session = WithTelevision();
            // As a client, a play request sent before the host has replied gets the version
            // notice.
            NetworkManager.Singleton.IsServer = false;
            Tv.Connect();
            Assert.Equal("tv: the host needs Linux Terminal 1.7.0 or newer too", Tv.Run(new[] { "tv", "1" }, 60));

            // After a frame the host has answered, so the request now goes out as a named message
            // carrying the file name.
            session.Frames(1);
            var sent = new List<string>();
            NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler("linuxterminal.tv", (sender, reader) =>
            {
                reader.ReadValueSafe(out string key);
                sent.Add(key);
            });
            Assert.Equal("Playing Credits Roll.", Tv.Run(new[] { "tv", "1" }, 60));
            session.Frames(1);
            Assert.Contains("Credits Roll.mp4", sent);
            // The client's own TV is not switched on locally.
            Assert.False(TvOn);
        }

        [Fact]
        public void TvSaysWhatIsMissing()
        {
            // Each case below covers one thing that can be missing: the plug-in, its videos or the
            // TV.
            var without = Session.Start().Open().Enter("tv");
            Assert.EndsWith("tv: needs the Television mod by Alex Sample\nalice@ship:~$ ", without.Screen);

            var empty = WithTelevision(new Dictionary<string, int>()).Enter("tv");
            Assert.EndsWith("tv: no videos found. Television comes without any, so install a video pack\nalice@ship:~$ ", empty.Screen);

            var session = WithTelevision();
            Object.Destroy(Object.FindObjectOfType<TVScript>().gameObject);
            session.Enter("tv").Enter("tv 1");
            Assert.Contains("There is no TV on the ship.\n", session.Screen);
            Assert.EndsWith("tv: there is no TV on the ship\nalice@ship:~$ ", session.Screen);
        }
    }
}
