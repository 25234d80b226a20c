/*
 * Builds a small test game in memory and boots it. Each level id in the table gets a registered
 * scene, a bundle holding only that scene, and a LevelMetadata entry. The world and the character
 * get their own bundles, and an AssetIndex bundle lists them all by bundle id. Start then
 * registers a first scene whose content is a DebugGameStarter, wired through reflection on private
 * fields to the chosen level, the chosen character and the ball and camera prefabs, and hands that
 * scene to Host.Boot. Scene callbacks run only when their scene loads, so MakeLevel reads the
 * level table at that time. Describe reports the running state as one text line.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Gashappon.General;
using Gashappon.InGame;
using Gashappon.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Gashappon.Example
{
    /// <summary>
    /// Plays the build pipeline's and the engine's part: makes the bundles, scenes and prefabs, then boots
    /// </summary>
    public static class ExampleContent
    {
        public const string LEVEL = "level-1";
        public const string SHORT_LEVEL = "level-2";
        public const string WORLD = "world-1";
        public const string CHARACTER = "character-1";

        private const string FIRST_SCENE = "Assets/Scenes/Debug.unity";
        /// <summary>
        /// Edge length of the cubic trigger made in MakeLevel; it reaches 21.5 units each way from
        /// the kill box object's position.
        /// </summary>
        private const float KILL_BOX_SIZE = 43f;

        /// <summary>
        /// For each level id, the countdown given to its LevelData and the position of its spawn
        /// point; level-2 gets 3 seconds at (2, 1, -3). Adding a row here also adds a scene, a
        /// bundle and a metadata entry in Start.
        /// </summary>
        private static readonly Dictionary<string, (float Timer, Vector3 Spawn)> _levels = new Dictionary<string, (float, Vector3)>
        {
            [LEVEL] = (60f, new Vector3(0f, 1f, 0f)),
            [SHORT_LEVEL] = (3f, new Vector3(2f, 1f, -3f)),
        };

        /// <summary>Every bundle built, by its id</summary>
        public static Dictionary<string, AssetBundle> Bundles { get; } = new Dictionary<string, AssetBundle>();

        /// <summary>Makes the content set and a first scene holding a DebugGameStarter, then boots on it</summary>
        public static void Start(string levelId, string characterId, bool alreadyInLevel = false)
        {
            // Both resets come before anything below is registered or built, so a repeated Start
            // begins with an empty Bundles table.
            Host.Reset();
            Bundles.Clear();
            var levels = new List<ScriptableObject>();
            foreach (var level in _levels)
            {
                var scene = $"Assets/Levels/{level.Key}.unity";
                // Each pass of the loop has its own level variable, so each callback builds its
                // own level when its scene loads, not the last level in the table.
                SceneManager.RegisterScene(scene, () => MakeLevel(level.Key));
                // A level bundle holds no assets, only its scene path; the world bundle below is
                // made the same way.
                MakeBundle(level.Key, new Dictionary<string, Object>(), scene);
                levels.Add(new LevelMetadata { BundleId = level.Key, Name = level.Key, WorldIdToLoad = WORLD });
            }
            SceneManager.RegisterScene($"Assets/Worlds/{WORLD}.unity", () => new GameObject("Ground"));
            MakeBundle(WORLD, new Dictionary<string, Object>(), $"Assets/Worlds/{WORLD}.unity");

            var character = new GameObject("Character");
            // The Animator sits on a child, which is where Describe finds it with
            // GetComponentInChildren.
            new GameObject("Model").AddComponent<Animator>().transform.SetParent(character.transform);
            character.AddComponent<PlayerCharacter>();
            MakeBundle(CHARACTER, new Dictionary<string, Object> { ["character"] = character });

            // Exposes a single asset under the key index, which lists one world, every level from
            // the table and one character.
            MakeBundle("testindex", new Dictionary<string, Object>
            {
                ["index"] = new AssetIndex
                {
                    Worlds = new ScriptableObject[] { new WorldMetadata { BundleId = WORLD, Name = WORLD } },
                    Levels = levels.ToArray(),
                    Characters = new ScriptableObject[] { new CharacterMetadata { BundleId = CHARACTER, Name = CHARACTER } },
                },
            });

            // Gameplay prefabs
            var ball = new GameObject("Ball") { tag = "Player1" };
            ball.AddComponent<Collider>();
            var movement = ball.AddComponent<PlayerMovement>();
            // The prefabs' serialized settings are private fields, so they are set through
            // SetField.
            SetField(movement, "_maxForce", 5f);
            var camera = new GameObject("Camera").AddComponent<PlayerCamera>();
            var arm = new GameObject("Arm").transform;
            arm.SetParent(camera.transform);
            SetField(camera, "_arm", arm);
            SetField(camera, "_horizontalMaxRange", 20f);
            SetField(camera, "_verticalMaxRange", 20f);

            SceneManager.RegisterScene(FIRST_SCENE, () =>
            {
                // Runs only when the first scene loads and uses this Start call's arguments. With
                // alreadyInLevel, the level's objects are also made here in the debug scene;
                // otherwise no level objects are made here.
                var starter = new GameObject("DebugGameStarter").AddComponent<DebugGameStarter>();
                SetField(starter, "_alreadyInLevel", alreadyInLevel);
                SetField(starter, "_levelToLoad", levelId);
                SetField(starter, "_characterToLoad", characterId);
                SetField(starter, "_movementPrefab", movement);
                SetField(starter, "_cameraPrefab", camera);
                if (alreadyInLevel)
                    MakeLevel(levelId);
            });
            Host.Boot(FIRST_SCENE);
        }

        /// <summary>The time, the loaded scenes, then the ball, camera arm and character, or no player</summary>
        public static string Describe()
        {
            var scenes = new List<string>();
            for (var i = 0; i < SceneManager.sceneCount; i++)
                scenes.Add(Path.GetFileNameWithoutExtension(SceneManager.GetSceneAt(i).path));
            // The time is formatted with two decimals, and scenes are listed by file name without
            // extension, for example scenes=[Debug, level-1].
            var line = $"t={Time.time:F2} scenes=[{string.Join(", ", scenes)}] ";

            var movement = Object.FindObjectOfType<PlayerMovement>();
            var camera = Object.FindObjectOfType<PlayerCamera>();
            var character = Object.FindObjectOfType<PlayerCharacter>();
            // If any one of the three objects is missing, only the time and the scenes are
            // reported.
            if (movement == null || camera == null || character == null)
                return line + "no player";
            var animator = character.GetComponentInChildren<Animator>();
            return line + $"ball={movement.transform.position} velocity={movement.BallBody.velocity} " +
                   $"arm={camera.armTransform.rotation} character={character.transform.rotation} " +
                   $"Speed={animator.GetFloat("Speed"):F2} Falling={animator.GetBool("Falling")}";
        }

        /// <summary>A level's scene content: its Level with data and spawn point, and a kill box around the play area</summary>
        private static void MakeLevel(string levelId)
        {
            var killBox = new GameObject("KillBox").AddComponent<KillBox>();
            var box = killBox.GetComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(KILL_BOX_SIZE, KILL_BOX_SIZE, KILL_BOX_SIZE);

            var level = new GameObject("Level").AddComponent<Level>();
            // A level id that is not in the table throws KeyNotFoundException here, which can
            // happen when Start is given an unknown id with alreadyInLevel.
            level.Data = new LevelData { Timer = _levels[levelId].Timer };
            level.SpawnPoint = new GameObject("SpawnPoint").transform;
            level.SpawnPoint.position = _levels[levelId].Spawn;
            level.SpawnPoint.SetParent(level.transform);
            SetField(level, "_killBox", killBox);
        }

        /// <summary>
        /// The file path is the streaming assets folder joined with the id, and a second build with
        /// the same id replaces the earlier entry in Bundles.
        /// </summary>
        private static void MakeBundle(string id, Dictionary<string, Object> assets, params string[] scenePaths) =>
            Bundles[id] = AssetBundle.Build(Path.Combine(Application.streamingAssetsPath, id), assets, scenePaths);

        /// <summary>Sets a serialized field, as the engine's loader does</summary>
        private static void SetField(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
