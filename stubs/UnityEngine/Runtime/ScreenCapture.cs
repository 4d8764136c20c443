// Stand-in for UnityEngine.ScreenCapture, written from the View's one call (App's -fluxwar-shot).
// Nothing is rendered, so the "screenshot" is the screen as text: the UI elements shown, then what
// stands in the world and where the main camera shows it. Positions are screen pixels from the
// bottom-left corner, as the mouse takes them, so an input file can point at them.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string path)
        {
            var s = new StringBuilder();
            s.AppendLine(F($"FluxWar screen {Screen.width}x{Screen.height} at {Time.unscaledTime:0.00}s (stand-in: the screen as text; 'at X,Y' is the middle, in pixels from the bottom-left as the mouse takes them)"));
            s.AppendLine("== UI ==");
            foreach (var root in Panels.Roots()) Element(s, root, 0);
            s.AppendLine("== World ==");
            var cam = Camera.main;
            foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                Thing(s, go, cam, 0);
                // Direct children are the things in the world (a model's parts lie deeper).
                foreach (var child in go.transform.children)
                    if (child.gameObject.activeInHierarchy) Thing(s, child.gameObject, cam, 1);
            }
            s.AppendLine("== Sound ==");
            foreach (var a in Object.FindObjectsByType<AudioSource>())
                if (a.enabled && a.isPlaying) s.AppendLine(F($"{a.clip.name} volume {a.volume:0.00} pan {a.panStereo:0.00}{(a.loop ? " loop" : "")}"));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, s.ToString());
        }

        static void Element(StringBuilder s, VisualElement e, int depth)
        {
            // display: none (inline or from the sheet) or a faded-out opacity hides it and all below it
            if (Layout.Hidden(e) || e.resolvedStyle.opacity <= 0) return;
            var r = e.worldBound;
            s.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) s.Append(" #").Append(e.name);
            foreach (var c in e.GetClasses()) s.Append(" .").Append(c);
            var text = e is TextElement t ? t.text : e is TextField f ? f.value : null;
            if (!string.IsNullOrEmpty(text)) s.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            if (e.style.backgroundImage.texture != null) s.Append(" [image]");
            if (!e.enabledInHierarchy) s.Append(" (disabled)");
            if (r.width > 0 && r.height > 0)
                s.Append(F($" at {r.x + r.width / 2:0},{Screen.height - r.y - r.height / 2:0} {r.width:0}x{r.height:0}"));
            s.AppendLine();
            for (int i = 0; i < e.childCount; i++) Element(s, e[i], depth + 1);
        }

        static void Thing(StringBuilder s, GameObject go, Camera cam, int depth)
        {
            var p = go.transform.position;
            s.Append(' ', depth * 2).Append(go.name).Append(F($" ({p.x:0.0}, {p.y:0.0}, {p.z:0.0})"));
            // On screen where its drawn middle is (the point to click), if anything of it is drawn.
            var meshes = go.GetComponentsInChildren<MeshRenderer>();
            var mid = p;
            if (meshes.Length > 0)
            {
                var b = meshes[0].bounds;
                foreach (var r in meshes) b.Encapsulate(r.bounds);
                mid = b.center;
            }
            if (cam != null && go.GetComponentsInChildren<Renderer>().Length > 0)
            {
                var v = cam.WorldToScreenPoint(mid);
                if (v.z > 0 && v.x >= 0 && v.y >= 0 && v.x < Screen.width && v.y < Screen.height)
                    s.Append(F($" on screen at {v.x:0},{v.y:0}"));
            }
            var ps = go.GetComponent<ParticleSystem>();
            if (ps != null) s.Append(" particles ").Append(ps.particleCount);
            s.AppendLine();
        }

        static string F(FormattableString f) => f.ToString(CultureInfo.InvariantCulture);
    }
}
