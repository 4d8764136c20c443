// Stand-in for UnityEngine.SceneManagement, written from the View's calls: one empty scene, which
// LoadScene reloads at the end of the frame (StandIn destroys what isn't kept, then raises sceneLoaded).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public int buildIndex => 0;

        // The root objects not moved out by DontDestroyOnLoad, as in Unity.
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (var go in StandIn.objects)
                if (go.transform.parent == null && !go.keep) roots.Add(go);
            return roots.ToArray();
        }
    }

    public static class SceneManager
    {
        internal static Action<Scene, LoadSceneMode> loaded;

        public static event Action<Scene, LoadSceneMode> sceneLoaded
        {
            add => loaded += value;
            remove => loaded -= value;
        }

        public static Scene GetActiveScene() => new Scene();

        public static void LoadScene(int buildIndex) => StandIn.loadScene = true;

        internal static void Loaded() => loaded?.Invoke(new Scene(), LoadSceneMode.Single);
    }
}
