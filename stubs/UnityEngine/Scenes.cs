// Stand-in for Unity (scenes and animation rigging; UnityEngine.Animations exists through Rigging): SceneManager.sceneLoaded, Scene, Rig weights.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "SampleScene" };
        private static int _loads;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;

        internal static void Loaded(string name)
        {
            _active = new Scene { name = name, buildIndex = ++_loads };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
        internal static void Reset() { _active = new Scene { name = "SampleScene" }; _loads = 0; sceneLoaded = null; }
    }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        public float weight { get; set; } = 1;
    }
}
