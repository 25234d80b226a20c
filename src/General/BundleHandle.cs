using System;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Gashappon.General
{
    /// <summary>
    /// Base class which represents a handle used to keep a reference on a dynamic asset load.
    /// These should not be kept away from their scope.
    /// </summary>
    public class BundleHandle
    {
        // Destructor call back used by the service
        public static event Action<string> HandleDestroyed;

        /// <summary>
        /// The bundle this handle reads from. It is used only while IsValid is true.
        /// </summary>
        protected AssetBundle _ref;

        // The main thread, where the service is told of the handle's end
        private readonly SynchronizationContext _mainThread = SynchronizationContext.Current;

        public string BundleId { get; protected set; }
        public bool IsValid { get; protected set; }

        /// <summary>
        /// Create handles on the main thread, because the field initializer captures that thread's
        /// context for the finalizer.
        /// </summary>
        public BundleHandle(string id, AssetBundle reference)
        {
            BundleId = id;
            IsValid = true;
            _ref = reference;
            // Reached through a weak reference, so that the service does not keep the handle alive
            var handle = new WeakReference<BundleHandle>(this);
            Game.GetService<AssetService>().BundleUnloaded += id => { if (handle.TryGetTarget(out var h)) h.OnBundleUnloaded(id); };
        }

        /// <summary>
        /// Releases this handle's reference. The bundle can only auto-unload after every handle for
        /// it has been garbage collected.
        /// </summary>
        ~BundleHandle()
        {
            // Finalizers run on a thread of their own
            _mainThread.Post(id => HandleDestroyed.Invoke((string)id), BundleId);
        }

        private void OnBundleUnloaded(string bundleId)
        {
            // Once false, stays false. Only the unload of this handle's own bundle clears it.
            IsValid &= BundleId != bundleId;
        }
    }

    /// <summary>
    /// Gives access to the "character" GameObject in a character bundle, cached after the first
    /// load.
    /// </summary>
    public class CharacterHandle : BundleHandle
    {
        private GameObject _characterObject;

        private const string ASSET_NAME = "character";

        public CharacterHandle(string id, AssetBundle reference) : base(id, reference) { }

        /// <summary>
        /// Returns null once the bundle has been unloaded.
        /// </summary>
        public GameObject GetCharacter()
        {
            if (!IsValid)
                return null;

            if (_characterObject == null)
            {
                _characterObject = _ref.LoadAsset<GameObject>(ASSET_NAME);
            }
            return _characterObject;
        }

        /// <summary>
        /// The callback gets null when the handle is invalid. Otherwise it gets the cached object,
        /// which is loaded asynchronously on first use.
        /// </summary>
        public void GetCharacterAsync(Action<GameObject> callback)
        {
            if (!IsValid)
            {
                callback.Invoke(null);
                return;
            }

            if (_characterObject == null)
            {
                var async = _ref.LoadAssetAsync<GameObject>(ASSET_NAME);
                async.completed += (ao) =>
                {
                    var req = ao as AssetBundleRequest;
                    _characterObject = req.asset as GameObject;
                    callback.Invoke(_characterObject);
                };
            }
            else
            {
                callback.Invoke(_characterObject);
            }
        }
    }

    /// <summary>
    /// Handle for a bundle that holds scenes; the scene paths are read once and cached.
    /// </summary>
    public class SceneBundleHandle : BundleHandle
    {
        // Iternal handling tooling
        private string[] _scenePaths;

        public SceneBundleHandle(string id, AssetBundle reference) : base(id, reference) { }
        
        /// <summary>
        /// Returns an empty string when the handle is invalid. sceneIndex must be below the
        /// bundle's scene count.
        /// </summary>
        public string GetScenePath(int sceneIndex = 0)
        {
            if (!IsValid)
                return "";

            if (_scenePaths == null)
            {
                _scenePaths = _ref.GetAllScenePaths();
            }
            return _scenePaths[sceneIndex];
        }

        public Scene GetScene(int sceneIndex = 0)
        {
            return SceneManager.GetSceneByPath(GetScenePath(sceneIndex));
        }

        public bool IsSceneLoaded(int sceneIndex = 0)
        {
            if (!IsValid)
                return false;

            Scene scene = SceneManager.GetSceneByPath(GetScenePath(sceneIndex));
            return scene.IsValid() && scene.isLoaded;
        }
    }
}
