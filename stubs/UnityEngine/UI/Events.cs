// Stand-in for UI Toolkit's events (pointer events, ChangeEvent, TrickleDown),
// written from the View's callbacks (Hud.cs, App.cs). The stand-in's Input
// System raises them from the mouse; Events.Click is the player's "click the
// element that shows this text".
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEvent>(TEvent evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public abstract class EventBase
    {
        internal bool stopped;
        public void StopPropagation() => stopped = true;
    }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T newValue { get; internal set; }
    }

    public abstract class PointerEventBase : EventBase
    {
        public int button { get; internal set; }        // 0 left, 1 right, 2 middle; -1 for none
        public int pressedButtons { get; internal set; } // bit 0 left, 1 right, 2 middle
        public bool altKey { get; internal set; }
        public bool shiftKey { get; internal set; }
        /// Relative to the element whose callback runs.
        public Vector3 localPosition { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerEnterEvent : PointerEventBase { }
    public sealed class PointerLeaveEvent : PointerEventBase { }

    static class Events
    {
        static readonly List<VisualElement> hover = new List<VisualElement>();
        static Button pressed;

        // Trickles from the root down to the target (TrickleDown callbacks),
        // then bubbles back up; StopPropagation ends it after the current element.
        internal static void Send(VisualElement target, EventBase e, Vector2 at)
        {
            var path = new List<VisualElement>();
            for (var p = target; p != null; p = p.parent) path.Add(p);
            for (int i = path.Count - 1; i >= 0 && !e.stopped; i--) Invoke(path[i], e, at, true);
            for (int i = 0; i < path.Count && !e.stopped; i++) Invoke(path[i], e, at, false);
        }

        static void Invoke(VisualElement el, EventBase e, Vector2 at, bool? trickle)
        {
            if (!el.enabledInHierarchy) return; // disabled elements receive nothing
            if (e is PointerEventBase pe)
            {
                Layout.Ensure(el);
                pe.localPosition = new Vector3(at.x - el.x, at.y - el.y, 0);
            }
            foreach (var (type, call, tr) in el.callbacks.ToArray())
                if (type == e.GetType() && (trickle == null || tr == trickle)) call(e);
            // A button takes the left press as its own, and fires on release.
            if (trickle == false && el is Button b && e is PointerDownEvent d && d.button == 0)
            {
                pressed = b;
                e.stopped = true;
            }
        }

        static T Make<T>(int button, int buttons, bool alt, bool shift) where T : PointerEventBase, new()
            => new T { button = button, pressedButtons = buttons, altKey = alt, shiftKey = shift };

        /// The pointer moved to (or stayed at) `at`: enter/leave as the element under it changes, then move.
        internal static void Move(Vector2 at, int buttons, bool alt, bool shift, bool moved)
        {
            var now = new List<VisualElement>();
            for (var p = Panels.Pick(at); p != null; p = p.parent) now.Add(p);
            foreach (var old in hover.ToArray())
                if (!now.Contains(old)) Invoke(old, Make<PointerLeaveEvent>(-1, buttons, alt, shift), at, null);
            foreach (var el in now)
                if (!hover.Contains(el)) Invoke(el, Make<PointerEnterEvent>(-1, buttons, alt, shift), at, null);
            hover.Clear();
            hover.AddRange(now);
            if (moved && now.Count > 0) Send(now[0], Make<PointerMoveEvent>(-1, buttons, alt, shift), at);
        }

        internal static void Down(Vector2 at, int button, int buttons, bool alt, bool shift)
        {
            var target = Panels.Pick(at);
            if (target != null) Send(target, Make<PointerDownEvent>(button, buttons, alt, shift), at);
        }

        internal static void Up(Vector2 at, int button)
        {
            if (button != 0 || pressed == null) return;
            var b = pressed;
            pressed = null;
            for (var p = Panels.Pick(at); p != null; p = p.parent)
                if (p == b) { if (b.enabledInHierarchy && b.panel != null) b.Click(); return; }
        }

        /// Clicks the nth shown element that displays `text` (itself, or a label
        /// inside it) at its centre, as a left click there would.
        internal static bool Click(string text, int nth, bool alt, bool shift)
        {
            var found = new List<VisualElement>();
            foreach (var root in Panels.Roots()) Find(root, text, found);
            if (nth < 0 || nth >= found.Count) return false;
            var el = found[nth];
            var r = el.worldBound;
            var at = new Vector2(r.x + r.width / 2, r.y + r.height / 2);
            pressed = null;
            Send(el, Make<PointerDownEvent>(0, 1, alt, shift), at);
            var b = pressed;
            pressed = null;
            if (b != null && b.enabledInHierarchy && b.panel != null) b.Click();
            return true;
        }

        static void Find(VisualElement e, string text, List<VisualElement> found)
        {
            if (Layout.Hidden(e)) return;
            if (e is TextElement t && t.text == text) found.Add(e);
            for (int i = 0; i < e.childCount; i++) Find(e[i], text, found);
        }

        /// Sets the value of the shown text field with this name.
        internal static bool Type(string name, string value)
        {
            foreach (var root in Panels.Roots())
            {
                var f = root.Q<TextField>(name);
                if (f == null || !Shown(f)) continue;
                if (f.maxLength >= 0 && value.Length > f.maxLength) value = value.Substring(0, f.maxLength);
                f.value = value;
                return true;
            }
            return false;
        }

        static bool Shown(VisualElement e)
        {
            for (var p = e; p != null; p = p.parent) if (Layout.Hidden(p)) return false;
            return true;
        }
    }
}
