/*
 * Drives the built game through the shared harness: Boot starts a run, Click, Tap and the mouse
 * helpers act on it, StandIn.Run advances frames, and Screen returns a text dump whose lines are
 * matched, such as Button .menu-btn "Sound on". Each test instance gets its own data folder and a
 * fixed random seed, both set before Boot, and Dispose clears the seed and ends the run. A single
 * mouse helper and camera projection turn world points into clicks, so picks and orders can be
 * checked against simulation positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluxWar.Sim;
using FluxWar.View;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static FluxWar.Tests.Harness;

namespace FluxWar.Tests
{
    /// <summary>The start screen, factions, room and a match, and the player's input file: clicks on shown text, typing,
    /// mouse and keys; the thumbnail framing and the effects' freed meshes and materials.</summary>
    [Collection("View")]
    public class ViewTests : IDisposable
    {
        /// <summary>
        /// "N" formatting gives 32 hex digits with no dashes, so every instance gets its own
        /// folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "fluxwar-view-" + Guid.NewGuid().ToString("N"));

        public ViewTests()
        {
            // Set before Boot so the run it starts reads its saved data from this folder and uses
            // a repeatable seed.
            Environment.SetEnvironmentVariable("FLUXWAR_PERSISTENT_DATA_PATH", dir);
            Environment.SetEnvironmentVariable("FLUXWAR_RANDOM_SEED", "7");
            Mouse.current.Move(960, 540); // mid-screen: at an edge the camera would pan
            Boot();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FLUXWAR_RANDOM_SEED", null);
            End(dir);
        }

        /// <summary>
        /// Each of move, press and release gets its own frame, so the game sees the pointer arrive
        /// before the button goes down and then comes up.
        /// </summary>
        static void MouseClick(Vector3 at, int button)
        {
            Mouse.current.Move(at.x, at.y);
            StandIn.Run(1);
            Mouse.current.Press(button);
            StandIn.Run(1);
            Mouse.current.Release(button);
            StandIn.Run(1);
        }

        /// <summary>
        /// Single throws unless exactly one Controls exists.
        /// </summary>
        static Controls Controls => UnityEngine.Object.FindObjectsByType<Controls>().Single();

        /// <summary>
        /// The result is in pixels, with z holding the depth from the camera.
        /// </summary>
        static Vector3 OnScreen(Vector3 world) => Camera.main.WorldToScreenPoint(world);

        [Fact]
        public void StartScreen_ShowsCardsAndTheNameSticks()
        {
            var s = Screen();
            foreach (var text in new[] { "\"Worldwide\"", "\"Play the computer\"", "\"Host online\"", "\"Join online\"",
                "\"Replays\"", "\"The factions\"", $"\"Version {Application.version} · fluxwar.example\"", "TextField #name-field" })
                Assert.Contains(text, s);

            // 27 characters are typed. After a fresh Boot the stored name reads back as its first
            // 20 characters, which shows it was both saved and cut.
            Assert.True(InputSystem.TypeText("name-field", "Ada Lovelace the Programmer"));
            Boot(); // a new run of the game
            Assert.Contains("TextField #name-field \"Ada Lovelace the Pro\"", Screen()); // cut to maxLength 20
        }

        [Fact]
        public void Factions_ShowNameTaglineAndTraits()
        {
            Click("The factions");
            var s = Screen();
            foreach (var f in Defs.FactionList)
            {
                Assert.Contains($"\"{f.Name}\"", s);
                Assert.Contains($"\"{f.Tagline}\"", s);
                foreach (var t in f.Traits) Assert.Contains($"\"• {t}\"", s);
            }
            Click("Back");
            Assert.Contains("\"Play the computer\"", Screen());
        }

        [Fact]
        public void Room_EditsSeatsRefusesOneTeamAndStarts()
        {
            // Counts the dump lines that carry the seat-row class.
            int Seats() => Screen().Split('\n').Count(l => l.Contains(".seat-row"));
            NewRoom(1);
            Assert.Equal(2, Seats());
            Assert.Contains("#map-preview [image]", Screen());
            // Picks the second layout by its shown name; the .on class marks the chosen option.
            Click(MapSpec.Name(MapSpec.Layouts[1]));
            Assert.Contains($".on \"{MapSpec.Name(MapSpec.Layouts[1])}\"", Screen());
            Click("Rich");
            Assert.Contains(".on \"Rich\"", Screen());

            Click("+ Computer player");
            Assert.Equal(3, Seats());
            Click("Remove", 1);
            Assert.Equal(2, Seats());
            // Clicking the level button moves Medium on to Hard.
            Click("Medium");
            Assert.Contains(".level \"Hard\"", Screen());
            Click("Random", 2); // the computer's faction: the map's Random comes first, then yours
            Assert.Contains($".seat-faction \"{Defs.FactionList[0].Name}\"", Screen());

            Click("Everyone for themselves");
            Assert.Contains("\"2 players, everyone for themselves.\"", Screen());
            // With this team setup Start is shown disabled, and clicking it still creates no
            // GameSession.
            Click("Team 2");
            Assert.Contains("\"Start\" (disabled)", Screen());
            Click("Start");
            Assert.Empty(UnityEngine.Object.FindObjectsByType<GameSession>());

            Click("+ Computer player");
            Click("People vs computers");
            // The added computer makes two computers against one person.
            Assert.Contains("\"1 vs 2: teammates share what they see and can't hurt each other.\"", Screen());
            Click("Start");
            var session = Session;
            int tick = session.Game.Tick;
            StandIn.Run(30);
            // Over 30 frames the tick must rise by at least 14.
            Assert.True(session.Game.Tick >= tick + 14, "the match steps at 30 a second");
            Assert.Equal(MapSpec.Layouts[1], session.Game.Terrain.Spec.Layout);
            var view = UnityEngine.Object.FindObjectsByType<WorldView>().Single();
            Assert.True(view.TerrainCollider != null && view.TerrainMesh.vertices.Length > 1000, "WorldView built the terrain");
        }

        [Fact]
        public void GroundClick_LandsWhereTheTerrainIs()
        {
            var session = StartMatch();
            var cmdr = session.Game.Commanders[0];
            Assert.Contains($".sel-name \"{cmdr.Def.Name}\"", Screen()); // the commander starts selected
            var g = session.Game.Terrain;
            // A point 12 units across and 6 along from the commander, raised to the terrain height
            // there; GroundAt must map its screen position back to within half a unit.
            float x = cmdr.Pos.X.ToFloat() + 12, z = cmdr.Pos.Z.ToFloat() + 6;
            var ground = new Vector3(x, g.HeightAt(Fix.F(x), Fix.F(z)).ToFloat(), z);
            var hit = Controls.GroundAt(OnScreen(ground));
            Assert.True(hit.HasValue);
            Assert.True(Vector3.Distance(hit.Value, ground) < 0.5f, $"ground {ground} picked at {hit}");

            // Button 1 is the right button, which orders a move, and the order must land within
            // half a unit of the point.
            MouseClick(OnScreen(ground), 1); // right-click: move there
            StandIn.Run(3);
            var order = cmdr.Orders[0];
            Assert.Equal(OrderType.Move, order.Type);
            Assert.True(Mathf.Abs(order.X.ToFloat() - x) < 0.5f && Mathf.Abs(order.Z.ToFloat() - z) < 0.5f);
        }

        [Fact]
        public void Match_SelectBuildMenuSurrenderAndWatchReplay()
        {
            var session = StartMatch();
            var game = session.Game;
            var cmdr = game.Commanders[0];
            // A click on an empty spot clears the selection.
            MouseClick(new Vector3(1500, 900, 0), 0);
            Assert.Contains("Nothing selected", Screen());
            // Aims one unit above the commander's drawn position.
            MouseClick(OnScreen(UnityEngine.Object.FindObjectsByType<WorldView>().Single().RenderPos(cmdr) + Vector3.up), 0);
            Assert.Equal(new[] { cmdr }, Controls.Selected);

            // The card's hotkey, then a click on the nearest deposit: a build order for the commander.
            var ext = cmdr.Def.BuildOptions.Select(Defs.Get).First(d => d.NeedsDeposit);
            // The deposit nearest to the commander, by straight-line distance on the ground plane.
            var dep = game.Terrain.Deposits.OrderBy(d => Fix.Hypot(d.X - cmdr.Pos.X, d.Z - cmdr.Pos.Z).ToFloat()).First();
            // The card's Hotkey string is parsed as the name of a Key member; a name that isn't
            // one throws.
            Tap((Key)Enum.Parse(typeof(Key), ext.Hotkey));
            MouseClick(OnScreen(WorldView.V(dep)), 0);
            StandIn.Run(8); // the panel shows it within 0.1 s
            Assert.Contains(cmdr.Orders, o => o.Type == OrderType.Build && o.DefId == ext.Id);
            Assert.Contains($".status \"Building {ext.Name}\"", Screen());

            Tap(Key.Escape);
            Assert.True(session.Paused);
            Assert.Contains(".menu-title \"Paused\"", Screen());
            Click("Sound off");
            // With sound off, the round button's label changes to ×.
            Assert.Contains("Button .round-btn \"×\"", Screen());
            Click("Resume");
            Assert.False(session.Paused);

            session.FastForward(21); // long enough to be kept as a replay
            Tap(Key.Escape);
            Click("Surrender");
            Click("Surrender"); // the confirmation
            StandIn.Run(5);
            var s = Screen();
            Assert.Contains("#end-title \"Defeat\"", s);
            Assert.Contains("\"Units made\"", s);
            Click("Watch replay");
            StandIn.Run(3);
            Assert.True(Session.Watching);
            Assert.Contains("\"Pause\"", Screen());
        }

        [Fact]
        public void Thumbnail_FramesTheModelAtAbout89Percent()
        {
            Thumbnails.Get("brute", 5); // no other test draws it, so the camera stays where it drew this one
            var cam = UnityEngine.Object.FindObjectsByType<Camera>().Single(c => c.gameObject.name == "ThumbnailCamera");
            var model = Models.Build("brute", 5).Root;
            model.transform.position = new Vector3(0, -3000, 0);
            model.transform.rotation = Quaternion.Euler(0f, 200f, 0f);
            var parts = model.GetComponentsInChildren<Renderer>();
            // The union of every renderer's bounds is the box the framing is measured on.
            var b = parts[0].bounds;
            foreach (var r in parts) b.Encapsulate(r.bounds);
            float most = 0;
            // Each bit of i picks a side of one axis: (i & 1) * 2 - 1, (i & 2) - 1 and (i & 4) / 2
            // - 1 each give -1 or +1. For example, i = 5 gives the corner (+1, -1, +1).
            for (int i = 0; i < 8; i++)
            {
                var vp = cam.WorldToViewportPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                // The viewport runs 0 to 1, so doubling the distance from 0.5 gives the fraction
                // of the half-frame in use. Taking the largest over all eight corners and both
                // axes has to give 0.85 to 0.93.
                most = Mathf.Max(most, Mathf.Abs(vp.x - 0.5f) * 2, Mathf.Abs(vp.y - 0.5f) * 2);
            }
            Assert.InRange(most, 0.85f, 0.93f);
        }

        [Fact]
        public void Effects_FreeTheirMeshAndMaterialWhenTheyGo()
        {
            var session = StartMatch();
            var fx = UnityEngine.Object.FindObjectsByType<Fx>().Single();
            var blast = new GameEvent { Type = FluxWar.Sim.EventType.Explosion, Pos = session.Game.Commanders[0].Pos, Size = Fix.F(2) };
            // Returns the last renderer found whose object has that name.
            MeshRenderer Made(string name) => UnityEngine.Object.FindObjectsByType<MeshRenderer>().Last(r => r.gameObject.name == name);
            fx.Handle(blast);
            // Unity objects compare false once destroyed, which the asserts below rely on.
            var (first, ring) = (Made("scorch"), Made("shockwave").sharedMaterial);
            var firstMesh = first.gameObject.GetComponent<MeshFilter>().sharedMesh;
            for (int i = 0; i < 80; i++) fx.Handle(blast); // the 81st scorch mark pushes out the first
            var last = Made("scorch");
            var lastMesh = last.gameObject.GetComponent<MeshFilter>().sharedMesh;
            // After 60 frames the shockwave is gone, and the first scorch mark, pushed out by the
            // 81st, has been destroyed along with its mesh and material.
            StandIn.Run(60);
            Assert.False(ring, "a shockwave's material outlives it");
            Assert.False(firstMesh || first.sharedMaterial, "a scorch mark pushed out keeps its mesh or material");
            Assert.True(lastMesh && last.sharedMaterial);
            session.Paused = true; // the world need not step while the marks fade
            // 45 × 60 frames gives the remaining mark time to fade away completely.
            StandIn.Run(45 * 60);
            Assert.False(lastMesh || last.sharedMaterial, "a faded scorch mark keeps its mesh or material");
        }

        [Fact]
        public void Defeat_YoureOutThenKeepWatchingOrLeave()
        {
            StartMatch(2); // three sides: the others play on
            Tap(Key.Escape);
            Click("Surrender");
            Click("Surrender");
            StandIn.Run(5);
            Assert.Contains("\"You're out\"", Screen());
            // A side beaten while others still play stays in the match as a spectator.
            Assert.True(Session.Spectating);
            Click("Keep watching");
            var s = Screen();
            Assert.Contains("\"WATCHING\"", s);
            Assert.Contains("\"Everything\"", s);
            Click("Stats");
            StandIn.Run(3);
            Assert.Contains("So far: ", Screen());
            Click("Leave");
            StandIn.Run(3);
            Assert.Contains("\"Play the computer\"", Screen());
        }

        [Fact]
        public void Player_RunsTheGameFromItsCommandLineWithInput()
        {
            // The README's example: the built player, the game's own flags, an input file, a screen dump.
            Directory.CreateDirectory(dir);
            var input = Path.Combine(dir, "input.txt");
            var shot = Path.Combine(dir, "shot.txt");
            // Each line is a time in seconds followed by an action; the last line names a text
            // field that doesn't exist, so the player logs the miss instead of typing.
            File.WriteAllLines(input, new[] { "0.5 hold Escape 0.05", "1.0 click Sound off", "1.2 type nothing-named-so x" });
            // Starts the built player with its own flags: a quick match setup, the input file, and
            // a screen dump written to shot after 1.5 seconds.
            var seen = Finish(StartPlayer(new Dictionary<string, string> { ["FLUXWAR_PERSISTENT_DATA_PATH"] = dir },
                "-fluxwar-start", "iron", "lattice", "easy", "-player-input", input, "-fluxwar-shot", shot, "1.5"));
            Assert.Contains("FLUXWAR shot " + shot, seen);
            Assert.Contains("player-input: no text field named nothing-named-so", seen);
            // The dump shows the state after the input ran: paused by Escape, with sound turned
            // off so the button offers Sound on.
            var s = File.ReadAllText(shot);
            Assert.Contains(".menu-title \"Paused\"", s);
            Assert.Contains("Button .menu-btn \"Sound on\"", s);
            Assert.Contains("architect (", s);
        }
    }
}
