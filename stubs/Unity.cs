// Stand-in for Unity's UnityEngine (the engine can't be had here): only what the mod calls. The host's
// part drives Time, Screen, Input and GUI.Click; GUI keeps a record of what a frame drew instead of rendering.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Abs(float v) => Math.Abs(v);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(float px, float py) => px >= x && px < xMax && py >= y && py < yMax;
        /// <summary>
        /// Unity prints a Rect as (x:…, y:…, width:…, height:…) with two decimals; this form is
        /// shorter.
        /// </summary>
        public override string ToString() => $"({x:0},{y:0} {width:0}x{height:0})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    /// <summary>
    /// These are fixed, settable fields here; in Unity they are read-only properties that report
    /// the real window size.
    /// </summary>
    public static class Screen { public static int width = 1920, height = 1080; }

    public static class Time { public static float unscaledTime; }

    public enum KeyCode { None, Escape, Return, Space, Tab, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked and hidden here, whereas Unity starts with it unlocked and
        /// visible.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public static class Input
    {
        /// <summary>The keys that went down this frame (set by the host's part).</summary>
        public static readonly HashSet<KeyCode> Down = new();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public class Texture2D { public static readonly Texture2D whiteTexture = new(); }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        /// <summary>
        /// Copies only these four settings, whereas Unity's copy constructor copies the whole
        /// style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; normal.textColor = other.normal.textColor; }
    }

    public class GUISkin { public GUIStyle label = new(), button = new(); }

    public static class GUI
    {
        public static GUISkin skin = new();
        public static Color color = Color.white;
        public static bool enabled = true;
        /// <summary>Where the player clicked this frame, if anywhere (set by the host's part).</summary>
        public static (float x, float y)? Click;
        /// <summary>What was drawn since the host's part last cleared it: texts and buttons.</summary>
        public static readonly List<(string kind, Rect rect, string text, bool enabled)> Drawn = new();

        /// <summary>
        /// Empty here, so a texture is neither drawn nor recorded in Drawn, unlike labels and
        /// buttons.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(("text", position, text, enabled));
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(("button", position, text, enabled));
            return enabled && Click is { } c && position.Contains(c.x, c.y);
        }
    }

    public class AudioClip
    {
        public int samples, channels, frequency;
        float[] _data;

        /// <summary>
        /// The clip's name and the stream flag are ignored here.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (at < 0 || at + data.Length > _data.Length) { return false; }
            for (int i = 0; i < data.Length; i++) { _data[at + i] = data[i]; }
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Stand-in for Il2CppInterop's array of an Il2Cpp value type: a managed array here.</summary>
    public class Il2CppStructArray<T> where T : unmanaged
    {
        readonly T[] _items;
        public Il2CppStructArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] => _items[i];
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}
