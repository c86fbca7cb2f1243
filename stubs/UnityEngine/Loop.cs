// Stand-in for the Unity engine's player loop, clock and input (Time, Input, KeyCode, coroutines)
// plus EngineLoop, the calls with which the example and the tests play the engine's part: step a
// frame, reset the scene. Not the engine: one Step is one frame of Start, Update, coroutines, OnGUI.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static long _frame;

        /// <summary>Seconds since the start, a fixed deltaTime a frame.</summary>
        public static float time => (float)(_frame * (double)deltaTime);
        public static float deltaTime => 0.02f;

        internal static void Advance() => _frame++;
        internal static void Reset() => _frame = 0;
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<int> _buttonsHeld = new HashSet<int>();

        /// <summary>True during the one frame after PressKey.</summary>
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetMouseButton(int button) => _buttonsHeld.Contains(button);

        // Host side: the player's hands on the keyboard and mouse.
        public static void PressKey(KeyCode key) => _pressed.Add(key);

        public static void SetMouseButton(int button, bool held)
        {
            if (held) _buttonsHeld.Add(button); else _buttonsHeld.Remove(button);
        }

        internal static void NextFrame()
        {
            _down.Clear();
            _down.UnionWith(_pressed);
            _pressed.Clear();
        }

        internal static void Reset()
        {
            _pressed.Clear();
            _down.Clear();
            _buttonsHeld.Clear();
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A running routine; it stops when its behaviour is destroyed or its object deactivated.</summary>
    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private float _resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _routine = routine; }

        internal void MoveNext()
        {
            running.Remove(this);
            if (!_routine.MoveNext()) return;
            // Anything but WaitForSeconds (null included) resumes on the next frame.
            _resumeAt = Time.time + (_routine.Current is WaitForSeconds wait ? wait.seconds : Time.deltaTime * 0.5f);
            running.Add(this);
        }

        internal static void ResumeDue()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c._owner == null || !c._owner.gameObject.activeInHierarchy) running.Remove(c);
                else if (Time.time >= c._resumeAt) c.MoveNext();
            }
        }
    }

    public static class EngineLoop
    {
        /// <summary>Runs whole frames: Start (once), Update, due coroutines, then OnGUI.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.Advance();
                Input.NextFrame();
                List<MonoBehaviour> scripts = LiveScripts();
                foreach (MonoBehaviour s in scripts)
                    if (s.IsLive && !s.started) { s.started = true; Messages.Send(s, "Start"); }
                foreach (MonoBehaviour s in scripts)
                    if (s.IsLive) Messages.Send(s, "Update");
                Coroutine.ResumeDue();
                GUI.BeginPass();
                foreach (MonoBehaviour s in LiveScripts())
                    if (s.IsLive) Messages.Send(s, "OnGUI");
            }
        }

        /// <summary>Steps as many frames as it takes for this much game time to pass.</summary>
        public static void StepSeconds(float seconds) => Step((int)Math.Ceiling(seconds / Time.deltaTime));

        /// <summary>Destroys every object and sets the clock, input and GUI record back to the start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in SceneObjects.all.ToArray())
                if (go.transform.parent is null) Object.Destroy(go);
            Coroutine.running.Clear();
            Time.Reset();
            Input.Reset();
            GUI.BeginPass();
        }

        private static List<MonoBehaviour> LiveScripts()
        {
            var scripts = new List<MonoBehaviour>();
            foreach (GameObject go in SceneObjects.all)
                foreach (Component c in go.components)
                    if (c is MonoBehaviour mb && mb.IsLive) scripts.Add(mb);
            return scripts;
        }
    }
}
