/*
 * The mod's entry point, whose constructor publishes the instance, root folder and loaded settings
 * as statics. Its settings page hands drawing to the shared panel.
 */
using Verse;

namespace OrbitalMusic
{
    public sealed class OrbitalMusicMod : Mod
    {
        public static OrbitalMusicMod Instance { get; private set; }

        public static OrbitalMusicSettings Settings { get; private set; }

        public static string ModRootDir { get; private set; }

        public OrbitalMusicMod(ModContentPack content) : base(content)
        {
            Instance = this;
            // A null content pack leaves ModRootDir null instead of throwing.
            ModRootDir = content?.RootDir;
            Settings = GetSettings<OrbitalMusicSettings>();
        }

        public override void DoSettingsWindowContents(UnityEngine.Rect inRect)
        {
            OrbitalMusicPanel.Draw(inRect, false);
        }

        public override string SettingsCategory()
        {
            return "Orbital Music";
        }
    }
}
