/*
 * Runs a single debug session. It loads a level scene, its world scene and a character from asset
 * bundles, then spawns and wires the player pieces, and tears everything down when the level ends.
 * Loading runs as a coroutine on a runner object that StartGame creates, so SetupGameplay and the
 * id properties must be set before StartGame is called. Handles are kept in fields so their
 * bundles stay referenced; EndGame drops them, which lets finalizers release the bundles later.
 */
using System.Collections;
using Gashappon.General;
using Gashappon.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Gashappon.InGame
{
    public class DebugGameMode : IGameMode
    {
        private readonly AssetService _assetService;

        private CharacterHandle _characterHandle;
        private PlayerCharacter _character;

        private PlayerMovement _movementPrefab;
        private PlayerMovement _movement;

        private PlayerCamera _cameraPrefab;
        private PlayerCamera _camera;

        private SceneBundleHandle _levelHandle;
        private SceneBundleHandle _worldHandle;

        private CoroutineRunner _coroutineRunner;

        private const string COROUTINE_RUNNER_NAME = "GAME_MODE-COROUTINE_RUNNER";
        private const string CHARACTER_ASSET_NAME = "character";

        public string CharacterId { get; set; }

        public string LevelId { get; set; }

        public Level CurrentLevel { get; set; }

        public DebugGameMode()
        {
            _assetService = Game.GetService<AssetService>();
        }

        public void SetupGameplay(PlayerMovement movement, PlayerCamera camera)
        {
            _movementPrefab = movement;
            _cameraPrefab = camera;
        }

        public void StartGame()
        {
            _coroutineRunner = new GameObject(COROUTINE_RUNNER_NAME).AddComponent<CoroutineRunner>();
            // DontDestroyOnLoad on a component keeps its whole GameObject across scene loads, so
            // the runner survives until EndGame destroys it.
            Object.DontDestroyOnLoad(_coroutineRunner);

            _coroutineRunner.StartCoroutine(StartLevelRoutine());
        }

        public void LevelComplete()
        {
            EndGame();
        }

        public void LevelFallout()
        {
            // Only the movement ball is moved; the character and camera follow it through
            // FollowTransform.
            _movement.transform.position = CurrentLevel.SpawnPoint.position;
            _movement.transform.rotation = CurrentLevel.SpawnPoint.rotation;
            _movement.BallBody.velocity = Vector3.zero;
        }

        public void LevelTimeout()
        {
            EndGame();
        }

        public void EndGame()
        {
            // Stop all coroutines
            _coroutineRunner.StopAllCoroutines();
            // Destroy the temporary runner
            Object.Destroy(_coroutineRunner.gameObject);

            // Remove all references to the level data and handles
            SceneManager.UnloadSceneAsync(CurrentLevel.gameObject.scene);
            // Once these references are gone, the handles can be finalized. Their bundles were
            // loaded with autoUnload, so the service unloads them when the garbage collector runs
            // the finalizers.
            CurrentLevel = null;
            _levelHandle = null;
            // The world scene is found by path through its handle, so this call must happen before
            // the handle is cleared.
            SceneManager.UnloadSceneAsync(_worldHandle.GetScene());
            _worldHandle = null;

            // Remove the character data and handles
            _characterHandle = null;
            Object.Destroy(_character.gameObject);

            // Destroy the prefab references
            _movementPrefab = null;
            Object.Destroy(_movement.gameObject);
            _cameraPrefab = null;
            Object.Destroy(_camera.gameObject);
        }

        private IEnumerator StartLevelRoutine()
        {
            if (string.IsNullOrEmpty(LevelId))
            {
                Debug.LogError("[DebugGameMode] Could not load level, no level given");
                yield break;
            }

            // LevelId, its WorldIdToLoad and CharacterId must each be present in their databases;
            // an id that is missing yields null metadata here.
            _assetService.GetAssetDatabase(AssetType.Levels).TryGetValue(LevelId, out var levelMeta);
            var levelMetadata = levelMeta as LevelMetadata;

            _assetService.GetAssetDatabase(AssetType.Worlds).TryGetValue(levelMetadata.WorldIdToLoad, out var worldMeta);
            var worldMetadata = worldMeta as WorldMetadata;

            _assetService.GetAssetDatabase(AssetType.Characters).TryGetValue(CharacterId, out var charMeta);
            var charMetadata = charMeta as CharacterMetadata;

            // Order matters: the level scene supplies CurrentLevel and its spawn point, which the
            // player setup reads after both scenes have finished loading.
            yield return PrepareLevel(levelMetadata);
            yield return PrepareEnvironment(worldMetadata);
            PreparePlayer(charMetadata, CurrentLevel.SpawnPoint);
        }

        private IEnumerator PrepareLevel(LevelMetadata level)
        {
            // Skipped when CurrentLevel is already set, as when DebugGameStarter starts inside an
            // open level; in that case no level handle is taken.
            if (CurrentLevel == null) {
                _levelHandle = _assetService.LoadLevel(level, true);
                yield return SceneManager.LoadSceneAsync(_levelHandle.GetScenePath(), LoadSceneMode.Additive);
                // Making the level scene active places objects created afterwards, such as the
                // player, in that scene.
                SceneManager.SetActiveScene(_levelHandle.GetScene());
                CurrentLevel = Object.FindObjectOfType<Level>();
            }
        }

        private IEnumerator PrepareEnvironment(WorldMetadata world)
        {
            _worldHandle = _assetService.LoadWorld(world, true);
            yield return SceneManager.LoadSceneAsync(_worldHandle.GetScenePath(), LoadSceneMode.Additive);
        }

        private void PreparePlayer(CharacterMetadata charMeta, Transform spawnPoint)
        {
            // The character handle keeps its bundle referenced while the instantiated prefab is in
            // use.
            _characterHandle = _assetService.LoadCharacter(charMeta, true);
            _character = Object.Instantiate(_characterHandle.GetCharacter(),
                    spawnPoint.position, spawnPoint.rotation)
                .GetComponent<PlayerCharacter>();
            _movement = Object.Instantiate(_movementPrefab, spawnPoint.position, spawnPoint.rotation);
            _camera = Object.Instantiate(_cameraPrefab, spawnPoint.position, spawnPoint.rotation);

            // The character and the camera follow the movement ball, and movement steers relative
            // to the camera's arm.
            _character.Initialize(_movement);
            _movement.Initialize(_camera);
            _camera.Initialize(_movement);
        }
    }
}
