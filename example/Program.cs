/*
 * The example program: loads the mod from --mod-root (default: the current folder) with its
 * settings in --config (default: a folder under the system temp folder) and reads one command a
 * line from standard input. Type "help" for the commands.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using OrbitalMusic.Example;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

string modRoot = Directory.GetCurrentDirectory();
string config = Path.Combine(Path.GetTempPath(), "OrbitalMusicConfig");
// Arguments are read in pairs, so a trailing flag with no value is ignored, an unknown flag is
// skipped along with the word after it, and a flag given twice keeps its last value.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--mod-root")
    {
        modRoot = args[i + 1];
    }
    else if (args[i] == "--config")
    {
        config = args[i + 1];
    }
}

const string Help = "commands: menu | game [biomeDefName] | world | map | odyssey on|off | musicvolume <0-1> | key <KeyCode> | "
    + "click <text> [#n] | drag <x1> <y1> <x2> <y2> | type <text> | wait <seconds> | show | audio | settings | close | quit";
Console.WriteLine($"Loading the mod from {Path.GetFullPath(modRoot)}, settings in {config}");
// The host must exist before the first frame, because its constructor sets the entry root and
// loads the mod; the single frame after it gives that root one GUI pass before the first command
// is read.
GameHost host = new(modRoot, config);
host.Frame();
Console.WriteLine(Help);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splitting drops runs of spaces for the command word, but rest keeps the argument text as
    // typed after it, so "click Mod Settings" gives rest "Mod Settings".
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    string rest = line.Trim().Substring(words[0].Length).Trim();
    try
    {
        // Cases that end in break get one more repaint frame at the bottom of the loop. Cases
        // whose host call already runs its own frames (key, click, drag, type, wait) use continue,
        // and so do cases that only print.
        switch (words[0])
        {
            case "menu":
                host.Menu();
                Console.WriteLine("> main menu");
                break;
            case "game":
                host.Game(words.Length > 1 ? words[1] : "TemperateForest");
                Console.WriteLine($"> game on a {Find.CurrentMap.Biome.defName} map");
                break;
            case "world":
                Console.WriteLine("> show world: " + (CameraJumper.TryShowWorld() ? "shown" : "not changed"));
                break;
            case "map":
                Console.WriteLine("> hide world: " + (CameraJumper.TryHideWorld() ? "hidden" : "not changed"));
                break;
            // The guard sends a missing or misspelt on/off to the default case, which prints the
            // usage error instead of changing the flag.
            case "odyssey" when words.Length == 2 && (words[1] == "on" || words[1] == "off"):
                ModsConfig.OdysseyActive = words[1] == "on";
                Console.WriteLine("> Odyssey " + words[1]);
                break;
            case "musicvolume":
                // The value is parsed with the invariant culture, so a dot is always the decimal
                // separator, and it is clamped: "1.5" is stored as 1.00 and "-2" as 0.00.
                Prefs.VolumeMusic = Mathf.Clamp01(float.Parse(rest, CultureInfo.InvariantCulture));
                Console.WriteLine($"> music volume preference {Prefs.VolumeMusic:0.00}");
                break;
            case "key":
                host.Key(Enum.Parse<KeyCode>(rest, true));
                Console.WriteLine("> key " + rest);
                continue;
            case "click":
                int occurrence = 1;
                string text = rest;
                // A trailing "#n" counts only when there are more than two words, so "click #2"
                // looks for a widget with the text "#2". For "click OK #2", rest is "OK #2",
                // cutting the two characters of "#2" leaves "OK ", and trimming gives "OK" with
                // occurrence 2.
                if (words.Length > 2 && words[^1].StartsWith('#'))
                {
                    occurrence = int.Parse(words[^1].Substring(1));
                    text = rest.Substring(0, rest.Length - words[^1].Length).Trim();
                }
                Console.WriteLine(host.Click(text, occurrence) ? "> clicked " + text : "error: no widget \"" + text + "\" in the top window");
                continue;
            // Drag needs a top window because the host maps points through its content origin;
            // with no window, or without exactly four numbers, the command falls to the default
            // error.
            case "drag" when words.Length == 5 && host.TopWindow != null:
                float[] p = words.Skip(1).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                host.Drag(new Vector2(p[0], p[1]), new Vector2(p[2], p[3]));
                Console.WriteLine("> dragged");
                continue;
            case "type":
                Console.WriteLine(host.Type(rest) ? "> typed " + rest : "error: no text field in the top window");
                continue;
            case "wait":
                host.Wait(float.Parse(rest, CultureInfo.InvariantCulture));
                Console.WriteLine($"> clock {Time.realtimeSinceStartup:0.00}s");
                continue;
            case "show":
                Console.WriteLine(host.Show());
                continue;
            case "audio":
                Console.WriteLine(GameHost.Audio());
                continue;
            case "settings":
                Console.WriteLine(host.OpenSettings() ? "> opened mod settings" : "error: no mod has a settings page");
                break;
            case "close":
                Console.WriteLine(host.CloseTop() ? "> closed the top window" : "error: no window is open");
                break;
            case "quit":
                // Returning from the top-level code ends the program, as end of input does when
                // ReadLine gives null.
                return;
            case "help":
                Console.WriteLine(Help);
                continue;
            default:
                Console.WriteLine("error: unknown command or bad arguments: " + line.Trim());
                continue;
        }
        host.Frame();
    }
    catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
    {
        // Only parse failures are caught, such as "musicvolume" with no value (FormatException) or
        // "key Foo" (ArgumentException from Enum.Parse); any other exception ends the program.
        Console.WriteLine("error: bad argument: " + exception.Message);
    }
}
