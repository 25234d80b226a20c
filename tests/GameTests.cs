using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Gashappon.Example;
using Gashappon.General;
using Gashappon.InGame;
using Gashappon.Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Gashappon.Example.ExampleContent;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gashappon.Tests
{
    /// <summary>
    /// Each test boots the example's content through the engine stand-in and runs frames, as the example does
    /// </summary>
    public class GameTests
    {
        /// <summary>
        /// Receives everything Debug.LogError prints, since the constructor points Console.Error
        /// here; tests search it for expected or forbidden messages.
        /// </summary>
        private readonly StringWriter _errors = new StringWriter();

        public GameTests()
        {
            // Each test gets a new empty temporary folder, so nothing saved under
            // persistentDataPath by an earlier test can be read back.
            Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
            Application.isEditor = false;
            // Cleared so a test never starts with the game mode left by an earlier one.
            Game.GameMode = null;
            Console.SetError(_errors);
        }

        /// <summary>
        /// Holds the axis at value for count frames and then sets it back to 0; each frame is 0.02
        /// s, so Frames(60, "Move-Vertical", 1f) is 1.2 s of game time with forward input. With no
        /// axis it only runs frames.
        /// </summary>
        private static void Frames(int count, string axis = null, float value = 0f)
        {
            if (axis != null)
                Input.SetAxis(axis, value);
            for (var i = 0; i < count; i++)
                Host.Frame();
            if (axis != null)
                Input.SetAxis(axis, 0f);
        }

        /// <summary>
        /// Passes when the distance between the two points is below the tolerance, 0.001 by
        /// default, and reports both points otherwise.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
            Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

        private static Vector3 Spawn => Object.FindObjectOfType<Level>().SpawnPoint.position;
        /// <summary>
        /// Null once no live PlayerMovement is left, which is how the tests detect that the player
        /// was removed.
        /// </summary>
        private static PlayerMovement Ball => Object.FindObjectOfType<PlayerMovement>();

        [Fact]
        public void BootStartsTheServices()
        {
            Start("", CHARACTER);

            Assert.NotNull(Game.GetService<InputService>());
            Assert.NotNull(Game.GetService<AssetService>());
            // The test expects a lookup by the IService interface itself to give null.
            Assert.Null(Game.GetService<IService>());
        }

        [Fact]
        public void AssetCatalogueGivesTheIndexEntriesByBundleId()
        {
            Start("", CHARACTER);
            var assets = Game.GetService<AssetService>();

            Assert.Equal(WORLD, ((LevelMetadata)assets.GetAssetDatabase(AssetType.Levels)[SHORT_LEVEL]).WorldIdToLoad);
            Assert.IsType<WorldMetadata>(assets.GetAssetDatabase(AssetType.Worlds)[WORLD]);
            Assert.IsType<CharacterMetadata>(Assert.Single(assets.GetAssetDatabase(AssetType.Characters)).Value);
        }

        [Fact]
        public void CharacterLoadsGiveTheBundlePrefab()
        {
            Start("", CHARACTER);
            var assets = Game.GetService<AssetService>();
            var meta = (CharacterMetadata)assets.GetAssetDatabase(AssetType.Characters)[CHARACTER];

            var prefab = assets.LoadCharacter(meta).GetCharacter();
            GameObject loaded = null;
            assets.LoadCharacterAsync(meta, handle => handle.GetCharacterAsync(c => loaded = c));
            // Async loads complete only inside Host.Frame, which completes pending operations at
            // its start. Two frames are run for the nested LoadCharacterAsync and
            // GetCharacterAsync calls.
            Frames(2);

            Assert.NotNull(prefab.GetComponent<PlayerCharacter>());
            // The async path is expected to give the very same prefab object as the synchronous
            // load.
            Assert.Same(prefab, loaded);
        }

        [Fact]
        public void LevelAndWorldHandlesGiveTheirScenes()
        {
            Start("", CHARACTER);
            var assets = Game.GetService<AssetService>();
            var level = assets.LoadLevel((LevelMetadata)assets.GetAssetDatabase(AssetType.Levels)[LEVEL]);
            var worldMeta = (WorldMetadata)assets.GetAssetDatabase(AssetType.Worlds)[WORLD];
            SceneBundleHandle world = null, again = null;
            assets.LoadWorldAsync(worldMeta, h => world = h);
            assets.LoadWorldAsync(worldMeta, h => again = h);

            // Queued as a pending AsyncOperation, so the level scene is loaded only after the next
            // frame completes it.
            SceneManager.LoadSceneAsync(level.GetScenePath(), LoadSceneMode.Additive);
            Assert.False(level.IsSceneLoaded());
            Frames(1);

            Assert.Equal("Assets/Levels/level-1.unity", level.GetScene().path);
            Assert.True(level.IsSceneLoaded());
            Assert.Equal("Assets/Worlds/world-1.unity", world.GetScenePath());
            Assert.Equal(world.GetScenePath(), again.GetScenePath());
            Assert.False(world.IsSceneLoaded());
            // The world is requested twice before any frame. Both callbacks are expected to get
            // the same scene path, and no bundle load error may be logged.
            Assert.DoesNotContain("[AssetBundle] Unable to load", _errors.ToString());
        }

        [Fact]
        public void BundlesLiveWhileTheirHandlesDo()
        {
            Start("", CHARACTER);
            var assets = Game.GetService<AssetService>();
            var unloaded = new List<string>();
            assets.BundleUnloaded += unloaded.Add;
            var threads = new HashSet<int>();
            assets.BundleUnloaded += _ => threads.Add(Environment.CurrentManagedThreadId);
            var character = (CharacterMetadata)assets.GetAssetDatabase(AssetType.Characters)[CHARACTER];
            var level = (LevelMetadata)assets.GetAssetDatabase(AssetType.Levels)[LEVEL];
            var world = (WorldMetadata)assets.GetAssetDatabase(AssetType.Worlds)[WORLD];

            // Once the only handle to the character bundle is collected and a frame runs, the
            // bundle is expected to be unloaded, and that is the first and only unload so far.
            Drop(() => assets.LoadCharacter(character, true));
            Assert.Equal(new[] { CHARACTER }, unloaded);
            var kept = assets.LoadCharacter(character, true);
            var keptLevel = assets.LoadLevel(level, true);
            Drop(() => assets.LoadWorld(world));
            assets.UnloadUnusedBundles();
            // The kept handles hold the character and level bundles. The assertion also expects
            // the world bundle to be loaded after UnloadUnusedBundles, although its handle was
            // dropped.
            Assert.Equal((true, true, true), (Bundles[CHARACTER].isLoaded, Bundles[LEVEL].isLoaded, Bundles[WORLD].isLoaded));

            assets.ForceUnloadBundle(character);
            // A forced unload empties handles that are still held: the character handle gives
            // null, and the level handle gives an empty scene path and no loaded scene.
            Assert.Null(kept.GetCharacter());
            assets.ForceUnloadBundle(level);
            Assert.Equal("", keptLevel.GetScenePath());
            Assert.False(keptLevel.IsSceneLoaded());
            Assert.Null(kept.GetCharacter());
            // Finalizers run on the runtime's finalizer thread, yet every BundleUnloaded call,
            // including the one caused by Drop's collection, is expected on the test thread.
            Assert.Equal(new[] { Environment.CurrentManagedThreadId }, threads);
        }

        /// <summary>Makes a handle in a call of its own, drops it, collects it and runs the frame that releases it</summary>
        private static void Drop(Func<BundleHandle> load)
        {
            Make(load);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Host.Frame();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Make(Func<BundleHandle> load) => load();

        [Fact]
        public void InputConfigIsTheDefaultUntilSavedAndTheSavedOneOutsideTheEditor()
        {
            Start("", CHARACTER);
            var input = Game.GetService<InputService>();
            Input.SetAxis("Camera-Horizontal", 1f);
            // With the default config (controller, sensitivity 0.75), a camera axis of 1 reads 1 ×
            // 0.75 = 0.75.
            Assert.Equal(0.75f, input.GetHorizontalCamera());

            input.SetControlType(InputService.ControlTypes.Keyboard);
            input.SetCameraSensitivity(2f);
            Input.SetAxis("Move-Horizontal-K", 0.5f);
            Input.SetAxis("Move-Vertical-K", -1f);
            // In keyboard mode, movement comes from the "-K" axes. The camera is expected to read
            // 0 although Camera-Horizontal is still 1.
            Assert.Equal((0.5f, -1f, 0f), (input.GetHorizontalMove(), input.GetVerticalMove(), input.GetHorizontalCamera()));

            var saved = InputConfig.LoadConfig();
            // Outside the editor, LoadConfig gives back what the setters saved: keyboard controls
            // and sensitivity 2.
            Assert.Equal((InputService.ControlTypes.Keyboard, 2f), (saved.Controls, saved.CameraSensitivity));
            Application.isEditor = true;
            var inEditor = InputConfig.LoadConfig();
            // In the editor, LoadConfig is expected to give the defaults whatever was saved.
            Assert.Equal((InputService.ControlTypes.Controller, 0.75f), (inEditor.Controls, inEditor.CameraSensitivity));
        }

        [Fact]
        public void DebugStartLoadsTheLevelAndWorldAndSpawnsThePlayer()
        {
            Start(SHORT_LEVEL, CHARACTER);
            // Three frames are run for the level and world loads and the player spawn, which
            // complete as frames pass.
            Frames(3);

            var ball = Ball;
            Assert.Equal("Assets/Levels/level-2.unity", ball.gameObject.scene.path);
            Assert.True(Bundles[WORLD].isLoaded);
            AssertNear(Spawn, ball.transform.position);
            // One frame more, so the character and camera have moved to the ball at the spawn.
            Frames(1);
            AssertNear(Spawn, Object.FindObjectOfType<PlayerCharacter>().transform.position);
            AssertNear(Spawn, Object.FindObjectOfType<PlayerCamera>().transform.position);
        }

        [Fact]
        public void DebugStartInAnOpenLevelLoadsItsWorldAndSpawnsThePlayer()
        {
            Start(SHORT_LEVEL, CHARACTER, alreadyInLevel: true);
            Frames(3);

            Assert.True(Bundles[WORLD].isLoaded);
            // The level scene is already open, so its bundle is expected to stay unloaded while
            // the world's is loaded.
            Assert.False(Bundles[SHORT_LEVEL].isLoaded);
            AssertNear(Spawn, Ball.transform.position);
        }

        [Fact]
        public void DebugStartWithoutLevelLoadsNothing()
        {
            Start("", CHARACTER);
            Frames(3);

            Assert.Contains("[DebugGameMode] Could not load level, no level given", _errors.ToString());
            Assert.Null(Ball);
            Assert.False(Bundles[LEVEL].isLoaded);
        }

        [Fact]
        public void BallIsPushedAlongTheArmAndKeepsItsSpeedOnceFast()
        {
            Start(LEVEL, CHARACTER);
            // Four frames are run for the level to load and the player to spawn before any input
            // is given.
            Frames(4);

            Frames(60, "Move-Vertical", 1f);
            var body = Ball.BallBody;
            // With only forward input, the ball has moved straight along +z with no sideways
            // speed.
            Assert.True(body.velocity.x == 0f && body.velocity.z > 5f);
            Frames(20, "Move-Vertical", 1f);
            var speed = body.velocity.magnitude;
            Assert.True(speed >= PlayerMovement.FALL_MAGNITUDE);
            Frames(20, "Move-Horizontal", 1f);
            // Once its speed is at least FALL_MAGNITUDE, steering only turns the ball: its speed
            // stays the same to three decimals while x velocity grows past 1.
            Assert.Equal(speed, body.velocity.magnitude, 3);
            Assert.True(body.velocity.x > 1f);
        }

        [Fact]
        public void CameraFollowsSpinsWithWrapAndTiltsWithinItsRanges()
        {
            Start(LEVEL, CHARACTER);
            Frames(4);
            var camera = Object.FindObjectOfType<PlayerCamera>();
            var progress = typeof(PlayerCamera).GetField("_camSpinProgress", BindingFlags.Instance | BindingFlags.NonPublic);

            Frames(70, "Camera-Horizontal", 1f);
            // 70 frames × 0.75 × 0.02 s add 1.05, and passing 1 takes 1 off, leaving 0.05.
            Assert.Equal(70 * 0.75f * Time.deltaTime - 1f, (float)progress.GetValue(camera), 3);
            Frames(140, "Camera-Horizontal", -1f);
            // 140 frames back subtract 2.1: 0.05 − 2.1 = −2.05, and two wraps of 1 give −0.05, the
            // expected −1.05 + 1.
            Assert.Equal(-70 * 0.75f * Time.deltaTime + 1f, (float)progress.GetValue(camera), 3);

            Frames(160, "Move-Horizontal", 1f);
            var tilt = camera.armTransform.localRotation.eulerAngles;
            // Long sideways input is expected to tilt the arm to a z angle between 19 and 20
            // degrees.
            Assert.InRange(tilt.z, 19f, 20f);
            Frames(10, "Move-Vertical", 1f);
            AssertNear(Ball.transform.position, camera.transform.position);
        }

        [Fact]
        public void CharacterFollowsAndTurnsTowardTheBallAndAnimates()
        {
            Start(LEVEL, CHARACTER);
            Frames(4);
            var character = Object.FindObjectOfType<PlayerCharacter>();
            var animator = character.GetComponentInChildren<Animator>();

            Frames(150, "Move-Horizontal", 1f);
            // After moving toward +x, the character faces about 90 degrees of yaw. Its animator's
            // Speed is exactly the ball's speed.
            Assert.InRange(character.transform.rotation.eulerAngles.y, 85f, 95f);
            Assert.Equal(Ball.BallBody.velocity.magnitude, animator.GetFloat("Speed"));
            AssertNear(Ball.transform.position, character.transform.position);
            Assert.False(animator.GetBool("Falling"));

            Ball.BallBody.velocity = new Vector3(0f, -8f, 0f);
            Frames(1);
            // A downward velocity of 8 is enough to set Falling after one frame.
            Assert.True(animator.GetBool("Falling"));
        }

        [Fact]
        public void LevelRulesReachTheGameModeThroughLevelAndKillBox()
        {
            Start(SHORT_LEVEL, CHARACTER);
            Frames(4);
            new GameObject("Bare").AddComponent<KillBox>().GetComponent<BoxCollider>().isTrigger = true;
            var stranger = new GameObject("Stranger").AddComponent<Rigidbody>();
            // The stranger needs a Collider, because OnTriggerExit is only sent for a body that
            // has one, and it goes to the box's behaviours.
            stranger.gameObject.AddComponent<Collider>();
            Ball.BallBody.velocity = new Vector3(0f, 0f, 1f);
            Frames(1);

            stranger.transform.position = new Vector3(0f, 0f, 30f);
            // The stranger began at the origin, inside the bare box (size 1, centred on the
            // origin). Moving it to z 30 makes it leave the box, so the KillBox with no action
            // logs its error.
            Frames(1);
            Assert.Contains("[Killbox] No fallout action setup, cannot call it!", _errors.ToString());
            Assert.True(Ball.transform.position.z > Spawn.z);
            Ball.transform.position = new Vector3(0f, 1f, 30f);
            Frames(1);
            // Placing the ball at z 30 is expected to send it back to the spawn and stop it.
            AssertNear(Spawn, Ball.transform.position);
            Assert.Equal(Vector3.zero, Ball.BallBody.velocity);

            Frames(140);
            Assert.NotNull(Ball);
            Frames(10);
            // The ball is still there after 140 more frames (2.8 s) and gone within 10 more (3.0
            // s), so the short level ends between those times.
            Assert.Null(Ball);

            Start(LEVEL, CHARACTER);
            Frames(4);
            // A pressed key lasts one frame, since Host.Frame clears the pressed keys at its end.
            // In that frame, pressing C removes the ball.
            Input.PressKey(KeyCode.C);
            Frames(1);
            Assert.Null(Ball);

            Start(SHORT_LEVEL, CHARACTER);
            Frames(152);
            Input.PressKey(KeyCode.C);
            Frames(1);
            // Pressing C after the short level has already ended is expected to remove nothing
            // more and to throw no exception.
            Assert.Null(Ball);
            Assert.DoesNotContain("Exception", _errors.ToString());
        }

        [Fact]
        public void EndingTheGameRemovesItAndItsBundlesOnceCollected()
        {
            Start(LEVEL, CHARACTER);
            Frames(4);
            Game.GameMode.LevelComplete();
            Frames(1);

            // One frame after LevelComplete, the game's objects are destroyed and only one scene
            // remains.
            Assert.Equal(1, SceneManager.sceneCount);
            Assert.Null(Object.FindObjectOfType<CoroutineRunner>());
            Assert.Null(Object.FindObjectOfType<PlayerCharacter>());
            Assert.Null(Object.FindObjectOfType<PlayerCamera>());
            Assert.Null(Ball);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Frames(1);
            // The bundles go only after their handles have been collected and a further frame has
            // run.
            Assert.False(Bundles[LEVEL].isLoaded || Bundles[WORLD].isLoaded || Bundles[CHARACTER].isLoaded);
        }

        [Fact]
        public void FollowCopiesPositionAndTheChosenRotationAxes()
        {
            Start(LEVEL, CHARACTER);
            var target = new GameObject("Target").transform;
            target.position = new Vector3(1f, 2f, 3f);
            target.rotation = Quaternion.Euler(30f, 60f, 10f);
            var follower = new GameObject("Follower").AddComponent<FollowTransform>();
            follower.SetFollowTarget(target, FollowTransform.CopyAxis.Y | FollowTransform.CopyAxis.Z);
            Frames(2);

            AssertNear(target.position, follower.transform.position);
            // Only the Y and Z rotation axes are copied: from Euler(30, 60, 10), the follower gets
            // (0, 60, 10) and the target's position.
            AssertNear(new Vector3(0f, 60f, 10f), follower.transform.rotation.eulerAngles, 0.01f);
        }
    }
}
