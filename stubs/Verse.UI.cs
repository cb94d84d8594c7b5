/*
 * Stand-in for RimWorld's immediate-mode GUI in Verse: text measuring, widgets, tooltips, windows
 * and the window stack. Nothing is drawn. Each widget reacts to Event.current the way the game's
 * widgets do (buttons on a mouse-up over them, sliders to a mouse-down or drag, text fields to keys
 * once clicked), and each window keeps a record of what its last pass drew so the host program can
 * show it and aim clicks at it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GameFont
    {
        Tiny,
        Small,
        Medium,
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;

        /// <summary>Every character is as wide as its font's fixed width.</summary>
        public static Vector2 CalcSize(string text)
        {
            float charWidth = Font == GameFont.Tiny ? 6f : Font == GameFont.Small ? 7f : 10f;
            return new Vector2((text ?? string.Empty).Length * charWidth, charWidth * 2f + 4f);
        }
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect)
        {
            Event current = Event.current;
            return current != null && rect.Contains(current.mousePosition) && GUI.Clip.Contains(current.screenPosition);
        }
    }

    public static class TooltipHandler
    {
        /// <summary>
        /// Empty in this stub; the game shows the text as a tooltip while the mouse is over the
        /// rect.
        /// </summary>
        public static void TipRegion(Rect rect, string text)
        {
        }
    }

    public static class GenUI
    {
        public static Rect ExpandedBy(this Rect rect, float margin) => new(rect.x - margin, rect.y - margin, rect.width + margin * 2f, rect.height + margin * 2f);
    }

    /// <summary>One widget drawn in a window's last pass; the rect is in the window's content coordinates.</summary>
    public class DrawnWidget
    {
        public DrawnWidget(string kind, Rect rect, string text)
        {
            Kind = kind;
            Rect = rect;
            Text = text;
        }

        public string Kind { get; }
        public Rect Rect { get; }
        public string Text { get; }
    }

    public static class Widgets
    {
        /// <summary>The list the current pass records into, set by the window stack.</summary>
        internal static List<DrawnWidget> drawn;
        internal static Vector2 recordOrigin;
        private static string activeSlider;

        public static void Label(Rect rect, string label) => Record("Label", rect, label);

        public static bool ButtonText(Rect rect, string label)
        {
            Record("Button", rect, label);
            return ButtonInvisible(rect);
        }

        public static bool ButtonInvisible(Rect rect)
        {
            Event current = Event.current;
            if (current != null && current.type == EventType.MouseUp && Mouse.IsOver(rect))
            {
                current.Use();
                return true;
            }
            return false;
        }

        public static string TextField(Rect rect, string text)
        {
            Record("TextField", rect, text);
            int id = Key(rect).GetHashCode() | 1;
            Event current = Event.current;
            if (current != null && current.type == EventType.MouseDown && Mouse.IsOver(rect))
            {
                GUIUtility.keyboardControl = id;
                current.Use();
            }
            else if (current != null && current.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Only Backspace at the end and appending a typed character are handled; the Unity
                // text field the game uses also moves a cursor, selects, and deletes inside the
                // text.
                if (current.keyCode == KeyCode.Backspace && text.Length > 0)
                {
                    text = text.Substring(0, text.Length - 1);
                }
                else if (current.character != '\0')
                {
                    text += current.character;
                }
                current.Use();
            }
            return text;
        }

        public static float HorizontalSlider(Rect rect, float value, float min, float max, bool middleAlignment = false, string label = null, string leftAlignedLabel = null, string rightAlignedLabel = null, float roundTo = -1f)
        {
            string id = Key(rect);
            Event current = Event.current;
            bool pressed = current != null && current.type == EventType.MouseDown && Mouse.IsOver(rect);
            if (pressed || (current != null && activeSlider == id && (current.type == EventType.MouseDrag || current.type == EventType.MouseUp)))
            {
                activeSlider = current.type == EventType.MouseUp ? null : id;
                value = min + Mathf.Clamp01((current.mousePosition.x - rect.x) / rect.width) * (max - min);
                if (roundTo > 0f)
                {
                    value = (float)Math.Round(value / roundTo) * roundTo;
                }
                current.Use();
            }
            // The label arguments and middleAlignment are ignored here, while the game draws those
            // labels around the bar.
            Record("Slider", rect, value.ToString("0.##"));
            return value;
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
            // viewRect is ignored and no scrollbars or wheel scrolling exist in this stub; the
            // game's scroll view draws scrollbars and scrolls on the wheel.
            Vector2 origin = GUI.Offset + outRect.position;
            GUI.BeginGroup(origin - scrollPosition, new Rect(origin.x, origin.y, outRect.width, outRect.height));
        }

        public static void EndScrollView() => GUI.EndGroup();

        /// <summary>
        /// This and the other box and highlight methods draw nothing here, unlike the game's, which
        /// paint the rect.
        /// </summary>
        public static void DrawBox(Rect rect, int thickness = 1)
        {
        }

        public static void DrawBoxSolid(Rect rect, Color color)
        {
        }

        public static void DrawBoxSolidWithOutline(Rect rect, Color solidColor, Color outlineColor)
        {
        }

        public static void DrawHighlight(Rect rect)
        {
        }

        private static string Key(Rect rect) => (rect.position + GUI.Offset).ToString() + rect.width + "x" + rect.height;

        private static void Record(string kind, Rect rect, string text)
        {
            // Only what can be seen is recorded: a widget whose centre lies outside the current
            // window or scroll view cannot be clicked.
            if (!GUI.Clip.Contains(rect.center + GUI.Offset))
            {
                return;
            }
            Vector2 topLeft = rect.position + GUI.Offset - recordOrigin;
            drawn?.Add(new DrawnWidget(kind, new Rect(topLeft.x, topLeft.y, rect.width, rect.height), text ?? string.Empty));
        }
    }

    public abstract class Window
    {
        public const float Margin = 18f;

        public Rect windowRect;
        public string optionalTitle;
        public bool doCloseX;
        public bool draggable;
        public bool forcePause;
        public bool absorbInputAroundWindow;
        public bool preventCameraMotion = true;
        public bool closeOnAccept = true;
        public bool closeOnCancel = true;

        /// <summary>What the last pass drew, for the host program.</summary>
        public List<DrawnWidget> Drawn { get; private set; } = new();

        public virtual Vector2 InitialSize => new(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        public virtual void PreClose()
        {
        }

        /// <summary>The screen point where content coordinates (0, 0) lie.</summary>
        public Vector2 ContentOrigin => windowRect.position + new Vector2(Margin, Margin);

        internal void WindowOnGUI()
        {
            List<DrawnWidget> pass = new();
            Widgets.drawn = pass;
            Widgets.recordOrigin = ContentOrigin;
            GUI.BeginGroup(ContentOrigin, windowRect);
            try
            {
                Rect inRect = new(0f, 0f, windowRect.width - Margin * 2f, windowRect.height - Margin * 2f);
                if (doCloseX && Widgets.ButtonText(new Rect(inRect.xMax - 18f, 0f, 18f, 18f), "X"))
                {
                    Find.WindowStack.TryRemove(this);
                }
                DoWindowContents(inRect);
            }
            finally
            {
                GUI.EndGroup();
                Widgets.drawn = null;
                Drawn = pass;
            }
        }
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new();

        public IReadOnlyList<Window> Windows => windows;

        public Window Top => windows.LastOrDefault();

        public void Add(Window window)
        {
            Vector2 size = window.InitialSize;
            // Windows are centred on a fixed 1920 by 1080 screen, while the game centres on the
            // actual UI size. For example, a 900 by 700 settings dialog lands at (510, 190).
            window.windowRect = new Rect((1920f - size.x) / 2f, (1080f - size.y) / 2f, size.x, size.y);
            windows.Add(window);
        }

        /// <summary>
        /// doCloseSound is ignored here; the game plays the window's close sound when it is true.
        /// </summary>
        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!windows.Contains(window))
            {
                return false;
            }
            window.PreClose();
            windows.Remove(window);
            return true;
        }

        public T WindowOfType<T>() where T : Window => windows.OfType<T>().FirstOrDefault();

        /// <summary>Gives the current event to each window, the top one first, as overlapping windows take input.</summary>
        internal void WindowStackOnGUI()
        {
            foreach (Window window in windows.AsEnumerable().Reverse().ToList())
            {
                window.WindowOnGUI();
            }
        }
    }

    public abstract class UIRoot
    {
        public WindowStack windows = new();

        public virtual void UIRootOnGUI() => windows.WindowStackOnGUI();
    }

    /// <summary>The game's Options > Mod Settings page for one mod.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            optionalTitle = mod.SettingsCategory();
            doCloseX = true;
        }

        public override Vector2 InitialSize => new(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width - 30f, 35f), optionalTitle);
            Text.Font = GameFont.Small;
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }

        public override void PreClose() => mod.WriteSettings();
    }
}
