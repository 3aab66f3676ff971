// A plain stand-in for the Unity engine: the player's frame loop. Frames advance a fixed 1/60 s; input is queued
// between frames and delivered in the next one (polled Input state, then one OnGUI pass per event).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerHost
    {
        static readonly List<Event> queue = new List<Event>();
        static Vector2 at; static int buttons; // pointer and held buttons as queued so far

        /// <summary>The project's settings: company, product, version and a 1920x1080 window.</summary>
        public static void Init()
        {
            // A new start (a test's new session) begins with an empty scene and no pending quit or input.
            foreach (var g in GameObject.all.ToArray()) Object.DestroyImmediate(g);
            queue.Clear(); buttons = 0; Application.quitRequested = false; Application.exitCode = 0; Application.openedURLs.Clear();
            Application.companyName = "ZenneVik"; Application.productName = "Rogue Racing Unity"; Application.version = "0.1.13";
            Screen.Set(1920, 1080);
        }
        /// <summary>True once the game called Application.Quit; ExitCode is the code it gave.</summary>
        public static bool QuitRequested => Application.quitRequested;
        public static int ExitCode => Application.exitCode;
        /// <summary>The URLs the game opened through Application.OpenURL.</summary>
        public static IReadOnlyList<string> OpenedURLs => Application.openedURLs;
        public static void BeforeSceneLoad() => Behaviours.RunInitializeMethods(RuntimeInitializeLoadType.BeforeSceneLoad);
        public static void AfterSceneLoad() => Behaviours.RunInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad);

        /// <summary>One frame: time, input, Start/Update/LateUpdate, an OnGUI pass per queued event, the Repaint pass, end of frame, deferred destroys.</summary>
        public static void Frame()
        {
            Screen.Apply(); Time.Advance(1 / 60f);
            var events = queue.ToArray(); queue.Clear(); Input.BeginFrame(events);
            Behaviours.RunStart(); Behaviours.RunUpdate(); Behaviours.RunLateUpdate();
            foreach (var e in events)
            {
                if (e.type == EventType.MouseMove) continue;
                var type = e.type; Event.current = e; GUI.BeginPass(); Behaviours.RunOnGUI(); GUI.EndEvent(type, e.type == EventType.Used);
            }
            Event.current = new Event { type = EventType.Repaint, at = Input.at }; GUI.BeginPass(); Behaviours.RunOnGUI(); GUI.EndRepaint();
            Behaviours.RunEndOfFrame(); Behaviours.FlushDestroy();
        }

        static void Add(EventType type, float x, float y, int button = 0, KeyCode key = KeyCode.None, char c = '\0', Vector2 delta = default)
        {
            var p = new Vector2(x, y); if (type != EventType.KeyDown && type != EventType.KeyUp) at = p;
            queue.Add(new Event { type = type, at = p, button = button, keyCode = key, character = c, delta = delta });
        }
        /// <summary>Points are canvas (= window) pixels, top-left origin.</summary>
        public static void MouseDown(float x, float y, int button = 0) { buttons |= 1 << button; Add(EventType.MouseDown, x, y, button); }
        public static void MouseUp(float x, float y, int button = 0) { buttons &= ~(1 << button); Add(EventType.MouseUp, x, y, button); }
        /// <summary>Moves the pointer; with a button held it is a MouseDrag event.</summary>
        public static void Move(float x, float y) { var d = new Vector2(x, y) - at; Add(buttons != 0 ? EventType.MouseDrag : EventType.MouseMove, x, y, buttons == 2 ? 1 : 0, delta: d); }
        public static void Key(KeyCode key, bool down = true) => Add(down ? EventType.KeyDown : EventType.KeyUp, at.x, at.y, key: key);
        /// <summary>Each character as a KeyDown carrying it (newline as Return), as typed into the focused field.</summary>
        public static void Type(string text) { foreach (var c in text) Add(EventType.KeyDown, at.x, at.y, key: c == '\n' ? KeyCode.Return : KeyCode.None, c: c); }
        /// <summary>Wheel at a point; dy > 0 scrolls down (towards the user).</summary>
        public static void Scroll(float x, float y, float dy) => Add(EventType.ScrollWheel, x, y, delta: new Vector2(0, dy));
    }
}
