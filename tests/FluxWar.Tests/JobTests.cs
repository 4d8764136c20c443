/*
 * Runs whole jobs through the App: a match saved and watched back, replays from another build, two
 * players meeting online in lockstep, a refused join code, the updater against a local HTTP site,
 * setup from the command line, and the room packet codec. The constructor points the persistent
 * data path into a fresh temp folder. Dispose clears the lobby variable and ends the game, so
 * nothing carries over to the next test in the shared View collection. In-process tests click
 * shown text and read the screen dump; the others start the built player as a child process and
 * read its output and dumped screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FluxWar.Sim;
using FluxWar.View;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static FluxWar.Tests.Harness;

namespace FluxWar.Tests
{
    /// <summary>Replays, online play, the updater and the command line, through App in the stand-in loop (clicks on
    /// shown text) or the built player run with flags, read from the screen dump.</summary>
    [Collection("View")]
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a folder of its own.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "fluxwar-jobs-" + Guid.NewGuid().ToString("N"));

        public JobTests() => Environment.SetEnvironmentVariable("FLUXWAR_PERSISTENT_DATA_PATH", Path.Combine(dir, "me"));

        public void Dispose()
        {
            // Some tests set this for the whole process, so it is reset here.
            Environment.SetEnvironmentVariable("FLUXWAR_LOBBY_DIR", null);
            End(dir);
        }

        // The HUD refreshes every 0.1 s.
        static void See(string text)
        {
            // Runs eight frames before reading the dump, relying on them to span a refresh.
            StandIn.Run(8);
            Assert.Contains(text, Screen());
        }

        // Frames at the wall clock's pace (another process plays along) until done, or fail after the time given.
        static void Until(Func<bool> done, double seconds, string what)
        {
            var clock = Stopwatch.StartNew();
            // Polls between frames, sleeping 15 ms so the other process gets wall time. The Assert
            // ends the wait with the description once time runs out.
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "waited in vain for " + what);
                StandIn.Frame();
                Thread.Sleep(15);
            }
        }

        [Fact]
        public void FinishedMatchIsSavedListedAndWatched()
        {
            Boot();
            // The name is typed before the match so that the replay title carries it.
            Assert.True(InputSystem.TypeText("name-field", "Tess"));
            var s = StartMatch();
            var cmdr = s.Game.Commanders[0];
            // A real move gives the replay something to reproduce. FastForward(25) brings the
            // clock to the 0:25 the list then shows.
            s.Submit(new Command { Type = CommandType.Move, Units = new[] { cmdr.Id }, X = cmdr.Pos.X + Fix.F(12), Z = cmdr.Pos.Z });
            StandIn.Run(4);
            s.FastForward(25);
            Tap(Key.Escape);
            Click("Exit to main menu");
            StandIn.Run(3);

            Click("Replays");
            var list = Screen();
            // A regex is used because the faction and map words vary. A match left early is listed
            // as unfinished.
            Assert.Matches("\"Tess \\(\\w+\\) vs \\w+ \\(Medium AI\\) · \\w+ · 0:25 · unfinished\"", list);
            Click("Watch");
            See("\"REPLAY\"");
            Click("Pause");
            See("Button .level \"Play\"");
            Click("Play");
            Click("Tess");
            See("Button .level .on \"Tess\"");
            Click("Stats");
            See("#live-stats");
            Click("Restart");
            See("\"0:00 / 0:25\"");
            Click("16×");
            // At 16×, 120 frames play out the rest. Matched being false would mean the replay's
            // states drifted from the recorded match.
            StandIn.Run(120);
            Assert.True(Session.Playback.Finished);
            Assert.True(Session.Playback.Matched, "the replay drifted from the match");
            See("\"0:25 / 0:25\"");
            Click("Exit");
            See("\"Worldwide\"");
        }

        [Fact]
        public void ReplayFromAnotherBuildIsListedNotPlayable()
        {
            var room = new Room();
            room.Seats.Add(new Room.Seat { Name = "Old", Faction = "iron" });
            room.AddComputer(Difficulty.Easy).Faction = "lattice";
            // 900 ticks is listed as 0:30, which fits 30 ticks per second. The build string
            // differs from the running one, so the replay is listed but can't be watched.
            var old = new Replay { Build = "0.9.0", Start = room.ToStart(5, n => 0), Ticks = 900 };
            Directory.CreateDirectory(ReplayStore.Folder);
            File.WriteAllBytes(Path.Combine(ReplayStore.Folder, "2020-01-01_00-00-00.fwreplay"), old.Save());
            // A copy cut to 40 bytes can't be read, so it is not listed at all: only one
            // replay-row appears.
            File.WriteAllBytes(Path.Combine(ReplayStore.Folder, "2020-01-02_00-00-00.fwreplay"), old.Save().Take(40).ToArray());
            Boot();
            Click("Replays");
            var screen = Screen();
            Assert.Contains("\"Old (Ironworks) vs Lattice (Easy AI) · Desert · 0:30 · unfinished\"", screen);
            Assert.Contains("\"from another version\"", screen);
            Assert.DoesNotContain("\"Watch\"", screen);
            Assert.Single(Regex.Matches(screen, "replay-row"));
        }

        [Fact]
        public void TwoPlayersMeetOnlineAndPlayInLockstep()
        {
            var lobby = Path.Combine(dir, "lobby");
            Environment.SetEnvironmentVariable("FLUXWAR_LOBBY_DIR", lobby);
            string code = Path.Combine(dir, "code"), log = Path.Combine(dir, "host.log");
            // The host is a separate player process with its own data folder, sharing the lobby
            // folder. It writes its join code to a file, autostarts at two seats, plays by AI, and
            // logs lockstep lines to the host log.
            var host = StartPlayer(new Dictionary<string, string> { ["FLUXWAR_LOBBY_DIR"] = lobby, ["FLUXWAR_PERSISTENT_DATA_PATH"] = Path.Combine(dir, "host") },
                "-fluxwar-profile", "host", "-fluxwar-name", "Hosty", "-fluxwar-host", "iron", "-fluxwar-codefile", code,
                "-fluxwar-autostart", "2", "-fluxwar-autoplay", "-fluxwar-mplog", log, "-fluxwar-quit-after", "20");
            try
            {
                Boot();
                InputSystem.TypeText("name-field", "Guesty");
                // The code file appearing shows that the host's room is open.
                Until(() => File.Exists(code), 60, "the host's room");
                Click("Join online");
                Until(() => Screen().Contains("\"Hosty's game · 1 joined · "), 30, "the listing");
                // nth 1 clicks the second text that reads Join.
                Click("Join", 1);
                Until(() => Screen().Contains("\"Guesty (you)\""), 30, "the room");
                Click("Random");   // our own faction: the host's seat shows Ironworks
                // Waits until both sides have compared 20 turns of checksums, then requires no
                // desync.
                Until(() => Session != null && Session.Lockstep.ChecksumsCompared >= 20, 60, "20 compared turns");
                Assert.Null(Session.Lockstep.Desync);
                // In online play F8 must leave the reveal off.
                Tap(Key.F8); // the debug reveal would show the others' armies
                Assert.False(UnityEngine.Object.FindObjectsByType<WorldView>().Single().RevealAll);
                Assert.NotEmpty(Session.Game.Commanders[0].Orders);   // the host's autoplay AI, through the lockstep
                Assert.Equal(new[] { "iron", "iron" }, Session.Start.Factions);
                Assert.Equal(new[] { "Hosty", "Guesty" }, Session.Start.Names);
                Tap(Key.Escape);
                Click("Leave game (the computer plays on for you)");
                StandIn.Run(3);
                Assert.Contains("\"Worldwide\"", Screen());
                Finish(host);
                // The host played on with the computer in our seat: its ticks went on, with no wait and no desync.
                var last = File.ReadAllLines(log).Where(l => l.Contains("tick=")).TakeLast(2).ToArray();
                Assert.Equal(2, last.Length);
                Assert.Contains("desync=none", last[1]);
                Assert.Contains("waiting=0.0", last[1]);
                int Tick(string l) => int.Parse(Regex.Match(l, "tick=(\\d+)").Groups[1].Value);
                Assert.True(Tick(last[1]) > Tick(last[0]) + 30, string.Join("\n", last));
            }
            finally
            {
                // Kills the host if a failed assert left it running.
                if (!host.HasExited) host.Kill(true);
            }
        }

        [Fact]
        public void UnknownJoinCodeIsRefused()
        {
            Environment.SetEnvironmentVariable("FLUXWAR_LOBBY_DIR", Path.Combine(dir, "lobby"));
            Boot();
            Click("Join online");
            Assert.True(InputSystem.TypeText("code-field", "zzz999"));
            Click("Join");
            Until(() => Screen().Contains("\"Couldn't join: no open game has the code \"ZZZ999\"\""), 30, "the refusal");
        }

        // A site on this machine serving a manifest and a zip; the player checks it at start.
        string Update(string version, bool goodHash = true)
        {
            // Builds a one-file zip in memory and hashes it with SHA-256. For a bad hash, every
            // occurrence of the first hex character is replaced, so the hash can never match.
            var zip = new MemoryStream();
            using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(z.CreateEntry("Worldwide/Worldwide.exe").Open()))
                w.Write("the new build");
            var bytes = zip.ToArray();
            var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (!goodHash) sha = sha.Replace(sha[0], sha[0] == 'a' ? 'b' : 'a');
            // The manifest gives the version plus the zip's url, size and hash under the windows
            // entry.
            var manifest = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"notes\":\"n\",\"files\":{{\"windows\":{{\"url\":\"w.zip\",\"bytes\":{bytes.Length},\"sha256\":\"{sha}\"}}}}}}");

            // Listening on port 0 gets a free port from the OS. It is closed again so that
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var site = new HttpListener();
            site.Prefixes.Add($"http://{IPAddress.Loopback}:{port}/");
            site.Start();
            // Serves the manifest at /v.json and the zip at any other path. When the listener is
            // disposed at the end of this method, GetContext throws and the thread exits.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = site.GetContext();
                        var body = c.Request.Url.AbsolutePath == "/v.json" ? manifest : bytes;
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }   // the listener closed
            }) { IsBackground = true }.Start();

            var shot = Path.Combine(dir, "shot.txt");
            // The platform variable has the player take the windows entry from the manifest.
            var p = StartPlayer(new Dictionary<string, string>
            {
                ["FLUXWAR_PLATFORM"] = "WindowsPlayer", ["FLUXWAR_CACHE_PATH"] = Path.Combine(dir, "cache"),
                ["FLUXWAR_PERSISTENT_DATA_PATH"] = Path.Combine(dir, "upd"),
            }, "-fluxwar-update-url", $"http://{IPAddress.Loopback}:{port}/v.json", "-fluxwar-shot", shot, "4");   // ample time for the site
            var log = Finish(p);
            // The output and the dumped screen are joined so that callers can search both
            // together.
            return log + File.ReadAllText(shot);
        }

        [Fact]
        public void NewerVersionIsDownloadedCheckedUnpackedAndItsInstallStopsWithoutCmd()
        {
            if (OperatingSystem.IsWindows()) return; // it would run the install
            // The same version reads as up to date. A newer one is downloaded, checked, unpacked
            // into the cache, and its install stops without cmd.exe, warning that a manual
            // download is possible.
            Assert.Contains("Label .muted \"Up to date (version 1.0.0)\"", Update("1.0.0"));
            var seen = Update("1.1.0");
            Assert.Contains("FLUXWAR update: Ready Version 1.1.0 is ready", seen);
            Assert.True(File.Exists(Path.Combine(dir, "cache", "update", "new", "Worldwide", "Worldwide.exe")));
            Assert.Matches("Label .warn \"Couldn't update automatically \\(.*cmd\\.exe.*\\). You can download version 1.1.0", seen);
        }

        [Fact]
        public void UpdateWithTheWrongHashIsRefused()
        {
            var seen = Update("1.1.0", false);
            Assert.Contains("Label .warn \"Couldn't update automatically (the download doesn't match what the site published).", seen);
            // Once the hash mismatches, the update never reaches Ready.
            Assert.DoesNotContain("Ready", seen);
        }

        [Fact]
        public void CommandLineSetsUpTheMatch()
        {
            var shot = Path.Combine(dir, "shot.txt");
            // Four seats with teams 0011 split two against two, and a fast-forward of 5 makes the
            // clock read 0:05.
            var log = Finish(StartPlayer(new Dictionary<string, string> { ["FLUXWAR_PERSISTENT_DATA_PATH"] = Path.Combine(dir, "cli") },
                "-fluxwar-name", "Zed", "-fluxwar-map", "mesa", "rich", "-fluxwar-start", "lattice", "iron", "hard", "-fluxwar-ai", "3",
                "-fluxwar-teams", "0011", "-fluxwar-ff", "5", "-fluxwar-livestats", "-fluxwar-shot", shot, "0.5"));
            Assert.Contains("FLUXWAR shot " + shot, log);
            var screen = File.ReadAllText(shot);
            Assert.Contains("\"Zed (Lattice) — you\"", screen);
            Assert.Equal(4, Regex.Matches(screen, "players-name").Count);
            Assert.Contains("\"Ironworks (Hard AI)\"", screen);
            Assert.Contains("\"Team 2\"", screen);
            Assert.Contains("\"0:05\"", screen);
            Assert.Contains("#live-stats", screen);
            var prefs = File.ReadAllText(Path.Combine(dir, "cli", "PlayerPrefs.json"));
            // The saved prefs store mesa as 3 and rich as 2.
            Assert.Contains("\"flux-war-map\": 3", prefs);
            Assert.Contains("\"flux-war-ore\": 2", prefs);
        }

        [Fact]
        public void RoomPacketRoundTripsAndIsDispatchedAsALobby()
        {
            var room = new Room { Map = new MapSpec { Layout = MapLayout.Spine, Richness = Richness.Rich } };
            room.Seats.Add(new Room.Seat { Name = "Ann", Faction = "iron", Team = 1 });
            room.AddComputer(Difficulty.Hard).Faction = "lattice";
            // Encode(1) records seat 1 as the receiver, and Decode returns it as you. Codec.Kind
            // must classify the bytes as a lobby packet.
            var bytes = room.Encode(1);
            Assert.Equal(PacketType.Lobby, Codec.Kind(bytes));
            var back = Room.Decode(bytes, out int you);
            Assert.Equal(1, you);
            Assert.Equal((MapLayout.Spine, Richness.Rich), (back.Map.Layout, back.Map.Richness));
            // Compares the seats field by field as tuples, in order.
            Assert.Equal(room.Seats.Select(s => (s.Name, s.Faction, s.Team, s.Ai, s.Level)), back.Seats.Select(s => (s.Name, s.Faction, s.Team, s.Ai, s.Level)));
        }
    }
}
