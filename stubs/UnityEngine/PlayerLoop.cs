// Stand-in for Unity's player loop and Time. It is not Unity: the host runs each frame with one
// call, and the tests clear the scene with another.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Frame timing, as the scripts read it.
    /// </summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    /// <summary>
    /// Runs frames: fixed steps with physics, then Update, LateUpdate, OnGUI and the end-of-frame
    /// destroys. Messages are found by name, as Unity finds them.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<MonoBehaviour> _started = new HashSet<MonoBehaviour>();
        private static float _fixedAccumulator;

        public static void RunFrame(float deltaTime)
        {
            foreach (MonoBehaviour behaviour in ActiveBehaviours().Where(b => _started.Add(b)))
            {
                Send(behaviour, "Start");
            }

            _fixedAccumulator += deltaTime;
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-5f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }

            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Broadcast("Update");
            Broadcast("LateUpdate");
            Broadcast("OnGUI");
            Keyboard.current.EndFrame();
            Mouse.current.EndFrame();
            Object.FlushDestroyed();
        }

        /// <summary>
        /// Clears every object, the clock and the physics state, for tests.
        /// </summary>
        public static void Reset()
        {
            Object.ClearAll();
            _started.Clear();
            _fixedAccumulator = 0f;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Physics.Reset();
        }

        internal static void Send(Component target, string message, object argument = null)
        {
            Type type = target.GetType();
            if (!_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == (argument == null ? 0 : 1));
                }
                _messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, argument == null ? null : new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                // Unity logs a script's exception and goes on with the frame.
                Console.Error.WriteLine(e.InnerException);
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in ActiveBehaviours())
            {
                if (behaviour)
                {
                    Send(behaviour, message);
                }
            }
        }

        private static MonoBehaviour[] ActiveBehaviours()
        {
            return Object.Live.OfType<MonoBehaviour>().Where(b => b && b.enabled && b.gameObject.activeInHierarchy).ToArray();
        }
    }
}
