// Stand-in for Unity's UI graphics, the Addressables loader (assets come from the game stand-in's RoR2.GameAssets.Load) and SceneManagement.
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : Graphic { }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Loads complete at once.
    public struct AsyncOperationHandle<TObject>
    {
        internal TObject result;
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject> { result = global::RoR2.GameAssets.Load(key?.ToString()) is TObject asset ? asset : default };
    }
}

namespace UnityEngine.SceneManagement
{
    // src only imports this namespace.
    public static class SceneManager { }
}
