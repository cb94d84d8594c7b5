/*
 * Base for the tests. The mod keeps its state in statics, as the game loads it once, so every test
 * first re-runs itself in a fresh AssemblyLoadContext holding new copies of the mod, the stand-ins,
 * the example host and this assembly; Harmony, NVorbis and xunit stay shared. Inside, Start builds
 * a temporary mod root from the committed .ogg files and the mod's Defs, and loads the mod through
 * the example's GameHost as the game would.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using OrbitalMusic;
using OrbitalMusic.Example;
using UnityEngine;
using Verse;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrbitalMusic.Tests;

public abstract class ModTest : IDisposable
{
    private static readonly string[] OwnAssemblies = { "OrbitalMusic", "Stubs", "Example", "Tests" };
    private readonly TextWriter consoleOut = Console.Out;
    private readonly StringWriter log = new();

    protected GameHost Host;
    protected string Root;
    protected string Config;

    protected string Songs => Path.Combine(Root, "Sounds", "Songs", "OrbitalMusic");
    protected static OrbitalMusicSettings Settings => OrbitalMusicMod.Settings;
    protected string Log => log.ToString();
    protected Window Top => Host.TopWindow;

    /// <summary>True in the default context, after running the calling test in a fresh one.</summary>
    protected bool Isolated([CallerMemberName] string test = null)
    {
        if (AssemblyLoadContext.GetLoadContext(GetType().Assembly) != AssemblyLoadContext.Default)
        {
            return false;
        }

        Assembly copy = new FreshContext().LoadFromAssemblyPath(GetType().Assembly.Location);
        Type type = copy.GetType(GetType().FullName);
        object instance = Activator.CreateInstance(type);
        try
        {
            type.GetMethod(test).Invoke(instance, null);
        }
        catch (TargetInvocationException exception)
        {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
        }
        finally
        {
            ((IDisposable)instance).Dispose();
        }
        return true;
    }

    protected static string Id(string song) => "file:Sounds/Songs/OrbitalMusic/" + song + ".ogg";

    /// <summary>Writes the settings file the mod reads on load, with the given elements inside.</summary>
    protected void WriteConfig(string elements)
    {
        Prepare();
        File.WriteAllText(Path.Combine(Config, "Mod_" + Path.GetFileName(Root) + "_OrbitalMusicSettings.xml"), "<SettingsBlock>" + elements + "</SettingsBlock>");
    }

    private void Prepare()
    {
        Root ??= Directory.CreateTempSubdirectory("orbitalmusic-root").FullName;
        Config ??= Directory.CreateTempSubdirectory("orbitalmusic-config").FullName;
    }

    /// <summary>Builds a mod root holding the given songs from Data/ and loads the mod on it, on the main menu.</summary>
    protected void Start(params string[] songs)
    {
        Prepare();
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "Defs"), Path.Combine(Root, "Defs"));
        Directory.CreateDirectory(Songs);
        foreach (string song in songs)
        {
            AddSong(song);
        }
        Console.SetOut(log);
        Host = new GameHost(Root, Config);
        Host.Frame();
    }

    protected void AddSong(string song, string asName = null) =>
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", song + ".ogg"), Path.Combine(Songs, (asName ?? song) + ".ogg"), true);

    /// <summary>A game on a map, with the player window opened by its key.</summary>
    protected void OpenWindowInGame(string biome = "TemperateForest")
    {
        Host.Game(biome);
        Host.Frame();
        Host.Key(KeyCode.RightControl);
        Host.Frame();
    }

    protected void Click(string text, int occurrence = 1) => Assert.True(Host.Click(text, occurrence), "no widget \"" + text + "\" in " + Host.Show());

    protected bool Shows(string text) => Top.Drawn.Any(w => w.Text == text);

    protected static AudioSource Source(string clip) => AudioSource.All.FirstOrDefault(s => s.clip != null && s.clip.name == clip);

    protected static bool Playing(string clip) => Source(clip)?.isPlaying == true;

    protected static AudioSource GameMusic => (Find.MusicManagerPlay?.audioSource) ?? Find.MusicManagerEntry.audioSource;

    protected static Rect Widget(string text) => Find.WindowStack.Top.Drawn.First(w => w.Text == text).Rect;

    /// <summary>A point on the progress bar, which lies 27 below its label and 1/0.45 as wide, at a fraction of its width.</summary>
    protected static Vector2 ProgressBarPoint(float fraction)
    {
        Rect label = Widget("Progress");
        return new Vector2(label.x + label.width / 0.45f * fraction, label.y + 31f);
    }

    /// <summary>Drags the progress bar from its start to a fraction of it.</summary>
    protected void DragProgressTo(float fraction) => Host.Drag(ProgressBarPoint(0f), ProgressBarPoint(fraction));

    public void Dispose()
    {
        Console.SetOut(consoleOut);
        foreach (string dir in new[] { Root, Config }.Where(Directory.Exists))
        {
            Directory.Delete(dir, true);
        }
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    private sealed class FreshContext : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name) =>
            OwnAssemblies.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }
}
