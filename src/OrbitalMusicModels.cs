/*
 * Declares three enums without explicit values, so each first member is zero and is what an
 * uninitialized field of that type holds.
 */
using UnityEngine;

namespace OrbitalMusic
{
    public enum OrbitalMusicPlaybackContext
    {
        None,
        Orbital,
        Surface,
        Menu,
    }

    public enum OrbitalMusicTrackLoadState
    {
        NotRequested,
        Loading,
        Loaded,
        Failed,
    }

    public enum OrbitalMusicShortcutTarget
    {
        None,
        Window,
        PlayPause,
        Previous,
        Next,
    }
}
