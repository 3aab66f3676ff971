// A plain stand-in for the Unity engine: input events, the polled Input state, Screen and Display.
// The host (PlayerHost) queues events; each frame they update Input and are handed to OnGUI one by one.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public class Event
    {
        public EventType type; public int button; public KeyCode keyCode; public char character; public Vector2 delta;
        internal Vector2 at; // canvas point, top-left origin
        public static Event current = new Event { type = EventType.Layout };
        /// <summary>The pointer in the current GUI space (inverse GUI.matrix, minus group and scroll offsets).</summary>
        public Vector2 mousePosition => GUI.ToLocal(at);
        public void Use() => type = EventType.Used;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static Vector2 at; // canvas point, top-left origin
        static Vector2 move, wheel;
        /// <summary>Applies this frame's queued events: keys and buttons pressed/released in it, pointer, wheel.</summary>
        internal static void BeginFrame(IEnumerable<Event> events)
        {
            down.Clear(); up.Clear(); wheel = Vector2.zero; var from = at;
            foreach (var e in events)
            {
                var k = e.type == EventType.MouseDown || e.type == EventType.MouseUp ? KeyCode.Mouse0 + e.button : e.keyCode;
                if (e.type != EventType.KeyDown && e.type != EventType.KeyUp) at = e.at;
                if (e.type == EventType.MouseDown || e.type == EventType.KeyDown && k != KeyCode.None) { down.Add(k); if (e.character == 0) held.Add(k); }
                if (e.type == EventType.MouseUp || e.type == EventType.KeyUp) { up.Add(k); held.Remove(k); }
                if (e.type == EventType.ScrollWheel) wheel -= e.delta;
            }
            move = at - from;
        }
        public static bool GetKey(KeyCode k) => held.Contains(k) || down.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        /// <summary>Window pixels, bottom-left origin.</summary>
        public static Vector3 mousePosition => new Vector3(at.x, Screen.height - at.y, 0);
        /// <summary>Wheel steps this frame; y is positive away from the user.</summary>
        public static Vector2 mouseScrollDelta => wheel;
        /// <summary>"Mouse X"/"Mouse Y": pointer movement this frame (pixels × .1, y up); "Mouse ScrollWheel": wheel steps × .1.</summary>
        public static float GetAxis(string name) => name == "Mouse X" ? move.x * .1f : name == "Mouse Y" ? -move.y * .1f : name == "Mouse ScrollWheel" ? wheel.y * .1f : 0;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct Resolution { public int width, height; }

    public static class Screen
    {
        static int w = 1920, h = 1080, nextW = 1920, nextH = 1080;
        public static int width => w;
        public static int height => h;
        public static FullScreenMode fullScreenMode = FullScreenMode.Windowed;
        /// <summary>The new size takes effect from the next frame.</summary>
        public static void SetResolution(int width, int height, FullScreenMode mode) { nextW = width; nextH = height; fullScreenMode = mode; }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        internal static void Apply() { w = nextW; h = nextH; }
        internal static void Set(int width, int height) { w = nextW = width; h = nextH = height; }
    }

    public class Display
    {
        public static Display main = new Display();
        public int systemWidth = 1920, systemHeight = 1080;
    }
}
