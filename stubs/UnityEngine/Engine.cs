// A plain stand-in for the Unity engine: the player loop (lifecycle messages, coroutines, plain
// physics), time, input, logs, data folders, resources, JSON and the attributes the game uses.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>What the host program calls to play the engine's part: boot, run frames, reset</summary>
    public static class Host
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<GameObject> Doomed = new List<GameObject>();
        internal static readonly List<AsyncOperation> Pending = new List<AsyncOperation>();
        private static readonly List<Routine> _routines = new List<Routine>();
        private static readonly HashSet<(BoxCollider, Rigidbody)> _inside = new HashSet<(BoxCollider, Rigidbody)>();
        private static readonly MainThreadContext _mainThread = new MainThreadContext();
        private static int _frame;

        /// <summary>The main thread's context: what other threads post to it runs in a later frame, after the coroutines</summary>
        private class MainThreadContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> Posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue((d, state));
        }

        private class Routine
        {
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public object Wait;
            public int Frame;
        }

        /// <summary>Runs every RuntimeInitializeOnLoadMethod, BeforeSceneLoad ones first, then loads the first scene</summary>
        public static void Boot(string firstScenePath)
        {
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (Method: m, Attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethod>()))
                .Where(m => m.Attribute != null)
                .OrderBy(m => m.Attribute.LoadType != RuntimeInitializeLoadType.BeforeSceneLoad);
            SynchronizationContext.SetSynchronizationContext(_mainThread);
            foreach (var (method, _) in methods.ToList())
                method.Invoke(null, null);
            var firstScene = SceneManager.LoadSceneAsync(firstScenePath, LoadSceneMode.Single);
            Pending.Remove(firstScene);
            firstScene.Complete();
        }

        /// <summary>One frame: async operations done, Start, FixedUpdate, physics, Update, coroutines, posted work, LateUpdate, destruction</summary>
        public static void Frame()
        {
            _frame++;
            Time.time += Time.deltaTime;
            var done = Pending.ToList();
            Pending.Clear();
            done.ForEach(op => op.Complete());
            foreach (var behaviour in Live<MonoBehaviour>().Where(b => !b._started).ToList())
            {
                behaviour._started = true;
                Send(behaviour, "Start");
            }
            // FixedUpdate runs exactly once per frame here, whereas Unity runs it zero or more
            // times per frame as fixed steps fall due.
            SendAll("FixedUpdate");
            StepPhysics();
            SendAll("Update");
            foreach (var routine in _routines.ToList())
            {
                if (_routines.Contains(routine) && routine.Frame != _frame && !(routine.Wait is AsyncOperation { isDone: false }))
                    Step(routine);
            }
            while (_mainThread.Posted.TryDequeue(out var post))
                Guard(() => post.Callback(post.State));
            SendAll("LateUpdate");
            foreach (var obj in Doomed.ToList())
                DestroyNow(obj);
            Doomed.Clear();
            Input.KeysDown.Clear();
        }

        /// <summary>Forgets every object, scene, bundle and input, after the handles of earlier runs are finalized, and drops what they posted</summary>
        public static void Reset()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            _mainThread.Posted.Clear();
            Objects.Clear();
            Doomed.Clear();
            Pending.Clear();
            _routines.Clear();
            _inside.Clear();
            SceneManager.Reset();
            AssetBundle.Reset();
            Input.Reset();
            Time.time = 0f;
            _frame = 0;
        }

        internal static IEnumerable<T> Live<T>() =>
            Objects.Where(o => o.IsLive).SelectMany(o => o.Components).OfType<T>();

        internal static void Send(Component component, string message, object argument = null)
        {
            var method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
                Guard(() => method.Invoke(component, method.GetParameters().Length == 0 ? null : new[] { argument }));
        }

        /// <summary>Logs what the game's code throws and goes on, as the engine does</summary>
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError((e as TargetInvocationException)?.InnerException ?? e);
            }
        }

        private static void SendAll(string message)
        {
            foreach (var behaviour in Live<MonoBehaviour>().Where(b => b._started && b.enabled).ToList())
                Send(behaviour, message);
        }

        private static void StepPhysics()
        {
            var bodies = Live<Rigidbody>().ToList();
            foreach (var body in bodies)
            {
                body.velocity += body._force * Time.deltaTime;
                body._force = Vector3.zero;
                body.transform.position += body.velocity * Time.deltaTime;
            }
            foreach (var box in Live<BoxCollider>().Where(b => b.isTrigger).ToList())
            {
                foreach (var body in bodies)
                {
                    if (box.Contains(body.transform.position))
                        _inside.Add((box, body));
                    else if (_inside.Remove((box, body)) && body.GetComponent<Collider>() is Collider other)
                        foreach (var behaviour in box.gameObject.Components.OfType<MonoBehaviour>().ToList())
                            Send(behaviour, "OnTriggerExit", other);
                }
            }
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator enumerator)
        {
            var routine = new Routine { Owner = owner };
            routine.Stack.Push(enumerator);
            _routines.Add(routine);
            Step(routine);
        }

        internal static void StopCoroutines(MonoBehaviour owner) => _routines.RemoveAll(r => r.Owner == owner);

        /// <summary>Runs the routine to its next yield: null waits a frame, an AsyncOperation until done, an IEnumerator runs nested</summary>
        private static void Step(Routine routine)
        {
            try
            {
                while (routine.Stack.Count > 0)
                {
                    var top = routine.Stack.Peek();
                    if (!top.MoveNext())
                        routine.Stack.Pop();
                    else if (top.Current is IEnumerator nested)
                        routine.Stack.Push(nested);
                    else
                    {
                        // Any yielded value other than an IEnumerator or an unfinished
                        // AsyncOperation waits just one frame, unlike Unity, which honours yield
                        // instructions such as WaitForSeconds.
                        routine.Wait = top.Current;
                        routine.Frame = _frame;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            _routines.Remove(routine);
        }

        private static void DestroyNow(GameObject obj)
        {
            foreach (var child in obj.transform.Children.ToList())
                DestroyNow(child.gameObject);
            obj.transform.SetParent(null, false);
            obj._scene = null;
            Objects.Remove(obj);
            _routines.RemoveAll(r => r.Owner.gameObject == obj);
        }
    }

    public static class Time
    {
        /// <summary>Every frame is one fixed step</summary>
        public static float deltaTime => 0.02f;
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        C = 99,
    }

    /// <summary>The device: the host sets an axis, or presses a key for one frame</summary>
    public static class Input
    {
        private static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static float GetAxis(string axisName) => _axes.TryGetValue(axisName, out var value) ? value : 0f;
        /// <summary>
        /// Same as GetAxis here; in Unity, GetAxis is smoothed by the axis settings and GetAxisRaw
        /// is not.
        /// </summary>
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);

        public static void SetAxis(string axisName, float value) => _axes[axisName] = value;
        public static void PressKey(KeyCode key) => KeysDown.Add(key);

        internal static void Reset()
        {
            _axes.Clear();
            KeysDown.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Application
    {
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath { get; set; } = AppContext.BaseDirectory;
        public static bool isEditor { get; set; }
    }

    public static class Resources
    {
        /// <summary>Reads Resources/path.json beside the program into a new T; null where there is none</summary>
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            return File.Exists(file) ? JsonUtility.FromJson<T>(File.ReadAllText(file)) : null;
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json writes public properties as well as public fields and skips private
        /// SerializeField fields. Unity's JsonUtility uses public and SerializeField fields and no
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), _options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, _options);
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad,
        BeforeSceneLoad,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethod : Attribute
    {
        public RuntimeInitializeLoadType LoadType { get; }

        public RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) => LoadType = loadType;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type Type { get; }

        public RequireComponent(Type type) => Type = type;
    }

    public class CreateAssetMenu : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public class SerializeField : Attribute
    {
    }

    public class Header : Attribute
    {
        public Header(string header) { }
    }

    public class Space : Attribute
    {
    }
}
