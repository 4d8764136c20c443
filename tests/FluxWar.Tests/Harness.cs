using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FluxWar.View;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace FluxWar.Tests
{
    /// <summary>What ViewTests and JobTests share: App booted in the stand-in loop (one per process, hence
    /// their one "View" collection), driven as a person would, read from the screen dump; the built player.</summary>
    static class Harness
    {
        public static void Boot()
        {
            StandIn.Start(typeof(App).Assembly);
            // A few frames so the start screen is up before the first click.
            StandIn.Run(3);
        }

        public static string Screen()
        {
            var path = Path.GetTempFileName();
            try
            {
                ScreenCapture.CaptureScreenshot(path);
                return File.ReadAllText(path);
            }
            finally { File.Delete(path); }
        }

        public static void Click(string text, int nth = 0)
        {
            Assert.True(InputSystem.ClickText(text, nth), "nothing shown reads " + text);
            // Two frames for the UI to react to the click.
            StandIn.Run(2);
        }

        public static void Tap(Key k)
        {
            // Press and release fall in separate frames, so the key registers as one tap.
            Keyboard.current.Press(k);
            StandIn.Run(1);
            Keyboard.current.Release(k);
            StandIn.Run(1);
        }

        /// <summary>
        /// Null with no session; SingleOrDefault throws if two exist.
        /// </summary>
        public static GameSession Session => UnityEngine.Object.FindObjectsByType<GameSession>().SingleOrDefault();

        // From the start screen: the room (kept from the last game in this process) cut down to you and the computers.
        public static void NewRoom(int computers)
        {
            Click("Play the computer");
            while (InputSystem.ClickText("Remove")) StandIn.Run(2);
            for (int i = 0; i < computers; i++) Click("+ Computer player");
        }

        public static GameSession StartMatch(int computers = 1)
        {
            NewRoom(computers);
            Click("Everyone for themselves");
            Click("Start");
            StandIn.Run(3);
            return Session;
        }

        // Quits the game (nothing of it runs on into the next test) and removes the test's files.
        public static void End(string dir)
        {
            StandIn.Start();
            // DirectoryNotFoundException derives from IOException, so a folder already gone is
            // ignored too.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // The built stand-in player with these flags; its environment is ours plus the given settings.
        public static Process StartPlayer(Dictionary<string, string> env, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            // These entries override same-named inherited ones.
            foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        // Its output and errors once it has quit; a loaded machine gets ample time. The pipes are read
        // off the test's thread, so waiting on them can't deadlock.
        public static string Finish(Process p)
        {
            // Both reads start before the wait, so neither pipe can fill up and block the child.
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            bool ended = p.WaitForExit(120000);
            // Killed with its children on timeout, so no player outlives the test.
            if (!ended) p.Kill(true);
            Assert.True(ended, "the player ends when the game quits");
            return output.Result + errors.Result;
        }
    }
}
