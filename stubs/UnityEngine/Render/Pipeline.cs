// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal, written from the View's calls.
// No pipeline renders anything; the player loop raises endCameraRendering for each enabled camera.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum CompareFunction { Always = 8 }
    public enum AmbientMode { Trilight = 1 }

    public struct ScriptableRenderContext { }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>Null: the stand-in has no pipeline asset.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public abstract class RenderPipeline
    {
        public class StandardRequest
        {
            public RenderTexture destination;
        }

        /// <summary>False: callers fall back to Camera.Render.</summary>
        public static bool SupportsRenderRequest<TRequest>(Camera camera, TRequest data) => false;

        public static void SubmitRenderRequest<TRequest>(Camera camera, TRequest data) { }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>Called by the player loop once a frame for each enabled camera.</summary>
        internal static void Raise(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; } = 50;
        public int shadowCascadeCount { get; set; } = 1;
    }
}
