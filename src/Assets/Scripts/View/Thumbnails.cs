using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FluxWar.View
{
    /// <summary>Renders 3D catalog thumbnails off-screen: a unit model is built, posed at a 3/4 angle,
    /// and drawn by a dedicated camera onto a transparent render texture, then read back into a
    /// texture. Thumbnails are cached per (unit, team) and only rendered when first requested; the
    /// capture models live far below the world and on a unique layer so they can never appear in
    /// the RTS view.</summary>
    public static class Thumbnails
    {
        const int W = 160, H = 100;
        const int Layer = 31;                          // capture-only layer, hidden from all gameplay cameras
        static readonly Vector3 Origin = new Vector3(0, -3000, 0);
        static readonly Dictionary<(string, int), Texture2D> cache = new Dictionary<(string, int), Texture2D>();
        static Camera cam;
        static Light key;

        /// <summary>Rendered, cached thumbnail for a catalog unit/building in its team livery.</summary>
        public static Texture2D Get(string defId, int team)
        {
            // Unity's overloaded null check treats a destroyed texture as missing, so it gets
            // re-rendered.
            if (cache.TryGetValue((defId, team), out var t) && t != null) return t;
            t = Render(defId, team);
            cache[(defId, team)] = t;
            return t;
        }

        static void Setup()
        {
            // The camera is created once and marked DontDestroyOnLoad, so it survives scene loads.
            if (cam != null) return;
            var go = new GameObject("ThumbnailCamera");
            Object.DontDestroyOnLoad(go);
            cam = go.AddComponent<Camera>();
            cam.enabled = false;                        // rendered manually via a request / SubmitRenderRequest
            cam.cullingMask = 1 << Layer;                // layer 31 only — the world set can never leak in
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.fieldOfView = 26;
            cam.nearClipPlane = 0.1f; cam.farClipPlane = 200;
            // a capture-only warm key light so the model's shading reads correctly
            var lgo = new GameObject("ThumbnailLight");
            lgo.transform.SetParent(go.transform, false);
            key = lgo.AddComponent<Light>();
            key.type = LightType.Directional; key.intensity = 1.6f;
            key.color = Mats.Hex(0xfff2e0); key.cullingMask = 1 << Layer; key.shadows = LightShadows.None;
            key.transform.rotation = Quaternion.LookRotation(new Vector3(-0.5f, -1f, 0.7f));
        }

        static Texture2D Render(string defId, int team)
        {
            Setup();
            var go = Models.Build(defId, team).Root;    // real sim model
            go.transform.position = Origin;
            go.transform.rotation = Quaternion.Euler(0f, 200f, 0f);
            Bounds b = new Bounds(Origin, Vector3.zero);
            // Bounds are seeded from the first renderer, so Origin is not forced into the box.
            // With no renderers, the box stays empty at Origin and the 0.5 radius floor applies.
            bool first = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                r.gameObject.layer = Layer; r.shadowCastingMode = ShadowCastingMode.Off;
                if (!first) { b = r.bounds; first = true; }
                else b.Encapsulate(r.bounds);
            }
            float rad = Mathf.Max(0.5f, b.extents.magnitude);
            var dir = new Vector3(1f, 0.85f, -1f).normalized;            // 3/4 angle looking down the -Z front
            cam.aspect = (float)W / H;
            // This distance fits the bounding sphere in the vertical field of view: about 4.45×
            // rad at 26°.
            float dist = rad / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // fit pass: measure the bound's screen-space extent and pull the camera in/out until the
            // model fills ~89 % of the frame — guarantees nothing clips at the panel's corners
            for (int pass = 0; pass < 2; pass++)
            {
                cam.transform.position = b.center + dir * dist;
                cam.transform.LookAt(b.center);
                float protr = 0;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i select the eight corner signs of the box.
                    Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1f : 1f));
                    Vector3 vp = cam.WorldToViewportPoint(c);
                    // A protrusion of 1 means a corner touches the frame edge.
                    protr = Mathf.Max(protr, Mathf.Abs(vp.x - 0.5f) * 2, Mathf.Abs(vp.y - 0.5f) * 2);
                }
                // Perspective makes this scaling inexact, hence two passes. Example: protrusion
                // 0.7 scales the distance by 0.79.
                if (protr > 0.01f) dist *= protr / 0.89f;
            }
            cam.transform.position = b.center + dir * dist;
            cam.transform.LookAt(b.center);
            // Each temporary render texture must be paired with the ReleaseTemporary call below.
            var rt = RenderTexture.GetTemporary(W, H, 24, RenderTextureFormat.ARGB32);
            rt.antiAliasing = 4;
            var req = new RenderPipeline.StandardRequest { destination = rt };
            // Scriptable pipelines take a render request. The fallback renders the camera directly
            // into the texture.
            if (RenderPipeline.SupportsRenderRequest(cam, req)) RenderPipeline.SubmitRenderRequest(cam, req);
            else { cam.targetTexture = rt; cam.Render(); cam.targetTexture = null; }
            // ReadPixels reads from the active render texture. The previous one is restored
            // afterwards.
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, name = "thumb-" + defId };
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0); tex.Apply(false);
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            go.SetActive(false); Object.Destroy(go);    // hide at once; the destroy itself is deferred
            return tex;
        }
    }
}
