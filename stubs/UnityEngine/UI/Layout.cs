// Stand-in for UI Toolkit's style resolution and layout, kept simple: every
// shown element gets a rectangle so picking and resolvedStyle work. Absolute
// elements sit by left/top/right/bottom/width/height within their parent;
// others stack down the parent (across for flex-direction: row), sized by
// width/height or by their text and children. Inline style beats the sheets.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    static class Layout
    {
        static int version;

        /// <summary>
        /// Text is measured here at a fixed 7 pixels per character and 18 pixels per line, whereas
        /// Unity measures the glyphs of the resolved font at its font size.
        /// </summary>
        const float LineHeight = 18, CharWidth = 7;

        internal static void Dirty() => version++;

        /// Names, classes, sheets or ancestors changed: the stylesheets are matched again for this subtree.
        internal static void Restyle(VisualElement e)
        {
            e.styled = false;
            for (int i = 0; i < e.childCount; i++) Restyle(e[i]);
            version++;
        }

        /// Places the tree holding `e`, unless nothing changed since it was last placed.
        internal static void Ensure(VisualElement e)
        {
            while (e.parent != null) e = e.parent;
            if (e.laidOut == version) return;
            // The root is laid out at the full screen size with scale 1, whereas a Unity panel
            // sizes and scales its root according to the PanelSettings scale mode and reference
            // resolution.
            Place(e, 0, 0, Screen.width, Screen.height);
            e.laidOut = version;
        }

        internal static VisualElement Pick(VisualElement e, Vector2 p)
        {
            if (Hidden(e)) return null;
            for (int i = e.childCount - 1; i >= 0; i--)
            {
                var hit = Pick(e[i], p);
                if (hit != null) return hit;
            }
            bool inside = p.x >= e.x && p.y >= e.y && p.x < e.x + e.w && p.y < e.y + e.h;
            return inside && e.pickingMode == PickingMode.Position ? e : null;
        }

        // ---- style values -------------------------------------------------

        enum P { Width, Height, Left, Top, Right, Bottom, MaxWidth }
        static readonly string[] Props = { "width", "height", "left", "top", "right", "bottom", "max-width" };

        // What the stylesheets say about the element, worked out again only when the tree, names or classes change.
        static VisualElement Styled(VisualElement e)
        {
            if (e.styled) return e;
            var rules = new List<(Rule rule, int sheet)>();
            var chain = new List<VisualElement>();
            for (var p = e; p != null; p = p.parent) chain.Add(p);
            int n = 0;
            // Outer sheets first, so nearer ones win ties; the panel's theme first of all.
            var theme = chain[chain.Count - 1].owner?.doc?.panelSettings?.themeStyleSheet;
            if (theme != null) Collect(theme, e, rules, n++);
            for (int k = chain.Count - 1; k >= 0; k--)
                foreach (var s in chain[k].sheets) Collect(s, e, rules, n++);
            rules.Sort((a, b) => a.rule.specificity != b.rule.specificity ? a.rule.specificity.CompareTo(b.rule.specificity)
                : a.sheet != b.sheet ? a.sheet.CompareTo(b.sheet) : a.rule.order.CompareTo(b.rule.order));
            var decls = new Dictionary<string, string>();
            foreach (var (rule, _) in rules)
                foreach (var kv in rule.decls) decls[kv.Key] = kv.Value;
            string Get(string prop) => decls.TryGetValue(prop, out var v) ? v : "";
            e.sheetNone = Get("display") == "none";
            e.sheetAbsolute = Get("position") == "absolute";
            e.sheetRow = Get("flex-direction").StartsWith("row");
            e.sheetWraps = Get("white-space") == "normal";
            for (int i = 0; i < Props.Length; i++)
            {
                var v = Get(Props[i]);
                bool pct = v.EndsWith("%");
                v = v.TrimEnd('%').Replace("px", "").Trim();
                e.sheetLengths[i] = float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f)
                    ? new Length(f, pct ? LengthUnit.Percent : LengthUnit.Pixel) : (Length?)null;
            }
            e.styled = true;
            return e;
        }

        static void Collect(StyleSheet s, VisualElement e, List<(Rule, int)> into, int n)
        {
            foreach (var r in s.rules) if (r.Matches(e)) into.Add((r, n));
        }

        static Length? Len(VisualElement e, StyleLength inline, P prop) => inline.IsSet ? inline.value : Styled(e).sheetLengths[(int)prop];

        static readonly StyleLength Unset = StyleKeyword.Null;

        internal static bool Hidden(VisualElement e)
        {
            var d = e.Inline.display;
            return d.IsSet ? d.value == DisplayStyle.None : Styled(e).sheetNone;
        }

        static bool Absolute(VisualElement e) => Styled(e).sheetAbsolute;

        static bool Row(VisualElement e)
        {
            var d = e.Inline.flexDirection;
            return d.IsSet ? d.value == FlexDirection.Row : Styled(e).sheetRow;
        }

        static bool Wraps(VisualElement e)
        {
            var d = e.Inline.whiteSpace;
            return d.IsSet ? d.value == WhiteSpace.Normal : Styled(e).sheetWraps;
        }

        // ---- sizes --------------------------------------------------------

        static float TextWidth(VisualElement e) =>
            e is Button b ? (b.text.Length > 0 ? b.text.Length * CharWidth + 16 : 0)
            : e is TextElement t ? t.text.Length * CharWidth
            : e is TextField ? 160 : 0;

        static float Width(VisualElement e, float pw, bool stretch)
        {
            float w;
            var width = Len(e, e.Inline.width, P.Width);
            var left = Len(e, Unset, P.Left);
            var right = Len(e, Unset, P.Right);
            if (width != null) w = width.Value.Of(pw);
            else if (Absolute(e) && left != null && right != null) w = pw - left.Value.Of(pw) - right.Value.Of(pw);
            else if (stretch) w = pw;
            else
            {
                w = TextWidth(e);
                float sum = 0, max = 0;
                for (int i = 0; i < e.childCount; i++)
                {
                    var c = e[i];
                    if (!InFlow(c)) continue;
                    float cw = Width(c, 0, false);
                    sum += cw; max = Mathf.Max(max, cw);
                }
                w = Mathf.Max(w, Row(e) ? sum : max);
            }
            var maxW = Len(e, e.Inline.maxWidth, P.MaxWidth);
            return maxW != null ? Mathf.Min(w, maxW.Value.Of(pw)) : w;
        }

        static float Height(VisualElement e, float w, float ph)
        {
            var height = Len(e, e.Inline.height, P.Height);
            if (height != null) return height.Value.Of(ph);
            var top = Len(e, e.Inline.top, P.Top);
            var bottom = Len(e, e.Inline.bottom, P.Bottom);
            if (Absolute(e) && top != null && bottom != null) return ph - top.Value.Of(ph) - bottom.Value.Of(ph);
            float own = 0;
            if (e is TextElement t)
            {
                int lines = Wraps(e) && w > 0 ? Mathf.Max(1, Mathf.CeilToInt(TextWidth(e) / w)) : 1;
                own = e is Button ? (t.text.Length > 0 ? 24 : 0) : lines * LineHeight;
            }
            else if (e is TextField) own = 22;
            float sum = 0, max = 0;
            bool row = Row(e);
            for (int i = 0; i < e.childCount; i++)
            {
                var c = e[i];
                if (!InFlow(c)) continue;
                float ch = Height(c, Width(c, w, !row), 0);
                sum += ch; max = Mathf.Max(max, ch);
            }
            return Mathf.Max(own, row ? max : sum);
        }

        static bool InFlow(VisualElement c) => !Hidden(c) && !Absolute(c);

        /// <summary>
        /// Margins, padding, borders, flex-grow, justify-content and align-items play no part in
        /// placement here, unlike Unity's flexbox layout. In-flow children simply stack from the
        /// parent's top-left corner.
        /// </summary>
        static void Place(VisualElement e, float x, float y, float w, float h)
        {
            e.x = x; e.y = y; e.w = w; e.h = h;
            bool row = Row(e);
            float cx = x, cy = y;
            for (int i = 0; i < e.childCount; i++)
            {
                var c = e[i];
                if (Hidden(c)) continue;
                bool abs = Absolute(c);
                float cw = Width(c, w, !row && !abs);
                float ch = Height(c, cw, h);
                var left = Len(c, c.Inline.left, P.Left);
                var top = Len(c, c.Inline.top, P.Top);
                var right = Len(c, Unset, P.Right);
                var bottom = Len(c, c.Inline.bottom, P.Bottom);
                float px, py;
                if (abs)
                {
                    px = left != null ? x + left.Value.Of(w) : right != null ? x + w - right.Value.Of(w) - cw : x;
                    py = top != null ? y + top.Value.Of(h) : bottom != null ? y + h - bottom.Value.Of(h) - ch : y;
                }
                else
                {
                    // Relative offsets shift the element without moving its neighbours.
                    px = cx + (left?.Of(w) ?? 0);
                    py = cy + (top?.Of(h) ?? 0);
                    if (row) cx += cw; else cy += ch;
                }
                Place(c, px, py, cw, ch);
            }
        }
    }
}
