// Stand-in for the Unity engine: only the members that the plugin and the example call.
using System;

namespace UnityEngine
{
    public class MonoBehaviour { }

    public static class Time
    {
        // Seconds since the game started; the host advances it frame by frame.
        public static float time { get; set; }
    }

    public static class Application
    {
        // Where the save library keeps its files.
        public static string persistentDataPath { get; set; } = ".";
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
            => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
