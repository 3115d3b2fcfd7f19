// Stand-in for the Unity engine's player: scene loads, frames, resources. The host (the example and
// the tests) drives these as the engine's player loop would.

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>One frame: Start runs once on each active component that has not started.</summary>
        public static void RunFrame()
        {
            foreach (var go in GameObject.Live.ToArray())
            {
                if (go.Destroyed || !go.activeInHierarchy)
                    continue;
                foreach (var component in go.Components.ToArray())
                {
                    if (component.Started)
                        continue;
                    component.Started = true;
                    component.SendMessage("Start");
                }
            }
        }

        /// <summary>Ends the session: every object goes, kept ones too.</summary>
        public static void Quit()
        {
            foreach (var go in GameObject.Live.ToArray())
                go.DestroyTree();
            Resources.Assets.Clear();
        }
    }

    public static class Resources
    {
        internal static readonly System.Collections.Generic.Dictionary<string, Object> Assets = new System.Collections.Generic.Dictionary<string, Object>();

        /// <summary>The game's content puts an asset under a path.</summary>
        public static void Add(string path, Object asset) => Assets[path] = asset;

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loading a scene destroys every object that was not kept.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.Live.ToArray())
            {
                if (go.transform.parent == null && !go.Kept)
                    go.DestroyTree();
            }
        }
    }
}
