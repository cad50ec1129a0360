/*
 * Stand-in for UnityEngine, which is served by no registry and can't run here: only the members
 * the plugin uses. No engine loop runs, so Engine.RunFrame is the frame that the host and the
 * tests call: it advances Time.time, resumes the coroutines that are due and carries out the
 * destroys asked for during the frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        /// <summary>As in the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the current frame; a GameObject takes its components with it.</summary>
        public static void Destroy(Object obj) => Engine.PendingDestroys.Add(obj);

        internal void MarkDestroyed()
        {
            destroyed = true;
            if (this is GameObject go) foreach (var c in go.Components) c.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        public string name;
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        /// <summary>Creates the component on this object and, as the engine does, calls its Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the coroutine to its first yield now; Engine.RunFrame resumes it when it is due.</summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Step(this, routine);
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Engine
    {
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine, float Due)> Waiting =
            new List<(MonoBehaviour, IEnumerator, float)>();

        /// <summary>One frame: time moves on by deltaSeconds, due coroutines resume, pending destroys happen.</summary>
        public static void RunFrame(float deltaSeconds = 0f)
        {
            Time.time += deltaSeconds;
            var due = Waiting.FindAll(w => w.Due <= Time.time);
            Waiting.RemoveAll(w => w.Due <= Time.time);
            // A coroutine stops with the behaviour that runs it.
            foreach (var w in due) if (w.Owner != null) Step(w.Owner, w.Routine);
            foreach (var obj in PendingDestroys) obj.MarkDestroyed();
            PendingDestroys.Clear();
        }

        internal static void Step(MonoBehaviour owner, IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            float wait = routine.Current is WaitForSeconds w ? w.Seconds : 0f;
            Waiting.Add((owner, routine, Time.time + wait));
        }
    }
}
