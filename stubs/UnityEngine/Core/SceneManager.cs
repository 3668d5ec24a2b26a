// Stand-in for Unity (UnityEngine.SceneManagement): the sceneLoaded event. The game is one scene the
// Player starts once, so nothing loads another and the event is never raised.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
    }
}
