/*
 * Hooks the game through Harmony so one controller learns when the world map is shown or hidden,
 * can hold back the built-in music, and sees each keyboard event. The world-camera and show/hide
 * patches run after the originals and only pass on notifications. The five music prefixes share
 * one rule. When the controller says vanilla music should be suppressed, they hand the running
 * music manager to it and return false, so Harmony skips the original method. Otherwise they
 * return true and the game runs unchanged. The two GUI postfixes run on each interface pass, in
 * game and on the entry screen, and send the current event through the controller.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace OrbitalMusic
{
    [HarmonyPatch(typeof(WorldRenderer), "CheckActivateWorldCamera")]
    public static class WorldRenderer_CheckActivateWorldCamera_Patch
    {
        /// <summary>
        /// Runs after each call of the original and receives nothing about its outcome, so the
        /// controller has to work out for itself whether the orbital state changed.
        /// </summary>
        public static void Postfix()
        {
            OrbitalMusicController.NotifyOrbitalStateMaybeChanged();
        }
    }

    [HarmonyPatch(typeof(CameraJumper), "TryShowWorld")]
    public static class CameraJumper_TryShowWorld_Patch
    {
        /// <summary>
        /// __result is the original's return value, injected by Harmony; the controller is told
        /// only when the world view was actually shown.
        /// </summary>
        public static void Postfix(bool __result)
        {
            if (__result)
            {
                OrbitalMusicController.NotifyWorldShown();
            }
        }
    }

    [HarmonyPatch(typeof(CameraJumper), "TryHideWorld")]
    public static class CameraJumper_TryHideWorld_Patch
    {
        /// <summary>
        /// As with showing, a failed hide attempt sends no notification.
        /// </summary>
        public static void Postfix(bool __result)
        {
            if (__result)
            {
                OrbitalMusicController.NotifyWorldHidden();
            }
        }
    }

    [HarmonyPatch(typeof(MusicManagerPlay), "MusicUpdate")]
    public static class MusicManagerPlay_MusicUpdate_Patch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips MusicUpdate entirely, so the vanilla player
        /// neither advances nor picks songs while suppressed; the instance is passed so the
        /// controller can act on that particular manager.
        /// </summary>
        public static bool Prefix(MusicManagerPlay __instance)
        {
            if (!OrbitalMusicController.ShouldSuppressVanillaMusic())
            {
                return true;
            }

            OrbitalMusicController.SuppressVanillaMusicManager(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MusicManagerPlay), "StartNewSong")]
    public static class MusicManagerPlay_StartNewSong_Patch
    {
        /// <summary>
        /// Song start is blocked on its own as well, which also covers calls to it that do not come
        /// through MusicUpdate.
        /// </summary>
        public static bool Prefix(MusicManagerPlay __instance)
        {
            if (!OrbitalMusicController.ShouldSuppressVanillaMusic())
            {
                return true;
            }

            OrbitalMusicController.SuppressVanillaMusicManager(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MusicManagerPlay), "PlaySong")]
    public static class MusicManagerPlay_PlaySong_Patch
    {
        /// <summary>
        /// PlaySong gets the same guard, so each vanilla route to starting a song checks the
        /// controller first.
        /// </summary>
        public static bool Prefix(MusicManagerPlay __instance)
        {
            if (!OrbitalMusicController.ShouldSuppressVanillaMusic())
            {
                return true;
            }

            OrbitalMusicController.SuppressVanillaMusicManager(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MusicManagerEntry), "MusicManagerEntryUpdate")]
    public static class MusicManagerEntry_MusicManagerEntryUpdate_Patch
    {
        /// <summary>
        /// The entry-screen music manager gets the same rule for both its update and its start.
        /// </summary>
        public static bool Prefix(MusicManagerEntry __instance)
        {
            if (!OrbitalMusicController.ShouldSuppressVanillaMusic())
            {
                return true;
            }

            OrbitalMusicController.SuppressVanillaMusicManager(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MusicManagerEntry), "StartPlaying")]
    public static class MusicManagerEntry_StartPlaying_Patch
    {
        public static bool Prefix(MusicManagerEntry __instance)
        {
            if (!OrbitalMusicController.ShouldSuppressVanillaMusic())
            {
                return true;
            }

            OrbitalMusicController.SuppressVanillaMusicManager(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(UIRoot_Play), "UIRootOnGUI")]
    public static class UIRoot_Play_UIRootOnGUI_Patch
    {
        public static void Postfix()
        {
            // Order sets priority. Shortcut capture gets first claim on the event, then transport
            // keys, then the window toggle. Once one claims it, the event is Used so other GUI
            // code ignores it, and the later checks are skipped.
            Event currentEvent = Event.current;
            if (OrbitalMusicController.TryCaptureShortcut(currentEvent))
            {
                currentEvent.Use();
                return;
            }

            if (OrbitalMusicController.TryHandleTransportShortcut(currentEvent))
            {
                currentEvent.Use();
                return;
            }

            if (OrbitalMusicController.IsToggleShortcutEvent(currentEvent))
            {
                OrbitalMusicController.ToggleControlWindow();
                currentEvent.Use();
                return;
            }

            // Reached only when no shortcut consumed the event, so the state check runs on most
            // GUI passes but not on one that handled a key.
            OrbitalMusicController.NotifyOrbitalStateMaybeChanged();
        }
    }

    [HarmonyPatch(typeof(UIRoot_Entry), "UIRootOnGUI")]
    public static class UIRoot_Entry_UIRootOnGUI_Patch
    {
        public static void Postfix()
        {
            // Same routing as the in-game root, so capture, transport keys and the window toggle
            // also work on the entry screen.
            Event currentEvent = Event.current;
            if (OrbitalMusicController.TryCaptureShortcut(currentEvent))
            {
                currentEvent.Use();
                return;
            }

            if (OrbitalMusicController.TryHandleTransportShortcut(currentEvent))
            {
                currentEvent.Use();
                return;
            }

            if (OrbitalMusicController.IsToggleShortcutEvent(currentEvent))
            {
                OrbitalMusicController.ToggleControlWindow();
                currentEvent.Use();
                return;
            }

            OrbitalMusicController.NotifyOrbitalStateMaybeChanged();
        }
    }
}
