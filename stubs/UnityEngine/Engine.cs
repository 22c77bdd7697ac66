// Stand-in for Unity's frame loop, Time, Input and Debug log, written for this mod's callers (Engine is stand-in only).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // One frame: Time advances, FixedUpdate (one fixed step), the physics step, Update, LateUpdate,
    // then the pending Destroys, then the one-frame input is cleared.
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static bool InFrame;
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, Messages> messages = new Dictionary<Type, Messages>();

        private sealed class Messages
        {
            public MethodInfo Awake, Start, FixedUpdate, Update, LateUpdate, OnDestroy;
            public int Order;
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();
            InControl.OneAxisInputControl.BeginFrame();
            InFrame = true;
            try
            {
                Pass(m => m.FixedUpdate);
                Physics.Step(Time.fixedDeltaTime);
                Pass(m => m.Update);
                Pass(m => m.LateUpdate);
            }
            finally
            {
                InFrame = false;
                while (PendingDestroy.Count > 0)
                {
                    Object[] list = PendingDestroy.ToArray();
                    PendingDestroy.Clear();
                    foreach (Object o in list) DestroyNow(o);
                }
                Input.EndFrame();
                InControl.OneAxisInputControl.EndFrame();
            }
        }

        private static void Pass(Func<Messages, MethodInfo> pick)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                Messages m = For(b.GetType());
                if (!b.engineStarted)
                {
                    b.engineStarted = true;
                    Call(b, m.Start);
                    if (!b.isActiveAndEnabled) continue;
                }
                Call(b, pick(m));
            }
        }

        // Ordered by [DefaultExecutionOrder] (lower first), then by creation.
        internal static void Register(MonoBehaviour b)
        {
            // Unity promises no order among scripts that share an execution order, so the creation
            // order kept here holds only in this stub.
            b.engineOrder = For(b.GetType()).Order;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].engineOrder > b.engineOrder) i--;
            behaviours.Insert(i, b);
        }

        internal static void Awake(MonoBehaviour b) => Call(b, For(b.GetType()).Awake);

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                DestroyTree(g);
                g.transform.SetParentRaw(null);
                Scene.RemoveAll(x => x.destroyed);
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o is Component c)
            {
                c.go?.components.Remove(c);
                Kill(c);
            }
            else o.destroyed = true;
        }

        private static void DestroyTree(GameObject g)
        {
            foreach (Transform child in g.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component c in g.components.ToArray()) Kill(c);
            g.destroyed = true;
        }

        private static void Kill(Component c)
        {
            if (c is MonoBehaviour b && behaviours.Remove(b)) Call(b, For(b.GetType()).OnDestroy);
            c.destroyed = true;
        }

        // A behaviour's exception is logged, as Unity does, and the loop goes on.
        private static void Call(MonoBehaviour b, MethodInfo mi)
        {
            if (mi == null) return;
            try { mi.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogError(e); }
        }

        private static Messages For(Type t)
        {
            if (!messages.TryGetValue(t, out Messages m))
            {
                m = new Messages
                {
                    Awake = Method(t, "Awake"), Start = Method(t, "Start"), FixedUpdate = Method(t, "FixedUpdate"),
                    Update = Method(t, "Update"), LateUpdate = Method(t, "LateUpdate"), OnDestroy = Method(t, "OnDestroy"),
                    Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                };
                messages[t] = m;
            }
            return m;
        }

        private static MethodInfo Method(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null && !mi.IsGenericMethodDefinition) return mi;
            }
            return null;
        }
    }

    // The clock the frames advance, not the wall clock.
    public static class Time
    {
        private static double clock;
        public static float time { get; private set; }
        /// <summary>
        /// Every frame sets deltaTime to fixedDeltaTime, so each frame lasts 0.02 s of game time.
        /// In Unity, deltaTime follows the real length of each frame.
        /// </summary>
        public static float deltaTime { get; private set; } = 0.02f;
        /// <summary>
        /// The setter is private here, so the step stays at 0.02 s. Unity lets code assign
        /// fixedDeltaTime to change the physics step.
        /// </summary>
        public static float fixedDeltaTime { get; private set; } = 0.02f;
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance()
        {
            clock += fixedDeltaTime;
            time = realtimeSinceStartup = (float)clock;
            deltaTime = fixedDeltaTime;
            frameCount++;
        }
    }

    public static class Debug
    {
        // (level, text); level is "LOG", "WARN" or "ERROR".
        public static Action<string, string> Sink = (level, text) => Console.Out.WriteLine(level + " " + text);
        public static void Log(object message) => Sink?.Invoke("LOG", Text(message));
        public static void LogWarning(object message) => Sink?.Invoke("WARN", Text(message));
        public static void LogError(object message) => Sink?.Invoke("ERROR", Text(message));
        private static string Text(object message) => message == null ? "Null" : message.ToString();
    }

    /// <summary>
    /// Only three keys are declared, numbered from zero. Unity's KeyCode has many more with other
    /// values (H is 104 there), so casts between KeyCode and int differ.
    /// </summary>
    public enum KeyCode { H, LeftShift, RightShift }

    /// <summary>
    /// This enum has no members here, while Unity's lists LeftFoot, RightFoot, LeftHand and
    /// RightHand.
    /// </summary>
    public enum AvatarIKGoal { }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), pending = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        // Stand-in: the key goes down during the next frame only.
        public static void Press(KeyCode key) { pending.Add(key); }
        // Stand-in: the key stays held until released.
        public static void Hold(KeyCode key, bool held) { if (held) Input.held.Add(key); else Input.held.Remove(key); }
        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pending);
            pending.Clear();
        }
        internal static void EndFrame() { down.Clear(); }
    }
}
