/*
 * Plays the game's part for the mod: it loads the mod as RimWorld does (content pack, Mod
 * subclasses, DefOf fields from the mod's Defs, then every [StaticConstructorOnStartup] class) and
 * runs frames of the stand-in game. Each frame is one GUI pass of the current root with one event,
 * the current music manager's update and the world-camera check, and then moves the clock on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace OrbitalMusic.Example;

public sealed class GameHost
{
    public const float FrameSeconds = 0.05f;

    private readonly List<Mod> mods = new();
    private readonly WorldRenderer worldRenderer = new();
    private Vector2 mouse = new(0f, 0f);

    public GameHost(string modRoot, string configDir)
    {
        GenFilePaths.ConfigFolderPath = configDir;
        Menu();
        Assembly assembly = typeof(OrbitalMusicMod).Assembly;
        ModContentPack content = new(Path.GetFullPath(modRoot));
        foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
        {
            mods.Add((Mod)Activator.CreateInstance(type, content));
        }

        List<Def> defs = LoadKeyBindingDefs(Path.Combine(content.RootDir, "Defs"));
        foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<DefOf>() != null))
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                field.SetValue(null, defs.FirstOrDefault(d => d.defName == field.Name && field.FieldType.IsInstanceOfType(d)));
            }
        }

        foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<StaticConstructorOnStartupAttribute>() != null))
        {
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }

    public Window TopWindow => Find.WindowStack.Top;

    public void Menu()
    {
        EndScene();
        Current.ProgramState = ProgramState.Entry;
        Current.Root = new Root_Entry();
    }

    public void Game(string biomeDefName = "TemperateForest")
    {
        EndScene();
        Current.ProgramState = ProgramState.Playing;
        Current.Root = new Root_Play { map = new Map { Biome = new BiomeDef { defName = biomeDefName } } };
    }

    /// <summary>One frame; <paramref name="input"/> is the frame's GUI event, a repaint when null.</summary>
    public void Frame(Event input = null)
    {
        Event.current = input ?? new Event { type = EventType.Repaint };
        Event.current.screenPosition = mouse;
        Current.Root.uiRoot.UIRootOnGUI();
        Find.MusicManagerEntry?.MusicManagerEntryUpdate();
        Find.MusicManagerPlay?.MusicUpdate();
        if (Current.ProgramState == ProgramState.Playing)
        {
            worldRenderer.CheckActivateWorldCamera();
        }
        Time.realtimeSinceStartup += FrameSeconds;
    }

    public void Wait(float seconds)
    {
        float end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end - FrameSeconds / 2f)
        {
            Frame();
        }
    }

    /// <summary>A KeyDown through one GUI pass, then a repaint frame that draws the result.</summary>
    public void Key(KeyCode key, char character = '\0')
    {
        Frame(new Event { type = EventType.KeyDown, keyCode = key, character = character });
        Frame();
    }

    /// <summary>Mouse down and up on the centre of the nth widget with this text in the top window.</summary>
    public bool Click(string text, int occurrence = 1)
    {
        Window window = TopWindow;
        DrawnWidget widget = window?.Drawn.Where(w => w.Text == text).Skip(occurrence - 1).FirstOrDefault();
        if (widget == null)
        {
            return false;
        }
        Vector2 point = widget.Rect.center;
        MouseEvent(EventType.MouseDown, point);
        MouseEvent(EventType.MouseUp, point);
        Frame();
        return true;
    }

    /// <summary>Mouse down at the first point, drag to the second and release there, in the top window's coordinates.</summary>
    public void Drag(Vector2 from, Vector2 to)
    {
        MouseEvent(EventType.MouseDown, from);
        MouseEvent(EventType.MouseDrag, to);
        MouseEvent(EventType.MouseUp, to);
        Frame();
    }

    /// <summary>Clicks the top window's text field, then types each character into it.</summary>
    public bool Type(string text)
    {
        DrawnWidget field = TopWindow?.Drawn.FirstOrDefault(w => w.Kind == "TextField");
        if (field == null)
        {
            return false;
        }
        MouseEvent(EventType.MouseDown, field.Rect.center);
        MouseEvent(EventType.MouseUp, field.Rect.center);
        foreach (char character in text)
        {
            Key(KeyCode.None, character);
        }
        return true;
    }

    /// <summary>Opens Options > Mod Settings for the first mod with a settings category.</summary>
    public bool OpenSettings()
    {
        Mod mod = mods.FirstOrDefault(m => !string.IsNullOrEmpty(m.SettingsCategory()));
        if (mod == null)
        {
            return false;
        }
        Find.WindowStack.Add(new Dialog_ModSettings(mod));
        return true;
    }

    public bool CloseTop() => TopWindow != null && Find.WindowStack.TryRemove(TopWindow);

    public string Show()
    {
        Window window = TopWindow;
        if (window == null)
        {
            return "No window is open.";
        }
        IEnumerable<string> lines = window.Drawn.Select(w => $"  {w.Kind} {w.Rect} {w.Text}");
        return $"{window.GetType().Name} \"{window.optionalTitle}\" {window.windowRect}\n" + string.Join("\n", lines);
    }

    public static string Audio() => string.Join("\n", AudioSource.All.Select(s =>
        $"{s.gameObject.name}: {s.clip?.name ?? "no clip"} {s.time:0.0}/{s.clip?.length ?? 0f:0.0}s volume {s.volume:0.00} {(s.isPlaying ? "playing" : s.isPaused ? "paused" : "stopped")}"));

    /// <summary>One frame with a mouse event at this point, in the top window's coordinates.</summary>
    public void MouseEvent(EventType type, Vector2 contentPoint)
    {
        mouse = TopWindow.ContentOrigin + contentPoint;
        Frame(new Event { type = type });
    }

    /// <summary>Leaving a scene stops its music manager and drops it, as a scene load does.</summary>
    private static void EndScene()
    {
        AudioSource old = Find.MusicManagerPlay?.audioSource ?? Find.MusicManagerEntry?.audioSource;
        old?.Stop();
        AudioSource.All.Remove(old);
        WorldRendererUtility.CurrentWorldRenderMode = WorldRenderMode.None;
    }

    private static List<Def> LoadKeyBindingDefs(string defsDir)
    {
        if (!Directory.Exists(defsDir))
        {
            return new List<Def>();
        }
        return Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories)
            .SelectMany(file => XElement.Load(file).Elements("KeyBindingDef"))
            .Select(def => (Def)new KeyBindingDef
            {
                defName = (string)def.Element("defName"),
                defaultKeyCodeA = Enum.Parse<KeyCode>((string)def.Element("defaultKeyCodeA") ?? "None"),
            })
            .ToList();
    }
}
