// Stand-in for Behaviour, MonoBehaviour, coroutines, Time and the player loop of the Unity engine:
// one frame runs Update, the coroutines, LateUpdate, then the end-of-frame destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] private readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>Runs to the first yield now; the rest runs frame by frame after Update.</summary>
        public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) coroutines.Add(routine); }

        public void StopAllCoroutines() { coroutines.Clear(); }

        /// <summary>Calls a message method (Awake, Update, …) by name, as Unity does; an exception
        /// is logged and the game goes on.</summary>
        internal static void Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
                messages[key] = method = target is MonoBehaviour ? key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) : null;
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException ex) { System.Console.WriteLine("Exception in " + key.Item1.Name + "." + message + ": " + ex.InnerException); }
        }

        internal static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (var behaviour in Running()) if (behaviour) Send(behaviour, "Update");
            foreach (var behaviour in Running())
                foreach (var routine in behaviour.coroutines.ToArray())
                    if (!(routine.Current is AsyncOperation operation && !operation.isDone) && !routine.MoveNext()) behaviour.coroutines.Remove(routine);
            foreach (var behaviour in Running()) if (behaviour) Send(behaviour, "LateUpdate");
            DestroyDoomed();
        }

        private static MonoBehaviour[] Running() { return Live.OfType<MonoBehaviour>().Where(x => x && x.enabled && x.gameObject.activeInHierarchy).ToArray(); }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>The game's version, set by the game at start.</summary>
        public static string version { get; internal set; }

        /// <summary>The system browser is not here: the URL is printed.</summary>
        public static void OpenURL(string url) { System.Console.WriteLine("Open URL: " + url); }
    }
}
