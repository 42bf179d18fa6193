// Stand-in for the game engine's player loop: the harness that the host example and tests use to run
// frames, press keys and reset the host. Written for driving what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StubHost
{
    public static class Frames
    {
        /// <summary>Exceptions thrown by behaviours and coroutines; they are printed and the frame goes on, as in the engine.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>One frame: Start (first time), Update, coroutines, LateUpdate, one OnGUI pass (Repaint), then time advances by 1/30 s.</summary>
        public static void Step()
        {
            Keyboard.BeginFrame();
            UnityEngine.Networking.UnityWebRequest.PaceFrame();
            foreach (MonoBehaviour mb in Live())
                if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; Lifecycle.Call(mb, "Start"); }
            foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) Lifecycle.Call(mb, "Update");
            foreach (MonoBehaviour mb in Live())
                foreach (UnityEngine.Coroutine c in mb.coroutines.ToArray()) if (!mb.destroyed) Coroutines.Advance(c);
            foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) Lifecycle.Call(mb, "LateUpdate");
            Gui.BeginPass();
            foreach (MonoBehaviour mb in Live()) if (mb.isActiveAndEnabled) Lifecycle.Call(mb, "OnGUI");
            Gui.EndPass();
            Keyboard.EndFrame();
            UnityEngine.Time.Advance();
        }

        /// <summary>Runs frames for the given (unscaled) seconds.</summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / UnityEngine.Time.FrameSeconds - 1e-4);
            for (int i = 0; i < frames; i++) Step();
        }

        /// <summary>Runs frames until done() is true (checked before each frame) or maxSeconds of unscaled time pass.</summary>
        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            float end = UnityEngine.Time.unscaledTime + maxSeconds;
            while (true)
            {
                if (done()) return true;
                if (UnityEngine.Time.unscaledTime >= end - 1e-4f) return false;
                Step();
            }
        }

        /// <summary>Destroys every object, clears the engine's static state (input, GUI, errors, time scale back
        /// to 1; the clocks keep running, see Time.Reset), then calls every other public static
        /// StubHost.*.Reset() so tests start clean.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Registry.Objects.ToArray())
                if (go.transform.parent == null) UnityEngine.Object.Destroy(go);
            Registry.Objects.Clear();
            Keyboard.Reset();
            Gui.Reset();
            UnityEngine.Time.Reset();
            UnityEngine.EventSystems.EventSystem.current = null;
            UnityEngine.Application.systemLanguage = SystemLanguage.English;
            GUIUtility.systemCopyBuffer = "";
            Errors.Clear();
            foreach (Type type in typeof(Frames).Assembly.GetTypes())
            {
                if (type.Namespace != "StubHost" || type == typeof(Frames) || type == typeof(Keyboard) || type == typeof(Gui)) continue;
                MethodInfo reset = type.GetMethod("Reset", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                reset?.Invoke(null, null);
            }
        }

        /// <summary>Live behaviours on active objects, in creation order (a snapshot).</summary>
        private static List<MonoBehaviour> Live()
        {
            var found = new List<MonoBehaviour>();
            foreach (GameObject go in Registry.Objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour mb && !mb.destroyed) found.Add(mb);
            return found;
        }

        internal static void Report(UnityEngine.Object source, string where, Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine("[Error  : Engine] " + e.GetType().Name + " in " + source?.GetType().Name + "." + where + ": " + e.Message + "\n" + e.StackTrace);
        }
    }

    public static class Keyboard
    {
        private static readonly HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>();
        private static string pendingText = "";

        /// <summary>The keys read as pressed (GetKeyDown and GetKey) during the next frame only.</summary>
        public static void Press(params KeyCode[] keys) { foreach (KeyCode k in keys) pendingKeys.Add(k); }

        /// <summary>Text that Input.inputString returns during the next frame only.</summary>
        public static void Type(string text) { pendingText += text; }

        internal static void BeginFrame()
        {
            Input.down.Clear();
            Input.down.UnionWith(pendingKeys);
            Input.typed = pendingText;
            pendingKeys.Clear();
            pendingText = "";
        }

        internal static void EndFrame() { Input.down.Clear(); Input.typed = ""; }

        public static void Reset() { pendingKeys.Clear(); pendingText = ""; EndFrame(); }
    }
}
