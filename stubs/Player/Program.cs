// Stand-in for Unity's player executable, written for the View: boots the game's scripts in the
// stand-in engine loop (UnityEngine.StandIn), frame after frame paced to real time, until the game
// quits. The command line goes through untouched: App reads its -fluxwar-… flags from
// Environment.GetCommandLineArgs(). `-player-input FILE` feeds the mouse and keyboard from timed lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FluxWar.Player
{
    static class Program
    {
        static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "-player-input");
            var script = at >= 0 ? Script.Load(args[at + 1]) : new Script();
            StandIn.Start(typeof(FluxWar.View.App).Assembly);
            var clock = Stopwatch.StartNew();
            for (int frame = 1; ; frame++)
            {
                script.Feed(frame * StandIn.FrameTime);
                if (!StandIn.Frame()) return 0;
                // As a real player: wait for the frame's due time, never when behind.
                var wait = TimeSpan.FromSeconds(frame * StandIn.FrameTime) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
        }
    }

    /// <summary>Timed device actions, one a line: "SECONDS ACTION ARGS" on the game's frame clock.
    /// move X Y | down B | up B (B: left, right, middle) | scroll Y | keydown K | keyup K |
    /// hold K SECONDS | click TEXT or click "TEXT" N | type FIELD TEXT. '#' starts a comment.</summary>
    sealed class Script
    {
        readonly List<(float at, string verb, string rest, int line)> steps = new List<(float, string, string, int)>();
        int next;

        public static Script Load(string path)
        {
            var s = new Script();
            var lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                    throw new FormatException($"{path}:{i + 1}: expected \"SECONDS ACTION ARGS\": {line}");
                s.steps.Add((t, parts[1], parts.Length > 2 ? parts[2] : "", i + 1));
            }
            s.steps.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.line.CompareTo(b.line));
            return s;
        }

        /// <summary>Applies every step due by the frame about to run (its clock reads `now`).</summary>
        public void Feed(float now)
        {
            while (next < steps.Count && steps[next].at <= now + 1e-4f)
            {
                var (t, verb, rest, line) = steps[next++];
                try { Do(t, verb, rest); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.Error.WriteLine($"player-input line {line}: {e.Message}");
                }
            }
        }

        void Do(float t, string verb, string rest)
        {
            var a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "move": Mouse.current.Move(Num(a[0]), Num(a[1])); break;
                case "down": Mouse.current.Press(Button(a[0])); break;
                case "up": Mouse.current.Release(Button(a[0])); break;
                case "scroll": Mouse.current.Scroll(Num(a[0])); break;
                case "keydown": Keyboard.current.Press(KeyOf(a[0])); break;
                case "keyup": Keyboard.current.Release(KeyOf(a[0])); break;
                case "hold":
                    Keyboard.current.Press(KeyOf(a[0]));
                    Later(t + Num(a[1]), "keyup", a[0]);
                    break;
                case "click":
                    var (text, nth) = Quoted(rest);
                    if (!InputSystem.ClickText(text, nth)) Console.Error.WriteLine($"player-input: nothing shown reads \"{text}\" (#{nth})");
                    break;
                case "type":
                    var field = a[0];
                    var value = rest.Length > field.Length ? rest.Substring(field.Length + 1) : "";
                    if (!InputSystem.TypeText(field, value)) Console.Error.WriteLine($"player-input: no text field named {field}");
                    break;
                default: throw new FormatException("unknown action " + verb);
            }
        }

        // A step made by another (hold's release), kept in time order.
        void Later(float at, string verb, string rest)
        {
            int i = next;
            while (i < steps.Count && steps[i].at <= at) i++;
            steps.Insert(i, (at, verb, rest, 0));
        }

        // click Start | click "Remove" 1 (the second one shown)
        static (string, int) Quoted(string rest)
        {
            if (!rest.StartsWith("\"")) return (rest, 0);
            int end = rest.IndexOf('"', 1);
            if (end < 0) throw new FormatException("unclosed quote");
            var tail = rest.Substring(end + 1).Trim();
            return (rest.Substring(1, end - 1), tail.Length > 0 ? int.Parse(tail, CultureInfo.InvariantCulture) : 0);
        }

        static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static int Button(string s) => s == "left" ? 0 : s == "right" ? 1 : s == "middle" ? 2 : throw new FormatException("mouse button left, right or middle: " + s);
        static Key KeyOf(string s) => (Key)Enum.Parse(typeof(Key), s, true);
    }
}
