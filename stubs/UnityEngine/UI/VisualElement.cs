// Stand-in for UI Toolkit's element tree (VisualElement, Label, Button, TextField,
// ScrollView), written from the View's calls (App.cs, UiRoot.cs, Hud.cs) and
// what the stand-in player reads to print the screen.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public class VisualElement
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        internal readonly List<(Type type, Action<EventBase> call, bool trickle)> callbacks = new List<(Type, Action<EventBase>, bool)>();
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        readonly InlineStyle inline = new InlineStyle();
        string elementName;
        bool enabledSelf = true;

        internal Panel owner;                  // set on a document's root only
        internal float x, y, w, h;             // laid-out rectangle, panel pixels
        internal int laidOut = -1;             // layout version this root was placed at
        internal bool styled;                  // the sheet values below are up to date
        internal bool sheetNone, sheetAbsolute, sheetRow, sheetWraps;
        internal readonly Length?[] sheetLengths = new Length?[7];

        public VisualElement parent { get; private set; }

        public string name
        {
            get => elementName;
            set { elementName = value; Layout.Restyle(this); }
        }

        public IStyle style => inline;
        internal InlineStyle Inline => inline;
        public IResolvedStyle resolvedStyle => new Resolved(this);
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; }
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        /// The panel of the document this element is under, or null when detached.
        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parent != null) e = e.parent;
                return e.owner;
            }
        }

        /// The laid-out rectangle in panel pixels (y down).
        public Rect worldBound
        {
            get { Layout.Ensure(this); return new Rect(x, y, w, h); }
        }

        public int childCount => children.Count;
        public VisualElement this[int index] => children[index];

        public void Add(VisualElement child)
        {
            child.parent?.children.Remove(child);
            child.parent = this;
            children.Add(child);
            Layout.Restyle(child);
        }

        public void Clear()
        {
            foreach (var c in children) c.parent = null;
            children.Clear();
            Layout.Dirty();
        }

        public IEnumerable<string> GetClasses() => classes;
        public bool ClassListContains(string c) => classes.Contains(c);

        public void AddToClassList(string c)
        {
            if (classes.Contains(c)) return;
            classes.Add(c);
            Layout.Restyle(this);
        }

        public void RemoveFromClassList(string c)
        {
            if (classes.Remove(c)) Layout.Restyle(this);
        }

        public void EnableInClassList(string c, bool on)
        {
            if (on) AddToClassList(c); else RemoveFromClassList(c);
        }

        public void ToggleInClassList(string c) => EnableInClassList(c, !classes.Contains(c));

        /// <summary>
        /// Only a flag is stored here, whereas Unity's SetEnabled also sets the element's disabled
        /// pseudo-state, which its stylesheets can match.
        /// </summary>
        public void SetEnabled(bool value) => enabledSelf = value;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void RegisterCallback<TEvent>(EventCallback<TEvent> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEvent : EventBase
        {
            // Registering the same callback twice adds it twice here, whereas Unity ignores a
            // repeat registration for the same event type and phase.
            callbacks.Add((typeof(TEvent), e => callback((TEvent)e), useTrickleDown == TrickleDown.TrickleDown));
        }

        sealed class Resolved : IResolvedStyle
        {
            readonly VisualElement e;
            public Resolved(VisualElement e) { this.e = e; }
            public float width { get { Layout.Ensure(e); return e.w; } }
            public float height { get { Layout.Ensure(e); return e.h; } }
            /// <summary>
            /// Only the inline opacity counts here, and anything else gives 1, whereas Unity's
            /// resolved opacity also reflects stylesheet values.
            /// </summary>
            public float opacity => e.Inline.opacity.keyword == StyleKeyword.Undefined ? e.Inline.opacity.value : 1;
        }
    }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { this.owner = owner; }

        // A missing resource (null) adds nothing, as in Unity.
        public void Add(StyleSheet sheet)
        {
            if (sheet == null) return;
            owner.sheets.Add(sheet);
            Layout.Restyle(owner);
        }
    }

    public class TextElement : VisualElement
    {
        string value = "";

        public string text
        {
            get => value;
            set { this.value = value ?? ""; Layout.Dirty(); }
        }
    }

    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() { }
        public Button(Action clicked) { this.clicked += clicked; }

        internal void Click() => clicked?.Invoke();
    }

    public class TextField : VisualElement
    {
        string current = "";

        public int maxLength { get; set; } = -1;

        public string value
        {
            get => current;
            set
            {
                value ??= "";
                if (value == current) return;
                var e = new ChangeEvent<string> { newValue = value };
                current = value;
                Layout.Dirty();
                Events.Send(this, e, default);
            }
        }
    }

    public class ScrollView : VisualElement
    {
    }

    public static class UQueryExtensions
    {
        /// The first element (this one or below, depth first) of type T with this name.
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name)) return t;
            for (int i = 0; i < e.childCount; i++)
            {
                var found = e[i].Q<T>(name);
                if (found != null) return found;
            }
            return null;
        }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback(this TextField field, EventCallback<ChangeEvent<string>> callback)
        {
            field.RegisterCallback(callback);
            return true;
        }
    }
}
