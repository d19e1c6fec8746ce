// Stands in for the Unity engine: objects, components and the coroutine frame loop, as the library
// uses them. No scenes and no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        /// <summary>
        /// True when the object exists and has not been destroyed.
        /// </summary>
        public static implicit operator bool(Object exists)
        {
            return (object)exists != null && !exists.destroyed;
        }

        /// <summary>
        /// Marks the object destroyed. A MonoBehaviour gets its OnDestroy call, as in the engine.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!obj)
            {
                return;
            }
            obj.destroyed = true;
            if (obj is MonoBehaviour)
            {
                MethodInfo onDestroy = obj.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                onDestroy?.Invoke(obj, null);
            }
        }

        /// <summary>
        /// There are no scenes here, so every object already outlives a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset(string text)
        {
            data = System.Text.Encoding.UTF8.GetBytes(text);
        }

        internal TextAsset(byte[] data)
        {
            this.data = data;
        }

        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    public class MonoBehaviour : Object
    {
        /// <summary>
        /// Runs the routine up to its first yield. It is then stepped once a frame; when no frame
        /// loop runs yet, this call runs one until the routine has finished.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Coroutine.Start(this, routine);
        }
    }

    /// <summary>
    /// A running routine. A yielded IEnumerator runs nested, a Coroutine is waited for until it
    /// ends, an AsyncOperation until isDone, anything else for one frame.
    /// </summary>
    public sealed class Coroutine
    {
        static readonly List<Coroutine> running = new List<Coroutine>();
        static bool frameLoopRunning;

        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        object waitingFor;
        bool finished;

        Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            if (frameLoopRunning)
            {
                coroutine.Step();
                return coroutine;
            }
            frameLoopRunning = true;
            try
            {
                coroutine.Step();
                while (!coroutine.finished)
                {
                    Thread.Sleep(1);
                    foreach (Coroutine other in running.ToArray())
                    {
                        other.Step();
                    }
                    running.RemoveAll(other => other.finished);
                }
            }
            finally
            {
                frameLoopRunning = false;
            }
            return coroutine;
        }

        void Step()
        {
            if (finished || waitingFor is Coroutine { finished: false } || waitingFor is AsyncOperation { isDone: false })
            {
                return;
            }
            waitingFor = null;
            try
            {
                // A destroyed behaviour's coroutines stop, as in the engine.
                while (owner && routines.Count > 0)
                {
                    IEnumerator routine = routines.Peek();
                    if (!routine.MoveNext())
                    {
                        routines.Pop();
                    }
                    else if (routine.Current is IEnumerator nested)
                    {
                        routines.Push(nested);
                    }
                    else
                    {
                        waitingFor = routine.Current;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
            finished = true;
        }
    }
}
