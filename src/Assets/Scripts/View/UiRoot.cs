using UnityEngine;
using UnityEngine.UIElements;

namespace FluxWar.View {
    /// Sets up a UI Toolkit document in code, from panel settings in
    /// Resources where present.
    public static class UiRoot {
        public static VisualElement Create(GameObject host) {
            // The document is enabled only once its panel settings are assigned.
            host.SetActive(false);

            var settings = Resources.Load<PanelSettings>("UI/FluxWarPanel");
            // A copy is made so the settings below change it and not the loaded asset. A fresh
            // instance stands in when none is found.
            var panel = settings != null ? Object.Instantiate(settings) : ScriptableObject.CreateInstance<PanelSettings>();
            panel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/FluxWarTheme");
            panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            panel.referenceResolution = new Vector2Int(1600, 1000);
            panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            // 0.5 weighs width and height equally against the 1600 by 1000 reference.
            panel.match = 0.5f;
            // Draws above panels with a lower sorting order.
            panel.sortingOrder = 10;

            var doc = host.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            host.SetActive(true);

            var root = doc.rootVisualElement;
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/FluxWar"));
            // The root lets input through, so the game still receives
            // whatever the UI does not cover.
            root.pickingMode = PickingMode.Ignore;
            return root;
        }

        public static T Add<T>(VisualElement parent, T child, string name = null, params string[] classes)
            where T : VisualElement {
            if (name != null) child.name = name;
            // An empty class list adds nothing.
            foreach (var c in classes) child.AddToClassList(c);
            parent.Add(child);
            return child;
        }

        public static Label Text(VisualElement parent, string text, params string[] classes) =>
            Add(parent, new Label(text), null, classes);
    }
}
