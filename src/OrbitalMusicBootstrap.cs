/*
 * On game startup, applies all Harmony patches in this assembly and logs a confirmation.
 */
using Verse;

namespace OrbitalMusic;

[StaticConstructorOnStartup]
public static class OrbitalMusicBootstrap
{
    static OrbitalMusicBootstrap()
    {
        new HarmonyLib.Harmony("selretor.orbitalmusic").PatchAll();
        Log.Message("[OrbitalMusic] Harmony patches initialized.");
    }
}
