/*
 * Stand-in for the parts of Unity's UnityEngine module that the mod calls. It is not Unity: there
 * is no renderer and no sound device. Maths and rect types work as in Unity; GUI state is a plain
 * offset/clip stack that the Verse widget stand-ins use; time is a clock the host program moves;
 * an AudioSource keeps its clip, volume and play position on that clock instead of making sound.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x:0.#}, {y:0.#})";
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position => new(x, y);
        public Vector2 center => new(x + width / 2f, y + height / 2f);

        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;

        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}, {height:0.#})";
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1E-44f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        Repaint = 7,
        Used = 12,
    }

    /// <summary>
    /// One input event. The host sets <see cref="screenPosition"/>; <see cref="mousePosition"/>
    /// reads it relative to the current GUI group, as Unity does inside windows and scroll views.
    /// </summary>
    public class Event
    {
        public static Event current;

        public EventType type;
        public KeyCode keyCode;
        public char character;
        public Vector2 screenPosition;

        public Vector2 mousePosition => screenPosition - GUI.Offset;

        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        private static readonly Stack<(Vector2 offset, Rect clip)> groups = new();

        public static Color color = Color.white;

        /// <summary>Where the current group's origin lies on the screen.</summary>
        public static Vector2 Offset => groups.Count == 0 ? default : groups.Peek().offset;

        /// <summary>The visible part of the current group, in screen coordinates.</summary>
        public static Rect Clip => groups.Count == 0 ? new Rect(0f, 0f, 1920f, 1080f) : groups.Peek().clip;

        /// <summary>
        /// The name is ignored: this stub always clears keyboard focus, while Unity's moves focus
        /// to the control given that name.
        /// </summary>
        public static void FocusControl(string name) => GUIUtility.keyboardControl = 0;

        /// <summary>Starts a group whose origin is <paramref name="origin"/> in screen space, clipped to <paramref name="screenClip"/>.</summary>
        public static void BeginGroup(Vector2 origin, Rect screenClip)
        {
            // Unlike Unity's BeginGroup, which takes one rect in the parent group's coordinates,
            // this one takes a screen origin and a screen clip. It intersects the clip with the
            // parent's, and no overlap gives a clip of zero size.
            Rect outer = Clip;
            float x = Math.Max(outer.x, screenClip.x);
            float y = Math.Max(outer.y, screenClip.y);
            float xMax = Math.Min(outer.xMax, screenClip.xMax);
            float yMax = Math.Min(outer.yMax, screenClip.yMax);
            groups.Push((origin, new Rect(x, y, Math.Max(0f, xMax - x), Math.Max(0f, yMax - y))));
        }

        public static void EndGroup() => groups.Pop();
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    /// <summary>
    /// realtimeSinceStartup is a writable field that only the host moves, while in Unity it is a
    /// read-only property that follows real time.
    /// </summary>
    public static class Time
    {
        /// <summary>The stand-in clock in seconds; the host program moves it forward.</summary>
        public static float realtimeSinceStartup;
    }

    public static class Application
    {
        /// <summary>
        /// Only prints the URL; Unity passes it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[Application] OpenURL " + url);
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Transform parent;
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this, name = name };
            components.Add(component);
            return component;
        }
    }

    public enum AudioType
    {
        OGGVORBIS = 14,
    }

    public class AudioClip : Object
    {
        public AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    /// <summary>
    /// Plays nothing aloud: the play position runs on <see cref="Time.realtimeSinceStartup"/>
    /// while playing, wraps when looping and stops at the clip's end otherwise.
    /// </summary>
    public class AudioSource : Component
    {
        /// <summary>Every source made so far, for the host program to list.</summary>
        public static readonly List<AudioSource> All = new();

        private AudioClip clipValue;
        private float position;
        private float lastSync;
        private bool playing;
        private bool pausedValue;

        public AudioSource()
        {
            All.Add(this);
        }

        /// <summary>
        /// Stored as given, with none of the clamping to 0..1 that Unity applies to volume.
        /// </summary>
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public int priority = 128;

        public AudioClip clip
        {
            get => clipValue;
            set
            {
                Stop();
                clipValue = value;
            }
        }

        public bool isPlaying
        {
            get
            {
                Sync();
                return playing;
            }
        }

        public bool isPaused => pausedValue;

        public float time
        {
            get
            {
                Sync();
                return position;
            }
            set
            {
                Sync();
                position = Math.Max(0f, clipValue == null ? value : Math.Min(value, clipValue.length));
            }
        }

        public void Play()
        {
            Sync();
            if (clipValue == null)
            {
                return;
            }
            playing = true;
            pausedValue = false;
            lastSync = Time.realtimeSinceStartup;
        }

        public void Pause()
        {
            Sync();
            if (playing)
            {
                playing = false;
                pausedValue = true;
            }
        }

        public void UnPause()
        {
            if (pausedValue)
            {
                pausedValue = false;
                playing = true;
                lastSync = Time.realtimeSinceStartup;
            }
        }

        public void Stop()
        {
            playing = false;
            pausedValue = false;
            position = 0f;
        }

        private void Sync()
        {
            float now = Time.realtimeSinceStartup;
            if (playing && clipValue != null)
            {
                position += Math.Max(0f, now - lastSync);
                if (position >= clipValue.length)
                {
                    if (loop && clipValue.length > 0f)
                    {
                        position %= clipValue.length;
                    }
                    else
                    {
                        Stop();
                    }
                }
            }
            lastSync = now;
        }
    }
}
