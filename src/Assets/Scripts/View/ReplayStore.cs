using System;
using System.Collections.Generic;
using System.IO;
using FluxWar.Sim;
using UnityEngine;

namespace FluxWar.View {
  // Where replays live on disk. The list quietly skips anything that won't load.
  public static class ReplayStore {
    const int Keep = 30;          // newest games kept; the rest are pruned
    const string Ext = ".fwreplay";

    public static string Folder => Path.Combine(Application.persistentDataPath, "Replays");
    /// <summary>
    /// The same stamp NetSession uses, so replays and online games share one notion of build.
    /// </summary>
    public static string Build => Application.isEditor
      ? "editor"
      : Application.version;

    public sealed class Entry {
      public string Path;
      public Replay Replay;
      // A replay from another build is listed, not played.
      public bool Playable => Replay.Build == Build;
    }

    // Saving never gets in the player's way: trouble goes to the log, not the screen, because a finished
    // match already happened and deserves the end panel regardless.
    public static string Save(Replay r) {
      try {
        Directory.CreateDirectory(Folder);
        // Set before Save serialises, so the time is stored in the file.
        r.SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Zero-padded UTC names sort by time. Two saves in the same second share a name, and the
        // later one replaces the earlier.
        string path = Path.Combine(Folder, DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss") + Ext);
        File.WriteAllBytes(path, r.Save());
        // Pruning happens after the write, so the new file counts toward Keep.
        Prune();
        return path;
      } catch (Exception e) {
        Debug.LogWarning("FLUXWAR couldn't save replay: " + e.Message);
        return null;
      }
    }

    public static List<Entry> List() {
      var all = new List<Entry>();
      if (!Directory.Exists(Folder)) return all;
      var files = Directory.GetFiles(Folder, "*" + Ext);
      // Ordinal order of these names is chronological order.
      Array.Sort(files, StringComparer.Ordinal);
      Array.Reverse(files);                          // newest first; the name is the timestamp
      foreach (var path in files) {
        try {
          all.Add(new Entry { Path = path, Replay = Replay.Load(File.ReadAllBytes(path)) });
        } catch (Exception) {
          // Truncated, renamed, or from a build this one can't read. It stays on disk for that build.
        }
      }
      return all;
    }

    // Keep the most recent N so the folder can't grow without limit.
    static void Prune() {
      var files = Directory.GetFiles(Folder, "*" + Ext);
      if (files.Length <= Keep) return;
      Array.Sort(files, StringComparer.Ordinal);     // oldest name first
      // Deletes the oldest excess, e.g. 33 files with Keep 30 removes the first 3.
      for (int i = 0; i < files.Length - Keep; i++) File.Delete(files[i]);
    }

    // One line per entry: who vs who, the map, the length, and the verdict.
    public static string Describe(Replay r) {
      var s = r.Start;
      // Sorted by alliance, so the sides always appear in the same order.
      var by = new SortedDictionary<int, List<string>>();
      for (int i = 0; i < s.Players; i++) {
        int a = s.AllianceOf(i);
        if (!by.ContainsKey(a)) by[a] = new List<string>();
        by[a].Add(GameSession.Label(s, i));
      }
      var sides = new List<string>();
      foreach (var kv in by) sides.Add(string.Join(" + ", kv.Value));
      // Whole seconds. Minutes are not folded into hours, e.g. 3725 seconds shows as 62:05.
      int secs = r.Ticks / Game.Hz;
      // A negative Winner means no result was recorded.
      string verdict = r.Winner < 0 ? "unfinished"
        : r.Winner == s.AllianceOf(r.PlayerTeam) ? "Victory" : "Defeat";
      return $"{string.Join(" vs ", sides)} · {MapSpec.Name(s.Map.Layout)} · {secs / 60}:{secs % 60:00} · {verdict}";
    }

    public static string When(Replay r) {
      var local = DateTimeOffset.FromUnixTimeSeconds(r.SavedAt).ToLocalTime();
      return local.ToString("MMM d, h:mm tt");
    }
  }
}
