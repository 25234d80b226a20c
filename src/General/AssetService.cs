/*
 * Loads asset bundles from the streaming assets folder, counts how many handles use each bundle,
 * and unloads bundles when that count drops or on request. Start opens the index bundle, builds
 * one metadata dictionary per AssetType keyed by BundleId, and subscribes to
 * BundleHandle.HandleDestroyed, so it must run before any load. Each load, sync or async, raises
 * the RefCount of an ActiveBundle and wraps the bundle in a handle. A handle's finalizer later
 * posts HandleDestroyed, which lowers the count. Unloading raises BundleUnloaded so that live
 * handles for that id mark themselves invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Gashappon.General
{
    public class AssetService : IService
    {
        /// <summary>
        /// Raised with the bundle id after ClearBundle unloads a bundle; each BundleHandle listens
        /// to it and turns IsValid off when the id is its own.
        /// </summary>
        public event Action<string> BundleUnloaded;

        private string _bundlesFolder;

        private AssetBundle _indexBundle;
        private AssetIndex _index;

        /// <summary>
        /// One dictionary per AssetType, keyed by each metadata's BundleId, built once by
        /// InitAssetDatabases.
        /// </summary>
        private Dictionary<AssetType, Dictionary<string, AssetMetadata>> _assetDatabases;

        /// <summary>
        /// Fully loaded bundles, keyed by bundle id. The values are structs, so every change to a
        /// count has to be written back into the dictionary.
        /// </summary>
        private Dictionary<string, ActiveBundle> _activeBundles;
        /// <summary>
        /// Async loads still under way, so a second request for the same id joins the pending
        /// request instead of opening the file again.
        /// </summary>
        private Dictionary<string, AssetBundleCreateRequest> _loadingBundles;

        public bool NeedsUpdate => false;

        private const string ASSET_INDEX_BUNDLE = "testindex";
        private const string ASSET_INDEX_NAME = "index";

        public IService Start()
        {
            // Initialize bundle folder and library
            _bundlesFolder = Application.streamingAssetsPath;
            // The index bundle is opened synchronously and kept open; InitAssetDatabases reads the
            // index asset loaded from it.
            _indexBundle = AssetBundle.LoadFromFile(Path.Combine(_bundlesFolder, ASSET_INDEX_BUNDLE));

            // Index loaded
            _index = _indexBundle.LoadAsset<AssetIndex>(ASSET_INDEX_NAME);
            InitAssetDatabases();

            // Prepare active bundle list
			_activeBundles = new Dictionary<string, ActiveBundle>();
			_loadingBundles = new Dictionary<string, AssetBundleCreateRequest>();

			// Prepare the destroy callback for the handles
			BundleHandle.HandleDestroyed += OnHandleDestroyed;
			
			return this;
        }

        public void Update(float deltaTime)
        {
        }

        public Dictionary<string, AssetMetadata> GetAssetDatabase(AssetType type)
        {
            // Returns the live dictionary rather than a copy, so callers that add or remove
            // entries change what the service sees.
            if (_assetDatabases.TryGetValue(type, out var assetDatabase))
            {
                return assetDatabase;
            }
            return null;
        }

        /// <summary>
        /// Synchronous load: the bundle file is opened on first use and reused by later calls, and
        /// each returned handle adds one to RefCount.
        /// </summary>
        public CharacterHandle LoadCharacter(CharacterMetadata meta, bool autoUnload = false)
        {
            var activeBundle = LoadAsset(meta, autoUnload);
            return new CharacterHandle(meta.BundleId, activeBundle.Bundle);
        }

        public SceneBundleHandle LoadLevel(LevelMetadata meta, bool autoUnload = false)
        {
            var activeBundle = LoadAsset(meta, autoUnload);
            return new SceneBundleHandle(meta.BundleId, activeBundle.Bundle);
        }

        public SceneBundleHandle LoadWorld(WorldMetadata meta, bool autoUnload = false)
        {
            var activeBundle = LoadAsset(meta, autoUnload);
            return new SceneBundleHandle(meta.BundleId, activeBundle.Bundle);
        }

        /// <summary>
        /// The callback runs at once if the bundle is already loaded; otherwise it runs from the
        /// AssetBundleCreateRequest completion on a later frame.
        /// </summary>
        public void LoadCharacterAsync(CharacterMetadata meta, Action<CharacterHandle> callback, bool autoUnload = false)
        {
            LoadAssetAsync(meta, (active) =>
            {
                callback.Invoke(new CharacterHandle(meta.BundleId, active.Bundle));
            }, autoUnload);
        }

        public void LoadLevelAsync(LevelMetadata meta, Action<SceneBundleHandle> callback, bool autoUnload = false)
        {
            LoadAssetAsync(meta, (active) =>
            {
                callback.Invoke(new SceneBundleHandle(meta.BundleId, active.Bundle));
            }, autoUnload);
        }

        public void LoadWorldAsync(WorldMetadata meta, Action<SceneBundleHandle> callback, bool autoUnload = false)
        {
            LoadAssetAsync(meta, (active) =>
            {
                callback.Invoke(new SceneBundleHandle(meta.BundleId, active.Bundle));
            }, autoUnload);
        }

        /// <summary>
        /// Forces the given bundle to unload from memory, independentely of references made from it
        /// </summary>
        /// <param name="meta">Metadata of the asset to load</param>
        public void ForceUnloadBundle(AssetMetadata meta)
        {
            ClearBundle(meta.BundleId);
        }

        /// <summary>
        /// Remove all bundles that don't have references to prevent memory problems
        /// </summary>
        public void UnloadUnusedBundles()
        {
            // Iterates over a copy because ClearBundle removes entries, and changing a Dictionary
            // while enumerating it throws.
            foreach (var bundle in new List<KeyValuePair<string, ActiveBundle>>(_activeBundles))
            {
                // Only bundles loaded with autoUnload are eligible; a bundle that still has live
                // handles, or that was loaded without autoUnload, stays loaded.
                if (bundle.Value.autoUnload && bundle.Value.RefCount <= 0)
                {
                    ClearBundle(bundle.Key);
                }
            }
        }

        private ActiveBundle LoadAsset(AssetMetadata meta, bool autoUnload = false)
        {
            ActiveBundle newBundle;
            // autoUnload is taken only from the call that first loads the bundle. Example:
            // LoadLevel(meta, true) followed by LoadLevel(meta, false) leaves autoUnload true and
            // RefCount 2.
            if (!_activeBundles.TryGetValue(meta.BundleId, out newBundle))
            {
                var bundlePath = Path.Combine(_bundlesFolder, meta.BundleId);
                newBundle = new ActiveBundle(AssetBundle.LoadFromFile(bundlePath), autoUnload);
                _activeBundles.Add(meta.BundleId, newBundle);
            }

            newBundle.RefCount++;
            // ActiveBundle is a struct, so the incremented copy must be stored back or the new
            // count is lost.
            _activeBundles[meta.BundleId] = newBundle;
            return newBundle;
        }

        private void LoadAssetAsync(AssetMetadata meta, Action<ActiveBundle> callback, bool autoUnload = false)
        {
            if (!_activeBundles.TryGetValue(meta.BundleId, out var newBundle))
            {
                var bundlePath = Path.Combine(_bundlesFolder, meta.BundleId);
                // A load of this bundle already under way is shared, the file is loaded once
                if (!_loadingBundles.TryGetValue(meta.BundleId, out var async))
                {
                    async = AssetBundle.LoadFromFileAsync(bundlePath);
                    _loadingBundles.Add(meta.BundleId, async);
                }
                // Every waiting caller adds its own completion handler. The first handler to run
                // creates the ActiveBundle, and the rest find it in _activeBundles, so each caller
                // still adds one reference and receives the same bundle.
                async.completed += (ao) =>
                {
                    var req = ao as AssetBundleCreateRequest;
                    _loadingBundles.Remove(meta.BundleId);
                    if (!_activeBundles.TryGetValue(meta.BundleId, out newBundle))
                    {
                        newBundle = new ActiveBundle(req.assetBundle, autoUnload);
                    }
                    newBundle.RefCount++;

                    _activeBundles[meta.BundleId] = newBundle;
                    callback.Invoke(newBundle);
                };
            }
            else
            {
                newBundle.RefCount++;
                _activeBundles[meta.BundleId] = newBundle;
                callback.Invoke(newBundle);
            }
        }

        /// <summary>
        /// Reached on the main thread through the handle's posted finalizer. Ids that are no longer
        /// active, for example after ForceUnloadBundle, are ignored.
        /// </summary>
        private void OnHandleDestroyed(string bundleId)
        {
            if (_activeBundles.TryGetValue(bundleId, out var active))
            {
                active.RefCount--;
                _activeBundles[bundleId] = active;

                // Example: two handles on an autoUnload bundle give RefCount 2. Destroying the
                // first leaves 1; destroying the second reaches 0 and unloads the bundle.
                if (active.autoUnload && active.RefCount <= 0)
                {
                    ClearBundle(active, bundleId);
                }
            }
        }

        private void ClearBundle(string bundleId)
        {
            if (_activeBundles.TryGetValue(bundleId, out var active))
            {
                ClearBundle(active, bundleId);
            }
        }

        private void ClearBundle(ActiveBundle active, string bundleId)
        {
            // Unload(true) also unloads every object already loaded from this bundle, not just the
            // bundle itself.
            active.Bundle.Unload(true);
            _activeBundles.Remove(bundleId);

            BundleUnloaded?.Invoke(bundleId);
        }

        private void InitAssetDatabases()
        {
            _assetDatabases = new Dictionary<AssetType, Dictionary<string, AssetMetadata>>();

            // Every AssetType value gets a dictionary, even an empty one. Index entries that are
            // not AssetMetadata are skipped, and a BundleId repeated within one type makes Add
            // throw.
            foreach (AssetType type in Enum.GetValues(typeof(AssetType)))
            {
                _assetDatabases[type] = new Dictionary<string, AssetMetadata>();
                var list = _index.GetAssetListOfType(type);
                foreach (var scriptAsset in list)
                {
                    var meta = scriptAsset as AssetMetadata;
                    if (meta != null)
                    {
                        _assetDatabases[type].Add(meta.BundleId, meta);
                    }
                }
            }
        }

        /// <summary>
        /// Bookkeeping for one open bundle: how many handles reference it and whether reaching zero
        /// unloads it.
        /// </summary>
        private struct ActiveBundle
        {
            public AssetBundle Bundle;
            public int RefCount;
            public bool autoUnload;

            public ActiveBundle(AssetBundle bundle, bool auto)
            {
                Bundle = bundle;
                RefCount = 0;
                autoUnload = auto;
            }
        }
    }
}
