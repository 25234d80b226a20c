// A plain stand-in for the Unity engine: async operations, asset bundles built by the host and
// scenes made from the content that the host registers for their paths. No files are read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Completes at the start of the next frame, before its updates, then calls completed</summary>
    public class AsyncOperation
    {
        internal Action Work;

        /// <summary>
        /// Handlers added after the operation is done are never called here, unlike Unity, which
        /// calls such a handler at once.
        /// </summary>
        public event Action<AsyncOperation> completed;
        public bool isDone { get; private set; }

        internal AsyncOperation() => Host.Pending.Add(this);

        internal void Complete()
        {
            Host.Guard(() => Work?.Invoke());
            isDone = true;
            Host.Guard(() => completed?.Invoke(this));
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, AssetBundle> _built = new Dictionary<string, AssetBundle>();

        private IDictionary<string, Object> _assets;
        private string[] _scenePaths;

        public bool isLoaded { get; private set; }

        /// <summary>The build pipeline's part: a bundle at this file path holding these assets and scenes</summary>
        public static AssetBundle Build(string path, IDictionary<string, Object> assets, params string[] scenePaths) =>
            _built[path] = new AssetBundle { name = path, _assets = assets, _scenePaths = scenePaths };

        internal static void Reset() => _built.Clear();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!_built.TryGetValue(path, out var bundle) || bundle.isLoaded)
            {
                Debug.LogError($"[AssetBundle] Unable to load {path}: no bundle there, or it is already loaded");
                return null;
            }
            bundle.isLoaded = true;
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            request.Work = () => request.assetBundle = LoadFromFile(path);
            return request;
        }

        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out var asset) ? asset as T : null;

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            var request = new AssetBundleRequest();
            request.Work = () => request.asset = LoadAsset<T>(name);
            return request;
        }

        public string[] GetAllScenePaths() => (string[])_scenePaths.Clone();

        /// <summary>
        /// The argument is ignored here and only isLoaded is reset, whereas Unity, given true, also
        /// destroys the objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => isLoaded = false;
    }
}

namespace UnityEngine.SceneManagement
{
    internal class SceneData
    {
        public string Path;
        public bool Loaded;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public struct Scene
    {
        internal readonly SceneData Data;

        internal Scene(SceneData data) => Data = data;

        public string path => Data?.Path;
        public bool isLoaded => Data != null && Data.Loaded;

        /// <summary>True while the scene is loading or loaded</summary>
        public bool IsValid() => Data != null && SceneManager.Scenes.Contains(Data);
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> _content = new Dictionary<string, Action>();
        internal static readonly List<SceneData> Scenes = new List<SceneData>();
        internal static readonly SceneData Persistent = new SceneData { Path = "DontDestroyOnLoad", Loaded = true };
        internal static SceneData Active;
        internal static SceneData Building;

        public static int sceneCount => Scenes.Count;

        /// <summary>The host's part: the code that makes the objects of the scene at this path</summary>
        public static void RegisterScene(string path, Action makeContent) => _content[path] = makeContent;

        internal static void Reset()
        {
            _content.Clear();
            Scenes.Clear();
            Active = null;
        }

        public static Scene GetSceneAt(int index) => new Scene(Scenes[index]);

        public static Scene GetSceneByPath(string scenePath) => new Scene(Scenes.FirstOrDefault(s => s.Path == scenePath));

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
                return false;
            Active = scene.Data;
            return true;
        }

        /// <summary>Makes the scene on a later frame and runs its registered content into it</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!_content.TryGetValue(sceneName, out var makeContent))
            {
                Debug.LogError($"[SceneManager] Scene '{sceneName}' couldn't be loaded: no content registered for it");
                return null;
            }
            var scene = new SceneData { Path = sceneName };
            Scenes.Add(scene);
            return new AsyncOperation { Work = () => Load(scene, mode, makeContent) };
        }

        private static void Load(SceneData scene, LoadSceneMode mode, Action makeContent)
        {
            if (mode == LoadSceneMode.Single)
            {
                Scenes.Where(s => s != scene).ToList().ForEach(Unload);
                Active = scene;
            }
            Building = scene;
            try
            {
                makeContent();
            }
            finally
            {
                Building = null;
            }
            scene.Loaded = true;
            foreach (var root in Roots(scene).ToList())
                root.Wake();
        }

        private static IEnumerable<GameObject> Roots(SceneData scene) =>
            Host.Objects.Where(o => o._scene == scene && o.transform.parent == null);

        /// <summary>The scene is gone at once, its objects at the end of the frame</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid())
            {
                Debug.LogError("[SceneManager] Scene to unload is invalid");
                return null;
            }
            Unload(scene.Data);
            return new AsyncOperation();
        }

        private static void Unload(SceneData scene)
        {
            Scenes.Remove(scene);
            Host.Doomed.AddRange(Roots(scene));
            if (Active == scene)
                Active = Scenes.FirstOrDefault(s => s.Loaded);
        }
    }
}
