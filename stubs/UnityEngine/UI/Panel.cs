// Stand-in for UI Toolkit's panels (UIDocument, PanelSettings, IPanel.Pick,
// RuntimePanelUtils), written from UiRoot.cs and Hud.cs. Panel coordinates are
// screen pixels with y down (scale 1); Hud flips the mouse's y itself.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float sortingOrder { get; set; }
    }

    public interface IPanel
    {
        /// The topmost shown element under the point with pickingMode Position, or null.
        VisualElement Pick(Vector2 point);
    }

    sealed class Panel : IPanel
    {
        internal UIDocument doc;
        internal VisualElement root;

        public VisualElement Pick(Vector2 point)
        {
            Layout.Ensure(root);
            return Layout.Pick(root, point);
        }
    }

    public class UIDocument : MonoBehaviour
    {
        Panel livePanel;
        VisualElement root;

        public PanelSettings panelSettings { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null) root = new VisualElement { name = gameObject.name + "-container" };
                return root;
            }
        }

        // The root joins a panel while the document is enabled; elements under it then have one.
        void OnEnable()
        {
            livePanel = new Panel { doc = this, root = rootVisualElement };
            root.owner = livePanel;
            Panels.live.Add(livePanel);
            Layout.Restyle(root); // the theme now applies
        }

        void OnDisable() => Detach();
        void OnDestroy() => Detach();

        void Detach()
        {
            if (livePanel == null) return;
            Panels.live.Remove(livePanel);
            root.owner = null;
            livePanel = null;
            Layout.Restyle(root);
        }
    }

    static class Panels
    {
        internal static readonly List<Panel> live = new List<Panel>();

        // Highest sorting order first: that panel draws on top.
        internal static List<VisualElement> Roots()
        {
            live.RemoveAll(p => p.doc == null);
            var sorted = new List<Panel>(live);
            sorted.Sort((a, b) => Order(b).CompareTo(Order(a)));
            return sorted.ConvertAll(p => p.root);
        }

        static float Order(Panel p) => p.doc.panelSettings != null ? p.doc.panelSettings.sortingOrder : 0;

        internal static VisualElement Pick(Vector2 at)
        {
            foreach (var root in Roots())
            {
                var hit = root.owner.Pick(at);
                if (hit != null) return hit;
            }
            return null;
        }
    }

    public static class RuntimePanelUtils
    {
        /// Screen pixels with y already measured from the top (as the View passes them) to panel pixels.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;

        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            var s = camera.WorldToScreenPoint(worldPosition);
            return new Vector2(s.x, Screen.height - s.y);
        }
    }
}
