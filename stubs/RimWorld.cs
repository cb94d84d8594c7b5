/*
 * Stand-in for the parts of RimWorld's own namespace that the mod calls: the DefOf attribute and
 * helper, biome defs, the camera jumps between map and world, the two GUI roots and the game's two
 * music managers. The managers play a song of their own on their audioSource through the Unity
 * stand-in, so the mod's Harmony prefixes on these methods really hold the game's music back.
 * Every method the mod patches is kept out of JIT inlining so the patch always runs.
 */
using System;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public static class DefOfHelper
    {
        public static void EnsureInitializedInCtor(Type defOf)
        {
        }
    }

    public class BiomeDef : Def
    {
    }

    public static class CameraJumper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryShowWorld()
        {
            if (Current.ProgramState != ProgramState.Playing || WorldRendererUtility.CurrentWorldRenderMode == WorldRenderMode.Planet)
            {
                return false;
            }
            WorldRendererUtility.CurrentWorldRenderMode = WorldRenderMode.Planet;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryHideWorld()
        {
            if (WorldRendererUtility.CurrentWorldRenderMode != WorldRenderMode.Planet)
            {
                return false;
            }
            WorldRendererUtility.CurrentWorldRenderMode = WorldRenderMode.None;
            return true;
        }
    }

    public class UIRoot_Entry : UIRoot
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UIRootOnGUI() => base.UIRootOnGUI();
    }

    public class UIRoot_Play : UIRoot
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UIRootOnGUI() => base.UIRootOnGUI();
    }

    public class MusicManagerPlay
    {
        private static readonly AudioClip GameSong = new("Game song", 180f);

        public AudioSource audioSource = new GameObject("MusicAudioSourceDummy").AddComponent<AudioSource>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MusicUpdate()
        {
            if (!audioSource.isPlaying)
            {
                StartNewSong();
                return;
            }
            audioSource.volume = Prefs.VolumeMusic;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartNewSong() => PlaySong(GameSong);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaySong(AudioClip song)
        {
            audioSource.clip = song;
            audioSource.volume = Prefs.VolumeMusic;
            audioSource.Play();
        }
    }

    public class MusicManagerEntry
    {
        private static readonly AudioClip MenuSong = new("Menu theme", 240f);

        public AudioSource audioSource = new GameObject("MusicManagerEntryAudioSource").AddComponent<AudioSource>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MusicManagerEntryUpdate()
        {
            if (!audioSource.isPlaying)
            {
                StartPlaying();
                return;
            }
            audioSource.volume = Prefs.VolumeMusic;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPlaying()
        {
            audioSource.clip = MenuSong;
            audioSource.volume = Prefs.VolumeMusic;
            audioSource.Play();
        }
    }
}
