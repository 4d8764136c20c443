// Stand-in for UnityEngine's Screen, Camera, Light, RenderSettings and GL, written from the View's calls.
// The camera's projection is real (picking, box select, overlay bars and sound panning depend on it);
// nothing is drawn.
using System;

namespace UnityEngine
{
    // One fixed window size: nothing sets another.
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        float? fixedAspect;

        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        /// <summary>First enabled camera tagged "MainCamera", else null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>())
                    if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width over height of the target unless set.</summary>
        public float aspect
        {
            get => fixedAspect ?? (float)PixelWidth / PixelHeight;
            set => fixedAspect = value;
        }

        public void Render() { }

        float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>x, y in 0..1 from the bottom-left of the view; z the distance along the view axis (negative behind).</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var t = transform;
            var c = Quaternion.Inverse(t.rotation) * (p - t.position);
            float th = TanHalf;
            return new Vector3(0.5f + c.x / (c.z * th * aspect) * 0.5f, 0.5f + c.y / (c.z * th) * 0.5f, c.z);
        }

        /// <summary>Pixels from the bottom-left corner; z the distance along the view axis (negative behind).</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }

        /// <summary>Ray from the near plane through a pixel (bottom-left origin).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var t = transform;
            float th = TanHalf;
            var local = new Vector3((pos.x / PixelWidth * 2 - 1) * th * aspect, (pos.y / PixelHeight * 2 - 1) * th, 1);
            var dir = t.rotation * local;
            return new Ray(t.position + dir * nearClipPlane, dir);
        }

        /// <summary>OpenGL-style perspective: camera space looks down -z into clip space -1..1.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1 / TanHalf, n = nearClipPlane, fa = farClipPlane;
                return new Matrix4x4(new Vector3(f / aspect, 0, 0), 0, new Vector3(0, f, 0), 0,
                    new Vector3(0, 0, (fa + n) / (n - fa)), 2 * fa * n / (n - fa), -1, 0);
            }
        }

        /// <summary>World to camera space, with z negated (the camera looks down -z there, as in OpenGL).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var t = transform;
                Quaternion q = t.rotation;
                Vector3 p = t.position, r = q * Vector3.right, u = q * Vector3.up, b = -(q * Vector3.forward);
                return new Matrix4x4(r, -Vector3.Dot(r, p), u, -Vector3.Dot(u, p), b, -Vector3.Dot(b, p), 0, 1);
            }
        }
    }

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum FogMode { Linear = 1, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
    }

    /// <summary>Immediate-mode drawing: nothing is drawn here.</summary>
    public static class GL
    {
        public const int LINES = 1;

        public static Matrix4x4 modelview { get; set; }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void Begin(int mode) { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void End() { }
    }
}
