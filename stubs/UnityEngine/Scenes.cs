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
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "SampleScene" };
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void Loaded(string name)
        {
            _active = new Scene { name = name };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
        internal static void Reset() { _active = new Scene { name = "SampleScene" }; sceneLoaded = null; }
    }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        public float weight { get; set; } = 1;
    }
}
