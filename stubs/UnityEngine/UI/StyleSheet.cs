// Stand-in for UI Toolkit's StyleSheet/ThemeStyleSheet (read from USS/TSS text)
// and for UnityEngine.Resources, written from UiRoot.cs and Sfx.cs. The reader
// keeps rules by type, #name and .class, with descendant and child selectors;
// rules with pseudo-states (:hover) and @-rules (the theme's @import) are skipped.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        internal readonly List<Rule> rules = new List<Rule>();

        internal static T Parse<T>(string text, string name) where T : StyleSheet
        {
            var sheet = CreateInstance<T>();
            sheet.name = name;
            text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
            int i = 0, order = 0;
            while (i < text.Length)
            {
                int open = text.IndexOf('{', i);
                int semi = text.IndexOf(';', i);
                if (open < 0) break;
                var head = text.Substring(i, open - i).Trim();
                if (head.StartsWith("@") && semi >= 0 && semi < open) { i = semi + 1; continue; } // @import …;
                int close = text.IndexOf('}', open);
                if (close < 0) break;
                var decls = new Dictionary<string, string>();
                foreach (var d in text.Substring(open + 1, close - open - 1).Split(';'))
                {
                    int colon = d.IndexOf(':');
                    if (colon > 0) decls[d.Substring(0, colon).Trim().ToLowerInvariant()] = d.Substring(colon + 1).Trim().ToLowerInvariant();
                }
                if (!head.StartsWith("@"))
                    foreach (var sel in head.Split(','))
                    {
                        var rule = Rule.Read(sel, decls, order++);
                        if (rule != null) sheet.rules.Add(rule);
                    }
                i = close + 1;
            }
            return sheet;
        }
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    sealed class Rule
    {
        // One compound selector per step, outermost first; child[k] says step k+1 must be k's direct child.
        readonly List<(string type, string id, List<string> classes)> steps = new List<(string, string, List<string>)>();
        readonly List<bool> child = new List<bool>();
        internal Dictionary<string, string> decls;
        internal int specificity, order;

        internal static Rule Read(string selector, Dictionary<string, string> decls, int order)
        {
            var rule = new Rule { decls = decls, order = order };
            bool nextChild = false;
            foreach (var token in selector.Replace(">", " > ").Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (token == ">") { nextChild = true; continue; }
                if (token.Contains(":")) return null; // a pseudo-state never holds for the stand-in
                string type = null, id = null;
                var classes = new List<string>();
                foreach (Match m in Regex.Matches(token, @"([.#]?)([\w-]+|\*)"))
                {
                    var v = m.Groups[2].Value;
                    if (m.Groups[1].Value == ".") { classes.Add(v); rule.specificity += 10; }
                    else if (m.Groups[1].Value == "#") { id = v; rule.specificity += 100; }
                    else if (v != "*") { type = v; rule.specificity += 1; }
                }
                if (rule.steps.Count > 0) rule.child.Add(nextChild);
                rule.steps.Add((type, id, classes));
                nextChild = false;
            }
            return rule.steps.Count > 0 ? rule : null;
        }

        internal bool Matches(VisualElement e) => Matches(e, steps.Count - 1);

        bool Matches(VisualElement e, int k)
        {
            if (!Step(e, k)) return false;
            if (k == 0) return true;
            if (child[k - 1]) return e.parent != null && Matches(e.parent, k - 1);
            for (var p = e.parent; p != null; p = p.parent)
                if (Matches(p, k - 1)) return true;
            return false;
        }

        bool Step(VisualElement e, int k)
        {
            var (type, id, classes) = steps[k];
            if (type != null && e.GetType().Name != type) return false;
            if (id != null && e.name != id) return false;
            foreach (var c in classes) if (!e.ClassListContains(c)) return false;
            return true;
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.UIElements;

    /// Assets under Application.dataPath/Resources: .uss as StyleSheet, .tss as ThemeStyleSheet.
    /// Nothing else is shipped, so anything else loads as null (or an empty array).
    public static class Resources
    {
        static string Folder => Path.Combine(Application.dataPath, "Resources");

        /// <summary>
        /// Each call parses the file again and returns a new object, whereas Unity returns the same
        /// loaded asset for repeated loads of one path.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            var full = Path.Combine(Folder, path);
            foreach (var ext in new[] { ".uss", ".tss" })
                if (File.Exists(full + ext) && Read(full + ext) is T t) return t;
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            var dir = Path.Combine(Folder, path);
            if (!Directory.Exists(dir)) return found.ToArray();
            var files = Directory.GetFiles(dir);
            System.Array.Sort(files, System.StringComparer.Ordinal);
            foreach (var f in files)
                if (Read(f) is T t) found.Add(t);
            return found.ToArray();
        }

        static Object Read(string file)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            switch (Path.GetExtension(file))
            {
                case ".uss": return StyleSheet.Parse<StyleSheet>(File.ReadAllText(file), name);
                case ".tss": return StyleSheet.Parse<ThemeStyleSheet>(File.ReadAllText(file), name);
                default: return null;
            }
        }
    }
}
