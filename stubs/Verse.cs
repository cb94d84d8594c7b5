/*
 * Stand-in for the parts of RimWorld's Verse namespace that the mod calls outside the GUI: the mod
 * and settings base classes, the Scribe system (which here reads and writes one plain XML file per
 * mod settings class), the game's program state and roots, maps, defs, key bindings, preferences
 * and the log. It is not the game; it holds what the host program sets and does the small part of
 * the game's work that the mod depends on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Holds the game state that the host program sets: program state, current root, map, music
    /// preference and Odyssey flag. The Scribe helpers read and write each mod settings class as
    /// one XML file in GenFilePaths.ConfigFolderPath, running ExposeData while the static node and
    /// saving fields are set. Log writes to the console here instead of to the game's log.
    /// </summary>
    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);

        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public static class GenFilePaths
    {
        /// <summary>Where each mod's settings file lives; the host program sets it.</summary>
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "OrbitalMusicConfig");
    }

    public class ModContentPack
    {
        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
        }

        public string RootDir { get; }

        public string FolderName => Path.GetFileName(RootDir.TrimEnd('/', '\\'));
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData()
        {
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        public ModContentPack Content { get; }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                string path = SettingsPath(typeof(T));
                if (File.Exists(path))
                {
                    Scribe.Load(path, modSettings);
                }
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings != null)
            {
                Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
                Scribe.Save(SettingsPath(modSettings.GetType()), modSettings);
            }
        }

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }

        public virtual string SettingsCategory() => string.Empty;

        private string SettingsPath(Type settingsType) =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + (Content?.FolderName ?? "Unknown") + "_" + settingsType.Name + ".xml");
    }

    public enum LookMode
    {
        Undefined,
        Value,
    }

    /// <summary>Holds the element being written or read while ExposeData runs.</summary>
    public static class Scribe
    {
        internal static XElement node;
        internal static bool saving;

        internal static void Save(string path, ModSettings settings)
        {
            node = new XElement("SettingsBlock");
            saving = true;
            try
            {
                settings.ExposeData();
                node.Save(path);
            }
            finally
            {
                node = null;
                saving = false;
            }
        }

        internal static void Load(string path, ModSettings settings)
        {
            node = XElement.Load(path);
            try
            {
                settings.ExposeData();
            }
            finally
            {
                node = null;
            }
        }

        internal static XElement Null(string label) => new(label, new XAttribute("IsNull", "True"));

        internal static bool IsNull(XElement element) => (string)element.Attribute("IsNull") == "True";

        internal static string Write(object value) => value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();

        internal static T Read<T>(string text)
        {
            Type type = typeof(T);
            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, text.Trim());
            }
            return type == typeof(string) ? (T)(object)text : (T)Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.node == null)
            {
                return;
            }

            if (Scribe.saving)
            {
                if (!EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    Scribe.node.Add(value == null ? Scribe.Null(label) : new XElement(label, Scribe.Write(value)));
                }
                return;
            }

            XElement element = Scribe.node.Element(label);
            value = element == null ? defaultValue : Scribe.IsNull(element) ? default : Scribe.Read<T>(element.Value);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            if (Scribe.node == null)
            {
                return;
            }

            if (Scribe.saving)
            {
                Scribe.node.Add(list == null ? Scribe.Null(label) : new XElement(label, Items(list)));
                return;
            }

            XElement element = Scribe.node.Element(label);
            list = element == null || Scribe.IsNull(element) ? null : ReadItems<T>(element);
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.node == null)
            {
                return;
            }

            if (Scribe.saving)
            {
                Scribe.node.Add(dict == null ? Scribe.Null(label) : new XElement(label, new XElement("keys", Items(dict.Keys)), new XElement("values", Items(dict.Values))));
                return;
            }

            XElement element = Scribe.node.Element(label);
            if (element == null || Scribe.IsNull(element))
            {
                dict = null;
                return;
            }

            List<K> keys = ReadItems<K>(element.Element("keys"));
            List<V> values = ReadItems<V>(element.Element("values"));
            dict = new Dictionary<K, V>();
            for (int i = 0; i < keys.Count && i < values.Count; i++)
            {
                dict[keys[i]] = values[i];
            }
        }

        private static IEnumerable<XElement> Items<T>(IEnumerable<T> items) => items.Select(item => new XElement("li", Scribe.Write(item)));

        private static List<T> ReadItems<T>(XElement element) => element?.Elements("li").Select(li => Scribe.Read<T>(li.Value)).ToList() ?? new List<T>();
    }

    public enum ProgramState
    {
        Entry,
        Playing,
    }

    public static class Current
    {
        public static ProgramState ProgramState;
        public static Root Root;
    }

    public abstract class Root
    {
        public UIRoot uiRoot;
    }

    public class Root_Entry : Root
    {
        public MusicManagerEntry musicManagerEntry = new();

        public Root_Entry()
        {
            uiRoot = new UIRoot_Entry();
        }
    }

    public class Root_Play : Root
    {
        public MusicManagerPlay musicManagerPlay = new();
        public Map map;

        public Root_Play()
        {
            uiRoot = new UIRoot_Play();
        }
    }

    public static class Find
    {
        public static Root Root => Current.Root;
        public static WindowStack WindowStack => Current.Root?.uiRoot.windows;
        public static Map CurrentMap => (Current.Root as Root_Play)?.map;
        public static MusicManagerPlay MusicManagerPlay => (Current.Root as Root_Play)?.musicManagerPlay;
        public static MusicManagerEntry MusicManagerEntry => (Current.Root as Root_Entry)?.musicManagerEntry;
    }

    public class Map
    {
        public BiomeDef Biome { get; set; }
    }

    public static class Prefs
    {
        /// <summary>
        /// This is a plain settable property and nothing persists it, unlike the game's music
        /// volume preference, which is saved with the player's prefs.
        /// </summary>
        public static float VolumeMusic { get; set; } = 1f;
    }

    public static class ModsConfig
    {
        public static bool OdysseyActive { get; set; }
    }

    public class Def
    {
        public string defName;
    }

    public class DefModExtension
    {
    }

    public class KeyBindingDef : Def
    {
        public KeyCode defaultKeyCodeA;

        /// <summary>
        /// Only the def's default key A is compared here, so any key the player rebinds and the
        /// alternate key are ignored. In RimWorld the check goes through the player's key
        /// preferences.
        /// </summary>
        public bool KeyDownEvent => Event.current != null && Event.current.type == EventType.KeyDown && defaultKeyCodeA != KeyCode.None && Event.current.keyCode == defaultKeyCodeA;

        public string MainKeyLabel => defaultKeyCodeA.ToStringReadable();
    }

    public static class GenText
    {
        public static string ToStringReadable(this KeyCode key) => key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? ((int)(key - KeyCode.Alpha0)).ToString() : key.ToString();
    }
}
