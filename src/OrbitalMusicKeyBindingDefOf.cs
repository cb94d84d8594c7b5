/*
 * Exposes a key binding def that RimWorld's DefOf loader fills by matching the field name to a
 * def.
 */
using RimWorld;
using Verse;

namespace OrbitalMusic
{
    [DefOf]
    public static class OrbitalMusicKeyBindingDefOf
    {
        public static KeyBindingDef OrbitalMusic_ToggleControls;

        static OrbitalMusicKeyBindingDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(OrbitalMusicKeyBindingDefOf));
        }
    }
}
