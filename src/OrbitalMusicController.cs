/*
 * Plays the user's .ogg files from a songs folder under the mod root on two Unity AudioSources,
 * and decides when to play by sorting the game state into an Orbital, Surface or Menu context (or
 * None). Event hooks, the UI and per-frame callers all drive UpdatePlayback, which rescans the
 * folder on a timer, advances clip loading, starts any song that was waiting on a load, silences
 * the vanilla music managers and then steps fade volumes by real elapsed time. A song change swaps
 * the two sources, so the old song fades out on one while the new song fades in on the other. User
 * choices, per-area defaults, volumes and per-song resume positions live in
 * OrbitalMusicMod.Settings, and most setters persist them at once through WriteSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace OrbitalMusic
{
    /// <summary>
    /// All state is held in static fields, so the UI, the shortcut handlers and the update hooks
    /// all share one pair of sources, one set of fade timers and one track table.
    /// </summary>
    public static class OrbitalMusicController
    {
        /// <summary>
        /// Legacy selection values. SelectedSongDefName equal to this name maps to the file named
        /// by PrimaryLegacyFileName; other values that start with OrbitalSongPrefix are matched to
        /// a display name once the prefix is stripped (see ResolveLegacySelectedTrack).
        /// </summary>
        private const string PrimarySongDefName = "OrbitalMusic_OrbitalTheme";
        private const string OrbitalSongPrefix = "OrbitalMusic_";
        /// <summary>
        /// A track id is this prefix plus the relative path, for example
        /// "file:Sounds/Songs/OrbitalMusic/Song.ogg". These ids key favourites, hidden songs,
        /// defaults and saved times, so a renamed file counts as a new track.
        /// </summary>
        private const string FileTrackPrefix = "file:";
        private const string SongsRelativeDirectory = "Sounds/Songs/OrbitalMusic";
        private const string SupportedAudioExtension = ".ogg";
        private const string PrimaryLegacyFileName = "Hazy - Universe.ogg";
        private const float FadeSeconds = 3f;
        /// <summary>
        /// Positions within this many seconds of a track's end are turned into 0 by
        /// NormalizeTrackTime, so a resume or seek never lands in the last second of a song.
        /// </summary>
        private const float RestartNearEndThreshold = 1f;
        /// <summary>
        /// Without force, the folder is rescanned at most once per this interval while the cache is
        /// non-empty. An empty cache is rescanned on every call.
        /// </summary>
        private const float PlaylistRefreshIntervalSeconds = 2f;
        /// <summary>
        /// Minimum gap between the periodic StopVanillaMusic calls made by
        /// SuppressVanillaMusicIfNeeded. Direct starts still stop vanilla music at once.
        /// </summary>
        private const float VanillaSuppressionIntervalSeconds = 8f;
        /// <summary>
        /// Used twice: a newly observed context must hold this long before it is applied, and
        /// vanilla suppression is skipped for this long after a window shortcut.
        /// </summary>
        private const float ContextStabilitySeconds = 0.35f;
        /// <summary>
        /// Keys already reported by LogWarningOnce. Keys that embed a track id or a manager type
        /// add one entry per distinct value.
        /// </summary>
        private static readonly HashSet<string> loggedWarnings = new HashSet<string>();
        /// <summary>
        /// Every scanned track, keyed by id, kept across rescans. A track and its loaded clip are
        /// reused while the file's size and write time stay the same.
        /// </summary>
        private static readonly Dictionary<string, OrbitalMusicTrack> tracksById = new Dictionary<string, OrbitalMusicTrack>();
        /// <summary>
        /// Getter for Prefs.VolumeMusic, found through Harmony's AccessTools. When it is null,
        /// MusicPreferenceVolume falls back to full volume.
        /// </summary>
        private static readonly MethodInfo volumeMusicGetter = AccessTools.PropertyGetter(typeof(Prefs), "VolumeMusic");
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Hidden root object that parents the two sources. It is created once by
        /// EnsureAudioSources.
        /// </summary>
        private static GameObject audioHost;
        /// <summary>
        /// sourceA and sourceB are the two physical sources. currentSource and fadingSource each
        /// point at one of them and trade places on every crossfade, so the names Primary and
        /// Crossfade do not fix a role.
        /// </summary>
        private static AudioSource sourceA;
        private static AudioSource sourceB;
        private static AudioSource currentSource;
        private static AudioSource fadingSource;
        /// <summary>
        /// Track whose clip is, or was last, on currentSource. It stays set after a fade-out clears
        /// the clip, which is why the checks below pair it with currentSource.clip != null.
        /// </summary>
        private static OrbitalMusicTrack activeTrack;
        private static OrbitalMusicTrack fadingTrack;
        /// <summary>
        /// A start requested while its track was still loading. UpdatePendingStart replays it with
        /// the same resume and crossfade options. Only one is held, so a newer request replaces an
        /// older one.
        /// </summary>
        private static OrbitalMusicTrack pendingStartTrack;
        private static bool pendingStartResumeSavedTime;
        private static bool pendingStartCrossfade;
        /// <summary>
        /// Set only by PauseOrbitalAudio. Starts, resumes, fade-outs and
        /// EnableMusicForManualPlayback all clear it.
        /// </summary>
        private static bool paused;
        /// <summary>
        /// At most one of the two current-source fade flags is true; each begin method clears the
        /// other.
        /// </summary>
        private static bool currentFadeInActive;
        private static bool currentFadeOutActive;
        private static bool fadingSourceFadeOutActive;
        /// <summary>
        /// When the current source's fade-out finishes, this decides whether ReleaseVanillaMusic
        /// runs to let the game's own music come back.
        /// </summary>
        private static bool releaseVanillaWhenFadeCompletes;
        /// <summary>
        /// Elapsed time and start volume for each of the three possible fades: current fade-in,
        /// current fade-out, and the fading source's crossfade-out. Progress is measured against
        /// FadeDurationSeconds.
        /// </summary>
        private static float currentFadeElapsed;
        private static float currentFadeStartVolume;
        private static float currentFadeOutElapsed;
        private static float currentFadeOutStartVolume;
        private static float fadingSourceFadeElapsed;
        private static float fadingSourceStartVolume;
        /// <summary>
        /// Real time of the previous UpdatePlayback step. The fade starters reset it, so the first
        /// step after a start does not count idle time as fade time.
        /// </summary>
        private static float lastRealtime;
        /// <summary>
        /// Whether the applied context is anything other than None. It is kept in step with
        /// currentContext and is exposed as IsInOrbitalView.
        /// </summary>
        private static bool lastPlaybackContextState;
        /// <summary>
        /// Guards against RefreshPlaylistIfNeeded re-entering itself.
        /// </summary>
        private static bool refreshingPlaylist;
        /// <summary>
        /// Initialised to -999 so the first throttle checks pass at once after startup.
        /// </summary>
        private static float lastPlaylistRefreshRealtime = -999f;
        private static float lastVanillaSuppressionRealtime = -999f;
        private static float lastWindowShortcutRealtime = -999f;
        /// <summary>
        /// When pendingContext was first seen. ContextHasBeenStable compares it with
        /// ContextStabilitySeconds.
        /// </summary>
        private static float pendingContextSinceRealtime = -999f;
        private static OrbitalMusicPlaybackContext currentContext = OrbitalMusicPlaybackContext.None;
        private static OrbitalMusicPlaybackContext pendingContext = OrbitalMusicPlaybackContext.None;
        /// <summary>
        /// Visible order of the tracks: sorted by display name, then by id. It is rebuilt on each
        /// rescan.
        /// </summary>
        private static List<OrbitalMusicTrack> playlistCache = new List<OrbitalMusicTrack>();
        /// <summary>
        /// The shortcut slot the next key press will be bound to. None means no capture is running.
        /// </summary>
        private static OrbitalMusicShortcutTarget capturingShortcutTarget = OrbitalMusicShortcutTarget.None;

        public static bool CapturingShortcut
        {
            get { return capturingShortcutTarget != OrbitalMusicShortcutTarget.None; }
        }

        /// <summary>
        /// True for any applied context, so it is also true on the surface and in the main menu,
        /// not only in orbit.
        /// </summary>
        public static bool IsInOrbitalView
        {
            get { return lastPlaybackContextState; }
        }

        public static OrbitalMusicPlaybackContext CurrentContext
        {
            get { return currentContext; }
        }

        /// <summary>
        /// First manager found by CurrentMusicManagers, or null. Each get runs the full reflection
        /// lookup again.
        /// </summary>
        public static object MusicManager
        {
            get { return CurrentMusicManagers().FirstOrDefault(); }
        }

        /// <summary>
        /// Falls back to the selected track when nothing is loaded. Reading SelectedTrack can
        /// persist a fallback choice (see ResolveSelectedTrack).
        /// </summary>
        public static OrbitalMusicTrack CurrentTrack
        {
            get { return activeTrack ?? SelectedTrack; }
        }

        public static OrbitalMusicTrack SelectedTrack
        {
            get { return ResolveSelectedTrack(); }
        }

        /// <summary>
        /// A source that is still audible while fading out counts as not playing, so a play/pause
        /// press during a fade-out goes down the start path instead of pausing.
        /// </summary>
        public static bool IsPlaying
        {
            get
            {
                return currentSource != null && currentSource.clip != null && currentSource.isPlaying && !paused && !currentFadeOutActive;
            }
        }

        /// <summary>
        /// The checks run in priority order: disabled shows Off, even while a fade-out is still
        /// audible; then Playing, then Paused; outside any context Standby; otherwise Ready.
        /// </summary>
        public static string PlaybackStatus
        {
            get
            {
                if (!OrbitalMusicMod.Settings.MusicEnabled)
                {
                    return OrbitalMusicText.StatusOff;
                }
                if (IsPlaying)
                {
                    return OrbitalMusicText.StatusPlaying;
                }
                if (paused)
                {
                    return OrbitalMusicText.StatusPaused;
                }
                if (!IsInOrbitalView)
                {
                    return OrbitalMusicText.StatusStandby;
                }
                return OrbitalMusicText.StatusReady;
            }
        }

        /// <summary>
        /// An explicit ToggleKey override wins over the key-binding def. The literal RightControl
        /// matches the hard-wired key accepted by IsToggleShortcutEvent.
        /// </summary>
        public static string ShortcutLabel
        {
            get
            {
                if (OrbitalMusicMod.Settings.ToggleKey != KeyCode.None)
                {
                    return OrbitalMusicMod.Settings.ToggleKey.ToStringReadable();
                }
                if (OrbitalMusicKeyBindingDefOf.OrbitalMusic_ToggleControls != null)
                {
                    return OrbitalMusicKeyBindingDefOf.OrbitalMusic_ToggleControls.MainKeyLabel;
                }
                return "RightControl";
            }
        }

        /// <summary>
        /// The setting is clamped to 0-10 seconds. Zero makes FadeProgress return 1 at once, so
        /// fades become instant cuts.
        /// </summary>
        public static float FadeDurationSeconds
        {
            get { return Mathf.Clamp(OrbitalMusicMod.Settings.FadeSeconds, 0f, 10f); }
        }

        /// <summary>
        /// Runs a playback step, then applies a context change only after ContextHasBeenStable
        /// approves it. A move into a context, or from one context to another (for example Orbital
        /// to Surface), goes through EnterPlaybackContext and starts the automatic track for the
        /// new area. A move to None saves the position and fades out, then hands music back to
        /// vanilla.
        /// </summary>
        public static void NotifyOrbitalStateMaybeChanged()
        {
            UpdatePlayback();
            OrbitalMusicPlaybackContext observedContext = DeterminePlaybackContext();
            if (!ContextHasBeenStable(observedContext))
            {
                return;
            }

            // Nothing to do when both the on/off state and the exact context already match what
            // was applied.
            bool observedState = observedContext != OrbitalMusicPlaybackContext.None;
            if (observedState == lastPlaybackContextState && observedContext == currentContext)
            {
                return;
            }

            pendingContext = observedContext;
            lastPlaybackContextState = observedState;
            currentContext = observedContext;
            if (observedState)
            {
                EnterPlaybackContext();
                return;
            }

            ExitPlaybackContext();
        }

        /// <summary>
        /// Shown and hidden events are handled alike: the context is recomputed from game state
        /// instead of being taken from the event itself.
        /// </summary>
        public static void NotifyWorldShown()
        {
            UpdatePlayback();
            NotifyOrbitalStateMaybeChanged();
        }

        public static void NotifyWorldHidden()
        {
            UpdatePlayback();
            NotifyOrbitalStateMaybeChanged();
        }

        /// <summary>
        /// The order matters. The rescan and load polling run before UpdatePendingStart, so a clip
        /// that finished loading this step can start now. Volumes are stepped last, using the real
        /// time since the previous call.
        /// </summary>
        public static void UpdatePlayback()
        {
            EnsureAudioSources();
            RefreshPlaylistIfNeeded(false);
            UpdateTrackLoading();
            UpdatePendingStart();
            SuppressVanillaMusicIfNeeded();

            float now = Time.realtimeSinceStartup;
            // The first step sees lastRealtime at 0 and uses a delta of 0. For example, a previous
            // step at 10.0 s and now 10.5 s add 0.5 s to every running fade timer.
            float delta = lastRealtime <= 0f ? 0f : Mathf.Max(0f, now - lastRealtime);
            lastRealtime = now;

            UpdateCurrentSource(delta);
            UpdateFadingSource(delta);
        }

        public static void PlayNextSong()
        {
            PlayTrackAtOffset(1);
        }

        public static void PlayPreviousSong()
        {
            PlayTrackAtOffset(-1);
        }

        /// <summary>
        /// Returns a fresh copy, so callers may modify it freely. Hidden tracks are left out unless
        /// ShowHiddenTracks is on.
        /// </summary>
        public static List<OrbitalMusicTrack> GetPlaylist()
        {
            RefreshPlaylistIfNeeded(false);
            UpdateTrackLoading();
            if (OrbitalMusicMod.Settings.ShowHiddenTracks)
            {
                return playlistCache.ToList();
            }
            return playlistCache.Where(delegate(OrbitalMusicTrack track) { return !IsHiddenTrack(track); }).ToList();
        }

        /// <summary>
        /// The search text is trimmed and matched case-insensitively against the display name or
        /// the relative path. For example, "  space " matches a file named "Deep Space.ogg".
        /// </summary>
        public static List<OrbitalMusicTrack> GetPlaylist(string searchText)
        {
            List<OrbitalMusicTrack> playlist = GetPlaylist();
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return playlist;
            }

            string needle = searchText.Trim();
            return playlist.Where(delegate(OrbitalMusicTrack track)
            {
                return ContainsIgnoreCase(track.DisplayName, needle) || ContainsIgnoreCase(track.RelativePath, needle);
            }).ToList();
        }

        /// <summary>
        /// Returns a 1-based position. It returns 0 when there is no current track or the current
        /// track is not in the visible list, for example a hidden song while hidden songs are not
        /// shown.
        /// </summary>
        public static int CurrentPlaylistPosition()
        {
            List<OrbitalMusicTrack> playlist = GetPlaylist();
            OrbitalMusicTrack current = CurrentTrack;
            int index = current == null ? -1 : playlist.FindIndex(delegate(OrbitalMusicTrack track) { return IsSameTrack(track, current); });
            return index >= 0 ? index + 1 : 0;
        }

        /// <summary>
        /// The global default. It is null when no id is set or when that file is no longer present
        /// after the rescan.
        /// </summary>
        public static OrbitalMusicTrack DefaultTrack
        {
            get
            {
                RefreshPlaylistIfNeeded(false);
                OrbitalMusicTrack track;
                if (string.IsNullOrEmpty(OrbitalMusicMod.Settings.DefaultTrackId) || !tracksById.TryGetValue(OrbitalMusicMod.Settings.DefaultTrackId, out track))
                {
                    return null;
                }
                return track;
            }
        }

        public static OrbitalMusicTrack ContextDefaultTrack
        {
            get { return GetContextDefaultTrack(currentContext); }
        }

        public static string DefaultTrackLabel
        {
            get
            {
                OrbitalMusicTrack track = DefaultTrack;
                return track != null ? OrbitalMusicText.DefaultPrefix + GetTrackDisplayName(track) : string.Empty;
            }
        }

        public static string ContextDefaultTrackLabel
        {
            get
            {
                OrbitalMusicTrack track = ContextDefaultTrack;
                return track != null ? OrbitalMusicText.AreaDefaultPrefix + ContextLabel(currentContext) + ": " + GetTrackDisplayName(track) : string.Empty;
            }
        }

        /// <summary>
        /// Comparisons use ordinal id equality, so ids that differ only in letter case count as
        /// different tracks.
        /// </summary>
        public static bool IsDefaultTrack(OrbitalMusicTrack track)
        {
            return track != null && string.Equals(track.Id, OrbitalMusicMod.Settings.DefaultTrackId, StringComparison.Ordinal);
        }

        public static bool IsContextDefaultTrack(OrbitalMusicTrack track)
        {
            OrbitalMusicTrack contextDefault = ContextDefaultTrack;
            return track != null && contextDefault != null && string.Equals(track.Id, contextDefault.Id, StringComparison.Ordinal);
        }

        public static bool IsFavoriteTrack(OrbitalMusicTrack track)
        {
            return track != null && OrbitalMusicMod.Settings.FavoriteTrackIds.Contains(track.Id);
        }

        public static bool IsHiddenTrack(OrbitalMusicTrack track)
        {
            return track != null && OrbitalMusicMod.Settings.HiddenTrackIds.Contains(track.Id);
        }

        /// <summary>
        /// Choosing the song that is already loaded on the current source acts as play/pause on it.
        /// Any other song, or the same song after its clip was cleared by a fade-out, is started
        /// with its saved time and a crossfade. The choice is saved even when nothing starts.
        /// </summary>
        public static void SelectTrack(OrbitalMusicTrack track)
        {
            if (track == null)
            {
                return;
            }

            SaveSelectedTrack(track);
            if (IsSameTrack(track, activeTrack) && currentSource != null && currentSource.clip != null)
            {
                if (IsPlaying)
                {
                    PauseOrbitalAudio();
                    return;
                }
                if (paused)
                {
                    EnableMusicForManualPlayback();
                    ResumeOrbitalAudio();
                    return;
                }
            }

            EnableMusicForManualPlayback();
            StartTrack(track, true, true);
        }

        /// <summary>
        /// A press while playing pauses. Any other press first turns music back on, then resumes or
        /// starts a track.
        /// </summary>
        public static void TogglePlayPause()
        {
            if (IsPlaying)
            {
                PauseOrbitalAudio();
                return;
            }

            EnableMusicForManualPlayback();
            if (paused && currentSource != null && currentSource.clip != null)
            {
                ResumeOrbitalAudio();
                return;
            }
            StartTrack(SelectedTrack, true, true);
        }

        /// <summary>
        /// Enabling applies the context at once without waiting for stability, and starts a track
        /// if the game is in a context. Disabling drops any waiting start, saves the position and
        /// fades out with a vanilla release. With no clip loaded there is nothing to fade, so
        /// vanilla music is released directly.
        /// </summary>
        public static void SetMusicEnabled(bool enabled)
        {
            if (OrbitalMusicMod.Settings.MusicEnabled == enabled)
            {
                return;
            }

            OrbitalMusicMod.Settings.MusicEnabled = enabled;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }

            if (enabled)
            {
                paused = false;
                currentContext = DeterminePlaybackContext();
                lastPlaybackContextState = currentContext != OrbitalMusicPlaybackContext.None;
                if (lastPlaybackContextState)
                {
                    EnterPlaybackContext();
                }
            }
            else
            {
                pendingStartTrack = null;
                SaveActiveTime();
                if (!BeginCurrentFadeOut(true))
                {
                    ReleaseVanillaMusic();
                }
            }
        }

        public static void ToggleMusicEnabled()
        {
            SetMusicEnabled(!OrbitalMusicMod.Settings.MusicEnabled);
        }

        /// <summary>
        /// Toggles the global default: the current track becomes the default unless it already is,
        /// in which case the default is cleared to empty.
        /// </summary>
        public static void ToggleDefaultTrack()
        {
            OrbitalMusicTrack track = CurrentTrack;
            if (track == null)
            {
                return;
            }

            OrbitalMusicMod.Settings.DefaultTrackId = IsDefaultTrack(track) ? string.Empty : track.Id;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        /// <summary>
        /// Edits the current area's default, or the menu's default when no context is applied.
        /// Setting the same track again clears it.
        /// </summary>
        public static void ToggleContextDefaultTrack()
        {
            OrbitalMusicTrack track = CurrentTrack;
            if (track == null)
            {
                return;
            }

            OrbitalMusicPlaybackContext context = EffectiveEditableContext();
            string currentDefaultId = GetContextDefaultTrackId(context);
            SetContextDefaultTrackId(context, string.Equals(currentDefaultId, track.Id, StringComparison.Ordinal) ? string.Empty : track.Id);
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        /// <summary>
        /// Loop is always the inverse of shuffle. A looping source never stops on its own, and
        /// shuffle relies on the source stopping to detect the end of a song in
        /// UpdateCurrentSource.
        /// </summary>
        public static void ToggleShuffleEnabled()
        {
            OrbitalMusicMod.Settings.ShuffleEnabled = !OrbitalMusicMod.Settings.ShuffleEnabled;
            if (currentSource != null)
            {
                currentSource.loop = !IsShuffleActive();
            }
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        public static void ToggleContextShuffleEnabled()
        {
            OrbitalMusicPlaybackContext context = EffectiveEditableContext();
            SetContextShuffleEnabled(context, !GetContextShuffleEnabled(context));
            if (currentSource != null)
            {
                currentSource.loop = !IsShuffleActive();
            }
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        public static void ToggleShuffleFavoritesOnly()
        {
            OrbitalMusicMod.Settings.ShuffleFavoritesOnly = !OrbitalMusicMod.Settings.ShuffleFavoritesOnly;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        /// <summary>
        /// Has no effect while a global default is set, because ResolveAutomaticTrack uses a
        /// default before it looks at this option.
        /// </summary>
        public static void ToggleRandomOnTriggerEnabled()
        {
            if (DefaultTrack != null)
            {
                return;
            }
            OrbitalMusicMod.Settings.RandomOnTriggerEnabled = !OrbitalMusicMod.Settings.RandomOnTriggerEnabled;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        public static void ToggleCurrentFavorite()
        {
            ToggleFavoriteTrack(CurrentTrack);
        }

        public static void ToggleCurrentHidden()
        {
            ToggleHiddenTrack(CurrentTrack);
        }

        /// <summary>
        /// A forced rescan runs right away so the cached list is rebuilt immediately.
        /// </summary>
        public static void ToggleShowHiddenTracks()
        {
            OrbitalMusicMod.Settings.ShowHiddenTracks = !OrbitalMusicMod.Settings.ShowHiddenTracks;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
            RefreshPlaylistIfNeeded(true);
        }

        public static void ToggleMiniPlayer()
        {
            OrbitalMusicMod.Settings.MiniPlayerEnabled = !OrbitalMusicMod.Settings.MiniPlayerEnabled;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        public static void RefreshPlaylistNow()
        {
            RefreshPlaylistIfNeeded(true);
        }

        public static void OpenSongsFolder()
        {
            try
            {
                string directory = SongsDirectoryFullPath();
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                Application.OpenURL("file:///" + directory.Replace("\\", "/"));
            }
            catch (Exception exception)
            {
                LogWarningOnce("openSongsFolderFailed", "Could not open the Orbital Music songs folder.", exception);
            }
        }

        /// <summary>
        /// After the setting changes, the context is re-evaluated. Because of the stability delay,
        /// a change of area takes effect on a later call once the new context has held for
        /// ContextStabilitySeconds.
        /// </summary>
        public static void SetSurfacePlaybackEnabled(bool enabled)
        {
            if (OrbitalMusicMod.Settings.PlayOnSurface == enabled)
            {
                return;
            }

            OrbitalMusicMod.Settings.PlayOnSurface = enabled;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
            NotifyOrbitalStateMaybeChanged();
        }

        public static void ToggleSurfacePlaybackEnabled()
        {
            SetSurfacePlaybackEnabled(!OrbitalMusicMod.Settings.PlayOnSurface);
        }

        public static void ToggleLanguage()
        {
            OrbitalMusicMod.Settings.TurkishLanguage = !OrbitalMusicMod.Settings.TurkishLanguage;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        public static string GetTrackDisplayName(OrbitalMusicTrack track)
        {
            if (track == null)
            {
                return OrbitalMusicText.NoSongSelected;
            }
            return string.IsNullOrEmpty(track.DisplayName) ? OrbitalMusicText.UnknownSong : track.DisplayName;
        }

        public static float GetDurationSeconds(OrbitalMusicTrack track)
        {
            return track != null ? track.DurationSeconds : 0f;
        }

        /// <summary>
        /// For the track on the live source, this returns the source's actual position. Otherwise
        /// it returns the normalised saved time, or 0 when none has been saved.
        /// </summary>
        public static float GetPlaybackSeconds(OrbitalMusicTrack track)
        {
            if (track == null)
            {
                return 0f;
            }

            if (IsSameTrack(track, activeTrack) && currentSource != null && currentSource.clip != null)
            {
                return currentSource.time;
            }

            return SavedTimeFor(track);
        }

        public static bool IsCurrentTrack(OrbitalMusicTrack track)
        {
            return IsSameTrack(track, CurrentTrack);
        }

        /// <summary>
        /// The value is clamped to 0-1. The immediate UpdatePlayback applies it to a steady source
        /// in the same call; a running fade-in picks up the new target on its next step.
        /// </summary>
        public static void SetVolumeMultiplier(float volume)
        {
            OrbitalMusicMod.Settings.VolumeMultiplier = Mathf.Clamp01(volume);
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
            UpdatePlayback();
        }

        /// <summary>
        /// Edits the current area's volume, or the menu's volume when no context is applied. Only
        /// the current context's factor affects the live target volume.
        /// </summary>
        public static void SetCurrentContextVolumeMultiplier(float volume)
        {
            SetContextVolumeMultiplier(EffectiveEditableContext(), Mathf.Clamp01(volume));
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
            UpdatePlayback();
        }

        public static float GetCurrentContextVolumeMultiplier()
        {
            return GetContextVolumeMultiplier(EffectiveEditableContext());
        }

        public static void SetFadeDuration(float seconds)
        {
            OrbitalMusicMod.Settings.FadeSeconds = Mathf.Clamp(seconds, 0f, 10f);
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        /// <summary>
        /// The time is normalised first, so seeking within the last second, past the end, or below
        /// zero restarts at 0. For example, a request for 300 s on a 240 s song saves 0. The live
        /// source is moved only when the difference is at least 0.25 s.
        /// </summary>
        public static void SeekCurrentTrack(float seconds)
        {
            OrbitalMusicTrack track = CurrentTrack;
            if (track == null)
            {
                return;
            }

            float normalized = NormalizeTrackTime(track, seconds);
            SaveTrackTime(track, normalized);
            if (IsSameTrack(track, activeTrack) && currentSource != null && currentSource.clip != null)
            {
                if (Mathf.Abs(currentSource.time - normalized) < 0.25f)
                {
                    return;
                }
                currentSource.time = normalized;
            }
        }

        public static void SetSearchText(string searchText)
        {
            OrbitalMusicMod.Settings.SearchText = searchText ?? string.Empty;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        public static void BeginShortcutCapture()
        {
            BeginShortcutCapture(OrbitalMusicShortcutTarget.Window);
        }

        /// <summary>
        /// Passing None is treated as the window toggle slot, so a capture always has a target.
        /// </summary>
        public static void BeginShortcutCapture(OrbitalMusicShortcutTarget target)
        {
            capturingShortcutTarget = target == OrbitalMusicShortcutTarget.None ? OrbitalMusicShortcutTarget.Window : target;
        }

        /// <summary>
        /// Clears only the window toggle key, and also cancels any capture that is running.
        /// </summary>
        public static void ResetShortcutOverride()
        {
            capturingShortcutTarget = OrbitalMusicShortcutTarget.None;
            OrbitalMusicMod.Settings.ToggleKey = KeyCode.None;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        public static void ResetShortcutOverride(OrbitalMusicShortcutTarget target)
        {
            capturingShortcutTarget = OrbitalMusicShortcutTarget.None;
            SetShortcutKey(target, KeyCode.None);
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        public static void ResetAllShortcutOverrides()
        {
            capturingShortcutTarget = OrbitalMusicShortcutTarget.None;
            OrbitalMusicMod.Settings.ToggleKey = KeyCode.None;
            OrbitalMusicMod.Settings.PlayPauseKey = KeyCode.None;
            OrbitalMusicMod.Settings.PreviousKey = KeyCode.None;
            OrbitalMusicMod.Settings.NextKey = KeyCode.None;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        /// <summary>
        /// Returns true when the key press was consumed. Escape ends the capture and leaves the
        /// binding unchanged. A KeyDown event with no key code is not consumed, so the capture
        /// stays active.
        /// </summary>
        public static bool TryCaptureShortcut(Event currentEvent)
        {
            if (!CapturingShortcut || currentEvent == null || currentEvent.type != EventType.KeyDown)
            {
                return false;
            }

            if (currentEvent.keyCode == KeyCode.Escape)
            {
                capturingShortcutTarget = OrbitalMusicShortcutTarget.None;
                return true;
            }

            if (currentEvent.keyCode == KeyCode.None)
            {
                return false;
            }

            SetShortcutKey(capturingShortcutTarget, currentEvent.keyCode);
            capturingShortcutTarget = OrbitalMusicShortcutTarget.None;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
            return true;
        }

        /// <summary>
        /// An explicit ToggleKey replaces the built-in keys completely. Without one, RightControl,
        /// or the key-binding def's own KeyDownEvent, opens the window.
        /// </summary>
        public static bool IsToggleShortcutEvent(Event currentEvent)
        {
            if (currentEvent == null || currentEvent.type != EventType.KeyDown)
            {
                return false;
            }

            if (OrbitalMusicMod.Settings.ToggleKey != KeyCode.None)
            {
                return currentEvent.keyCode == OrbitalMusicMod.Settings.ToggleKey;
            }

            if (currentEvent.keyCode == KeyCode.RightControl)
            {
                return true;
            }

            return OrbitalMusicKeyBindingDefOf.OrbitalMusic_ToggleControls != null && OrbitalMusicKeyBindingDefOf.OrbitalMusic_ToggleControls.KeyDownEvent;
        }

        /// <summary>
        /// Checked in the order play/pause, next, previous, so a key bound to two actions runs only
        /// the first match. Unassigned keys never match.
        /// </summary>
        public static bool TryHandleTransportShortcut(Event currentEvent)
        {
            if (currentEvent == null || currentEvent.type != EventType.KeyDown)
            {
                return false;
            }

            if (MatchesShortcut(currentEvent, OrbitalMusicMod.Settings.PlayPauseKey))
            {
                TogglePlayPause();
                return true;
            }

            if (MatchesShortcut(currentEvent, OrbitalMusicMod.Settings.NextKey))
            {
                PlayNextSong();
                return true;
            }

            if (MatchesShortcut(currentEvent, OrbitalMusicMod.Settings.PreviousKey))
            {
                PlayPreviousSong();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Suppression is also needed in orbital view or on an orbital map while silent, so the
        /// game's own music stays off there too.
        /// </summary>
        public static bool ShouldSuppressVanillaMusic()
        {
            return IsPlaying || IsOrbitalViewActive() || IsOrbitalMapActive();
        }

        /// <summary>
        /// Failures are logged once per manager type, so one broken manager type does not flood the
        /// log.
        /// </summary>
        public static void SuppressVanillaMusicManager(object manager)
        {
            if (manager == null)
            {
                return;
            }

            try
            {
                SilenceManagerAudioSource(manager);
            }
            catch (Exception exception)
            {
                LogWarningOnce("vanillaManagerSuppressFailed:" + manager.GetType().FullName, "Failed to suppress a vanilla music manager.", exception);
            }
        }

        public static string ShortcutLabelFor(OrbitalMusicShortcutTarget target)
        {
            KeyCode key = GetShortcutKey(target);
            return key == KeyCode.None ? OrbitalMusicText.Unassigned : key.ToStringReadable();
        }

        /// <summary>
        /// The time is recorded before the window opens or closes, which holds off
        /// SuppressVanillaMusicIfNeeded for ContextStabilitySeconds.
        /// </summary>
        public static void ToggleControlWindow()
        {
            RegisterWindowShortcutEvent();
            MusicControlWindow existing = Find.WindowStack.WindowOfType<MusicControlWindow>();
            if (existing != null)
            {
                Find.WindowStack.TryRemove(existing);
                return;
            }

            Find.WindowStack.Add(new MusicControlWindow());
        }

        public static void RegisterWindowShortcutEvent()
        {
            lastWindowShortcutRealtime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Orbital view means the Odyssey expansion is active and the world renderer is in planet
        /// mode. Any exception counts as not orbital, after one logged warning.
        /// </summary>
        private static bool IsOrbitalViewActive()
        {
            try
            {
                return ModsConfig.OdysseyActive && WorldRendererUtility.CurrentWorldRenderMode == WorldRenderMode.Planet;
            }
            catch (Exception exception)
            {
                LogWarningOnce("orbitalStateFailed", "Could not evaluate Odyssey orbital view state.", exception);
                return false;
            }
        }

        private static bool IsPlaybackContextActive()
        {
            return DeterminePlaybackContext() != OrbitalMusicPlaybackContext.None;
        }

        /// <summary>
        /// Approves a context only after it has held steady. Example with Surface applied: Orbital
        /// is first seen at t=10.0, so it becomes pending and the call returns false. It is still
        /// false at 10.2 (0.2 s &lt; 0.35 s) and true at 10.4. Observing the applied context again
        /// resets the pending context and its timer.
        /// </summary>
        private static bool ContextHasBeenStable(OrbitalMusicPlaybackContext observedContext)
        {
            if (observedContext == currentContext)
            {
                pendingContext = observedContext;
                pendingContextSinceRealtime = Time.realtimeSinceStartup;
                return true;
            }

            float now = Time.realtimeSinceStartup;
            if (observedContext != pendingContext)
            {
                pendingContext = observedContext;
                pendingContextSinceRealtime = now;
                return false;
            }

            return now - pendingContextSinceRealtime >= ContextStabilitySeconds;
        }

        /// <summary>
        /// The checks run in priority order: orbital view or an orbital map, then surface play,
        /// then the main menu. An orbital map is therefore never treated as Surface.
        /// </summary>
        private static OrbitalMusicPlaybackContext DeterminePlaybackContext()
        {
            if (IsOrbitalViewActive() || IsOrbitalMapActive())
            {
                return OrbitalMusicPlaybackContext.Orbital;
            }

            if (IsSurfacePlaybackActive())
            {
                return OrbitalMusicPlaybackContext.Surface;
            }

            if (IsMenuPlaybackActive())
            {
                return OrbitalMusicPlaybackContext.Menu;
            }

            return OrbitalMusicPlaybackContext.None;
        }

        /// <summary>
        /// Surface play needs the PlayOnSurface setting, a running game with a current map, and
        /// neither orbital check matching.
        /// </summary>
        private static bool IsSurfacePlaybackActive()
        {
            if (!OrbitalMusicMod.Settings.PlayOnSurface)
            {
                return false;
            }

            try
            {
                return Current.ProgramState == ProgramState.Playing && Find.CurrentMap != null && !IsOrbitalViewActive() && !IsOrbitalMapActive();
            }
            catch (Exception exception)
            {
                LogWarningOnce("surfaceStateFailed", "Could not evaluate surface playback state.", exception);
                return false;
            }
        }

        /// <summary>
        /// The menu counts as a context only when a menu default track is set, so the menu stays
        /// silent otherwise.
        /// </summary>
        private static bool IsMenuPlaybackActive()
        {
            try
            {
                return Current.ProgramState == ProgramState.Entry && GetContextDefaultTrack(OrbitalMusicPlaybackContext.Menu) != null;
            }
            catch (Exception exception)
            {
                LogWarningOnce("menuStateFailed", "Could not evaluate main menu playback state.", exception);
                return false;
            }
        }

        /// <summary>
        /// Looks for orbital hints by reflection across several member names, because the matching
        /// field or property differs by type. In order it checks the biome, the map generator, the
        /// map parent's def, def name and label, and the map info's parent and generator. The first
        /// hit returns true; anything outside a running game with a map is false.
        /// </summary>
        private static bool IsOrbitalMapActive()
        {
            if (!ModsConfig.OdysseyActive)
            {
                return false;
            }

            try
            {
                if (Current.ProgramState != ProgramState.Playing || Find.CurrentMap == null)
                {
                    return false;
                }

                Map currentMap = Find.CurrentMap;
                if (NameLooksOrbital(DefNameOf(GetMemberValue(currentMap, "Biome", "biome"))))
                {
                    return true;
                }
                if (NameLooksOrbital(DefNameOf(GetMemberValue(currentMap, "generatorDef", "GeneratorDef", "mapGeneratorDef", "MapGeneratorDef"))))
                {
                    return true;
                }

                object parent = GetMemberValue(currentMap, "Parent", "parent");
                if (NameLooksOrbital(DefNameOf(GetMemberValue(parent, "def", "Def"))))
                {
                    return true;
                }
                if (NameLooksOrbital(DefNameOf(parent)) || NameLooksOrbital(GetMemberValue(parent, "Label", "label", "Name", "name") as string))
                {
                    return true;
                }

                object info = GetMemberValue(currentMap, "info", "Info");
                if (NameLooksOrbital(DefNameOf(GetMemberValue(info, "parent", "Parent"))) || NameLooksOrbital(DefNameOf(GetMemberValue(info, "mapGeneratorDef", "generatorDef", "MapGeneratorDef"))))
                {
                    return true;
                }

                // The last check uses the label or name of the info's parent.
                return NameLooksOrbital(GetMemberValue(GetMemberValue(info, "parent", "Parent"), "Label", "label", "Name", "name") as string);
            }
            catch (Exception exception)
            {
                LogWarningOnce("orbitalMapStateFailed", "Could not evaluate Odyssey orbital map state.", exception);
                return false;
            }
        }

        /// <summary>
        /// A paused song stays paused across area changes, and a disabled mod starts nothing.
        /// </summary>
        private static void EnterPlaybackContext()
        {
            if (!OrbitalMusicMod.Settings.MusicEnabled)
            {
                return;
            }

            if (paused)
            {
                return;
            }

            StartTrack(ResolveAutomaticTrack(), true, false);
        }

        /// <summary>
        /// Saving first keeps the resume point even if the fade-out is later cut short by a new
        /// start. A start still waiting on its load is dropped with the area.
        /// </summary>
        private static void ExitPlaybackContext()
        {
            pendingStartTrack = null;
            SaveActiveTime();
            BeginCurrentFadeOut(true);
        }

        /// <summary>
        /// A track with no clip yet is parked as the single pending start when it is still loading
        /// or not loaded; a failed track is just dropped. A null track means nothing could be
        /// chosen and logs the empty-folder warning once. Exceptions are logged once per track id.
        /// </summary>
        private static void StartTrack(OrbitalMusicTrack track, bool resumeSavedTime, bool crossfade)
        {
            try
            {
                if (track == null)
                {
                    LogWarningOnce("missingSelectedTrack", "No .ogg files were found in Sounds/Songs/OrbitalMusic.", null);
                    return;
                }

                StopVanillaMusic();
                if (!EnsureTrackLoadedForPlayback(track))
                {
                    if (track.LoadState == OrbitalMusicTrackLoadState.Loading || track.LoadState == OrbitalMusicTrackLoadState.NotRequested)
                    {
                        pendingStartTrack = track;
                        pendingStartResumeSavedTime = resumeSavedTime;
                        pendingStartCrossfade = crossfade;
                    }
                    return;
                }

                StartLoadedTrack(track, resumeSavedTime, crossfade);
            }
            catch (Exception exception)
            {
                LogWarningOnce("playFailed:" + (track != null ? track.Id : "null"), "Failed to play Orbital Music.", exception);
            }
        }

        /// <summary>
        /// The same track with a clip still loaded resumes in place and keeps its position.
        /// Otherwise the old song either moves to the fading source (crossfade) or is stopped at
        /// once after its time is saved. The new clip then starts at volume 0 and fades in, so the
        /// first audible step follows the fade curve.
        /// </summary>
        private static void StartLoadedTrack(OrbitalMusicTrack track, bool resumeSavedTime, bool crossfade)
        {
            if (track == null || track.Clip == null)
            {
                return;
            }

            EnsureAudioSources();
            StopVanillaMusic();
            releaseVanillaWhenFadeCompletes = false;
            // This newer start replaces any earlier one still waiting on its load.
            pendingStartTrack = null;

            if (IsSameTrack(activeTrack, track) && currentSource != null && currentSource.clip != null)
            {
                ResumeCurrentTrack();
                return;
            }

            if (crossfade && currentSource != null && currentSource.clip != null)
            {
                MoveCurrentSourceToFadeOut();
            }
            else if (currentSource != null && currentSource.clip != null)
            {
                SaveActiveTime();
                currentSource.Stop();
                currentSource.clip = null;
            }

            activeTrack = track;
            SaveSelectedTrack(track);
            // currentSource here is either unchanged or the emptied other source after
            // MoveCurrentSourceToFadeOut.
            currentSource.clip = track.Clip;
            currentSource.loop = !IsShuffleActive();
            currentSource.time = resumeSavedTime ? SavedTimeFor(track) : 0f;
            currentSource.volume = 0f;
            currentSource.Play();
            paused = false;
            BeginCurrentFadeIn(0f);
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
            Log.Message("[OrbitalMusic] Playing " + GetTrackDisplayName(track) + ".");
        }

        /// <summary>
        /// Cancels any fade-out and fades up from the present volume. For example, a source caught
        /// at 0.3 during a fade-out fades back from 0.3 toward its target.
        /// </summary>
        private static void ResumeCurrentTrack()
        {
            if (currentSource == null || currentSource.clip == null)
            {
                StartTrack(SelectedTrack, true, false);
                return;
            }

            StopVanillaMusic();
            currentFadeOutActive = false;
            releaseVanillaWhenFadeCompletes = false;
            paused = false;
            if (!currentSource.isPlaying)
            {
                currentSource.Play();
            }
            BeginCurrentFadeIn(currentSource.volume);
        }

        /// <summary>
        /// Stops immediately without a fade, saves the position and hands music back to the game at
        /// once. A pending fade-out's vanilla release is cancelled, since ReleaseVanillaMusic runs
        /// here directly.
        /// </summary>
        private static void PauseOrbitalAudio()
        {
            if (currentSource == null || currentSource.clip == null)
            {
                return;
            }

            SaveActiveTime();
            currentSource.Pause();
            paused = true;
            currentFadeInActive = false;
            currentFadeOutActive = false;
            releaseVanillaWhenFadeCompletes = false;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
            ReleaseVanillaMusic();
        }

        /// <summary>
        /// Unpauses in place and fades up from whatever volume the source had when paused.
        /// </summary>
        private static void ResumeOrbitalAudio()
        {
            if (currentSource == null || currentSource.clip == null)
            {
                StartTrack(SelectedTrack, true, true);
                return;
            }

            StopVanillaMusic();
            paused = false;
            currentSource.UnPause();
            BeginCurrentFadeIn(currentSource.volume);
        }

        /// <summary>
        /// Only arms the fade. UpdateCurrentSource applies the volume on later steps.
        /// </summary>
        private static void BeginCurrentFadeIn(float startVolume)
        {
            currentFadeInActive = true;
            currentFadeOutActive = false;
            currentFadeElapsed = 0f;
            currentFadeStartVolume = Mathf.Clamp01(startVolume);
            lastRealtime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Returns false when there is no clip to fade, which lets SetMusicEnabled release vanilla
        /// music directly. The paused flag is cleared so the fade steps run.
        /// </summary>
        private static bool BeginCurrentFadeOut(bool releaseVanillaAfterFade)
        {
            if (currentSource == null || currentSource.clip == null)
            {
                releaseVanillaWhenFadeCompletes = false;
                return false;
            }

            currentFadeOutActive = true;
            currentFadeInActive = false;
            currentFadeOutElapsed = 0f;
            currentFadeOutStartVolume = currentSource.volume;
            releaseVanillaWhenFadeCompletes = releaseVanillaAfterFade;
            paused = false;
            lastRealtime = Time.realtimeSinceStartup;
            return true;
        }

        /// <summary>
        /// Swaps the roles of the two sources. If an earlier crossfade is still fading out, it is
        /// cut off first, with its position saved. The outgoing song then becomes fadingSource and
        /// fades from its present volume, and the freshly emptied source becomes currentSource,
        /// ready for the new clip.
        /// </summary>
        private static void MoveCurrentSourceToFadeOut()
        {
            SaveActiveTime();
            if (fadingSource != null && fadingSource.clip != null)
            {
                SaveTrackTime(fadingTrack, fadingSource.time);
                fadingSource.Stop();
                fadingSource.clip = null;
            }

            AudioSource oldCurrent = currentSource;
            currentSource = fadingSource;
            fadingSource = oldCurrent;
            fadingTrack = activeTrack;
            fadingSourceFadeOutActive = fadingSource != null && fadingSource.clip != null;
            fadingSourceFadeElapsed = 0f;
            fadingSourceStartVolume = fadingSourceFadeOutActive ? fadingSource.volume : 0f;
            currentFadeInActive = false;
            currentFadeOutActive = false;
            releaseVanillaWhenFadeCompletes = false;
            paused = false;
            if (currentSource != null)
            {
                currentSource.Stop();
                currentSource.clip = null;
            }
        }

        /// <summary>
        /// Runs once per step. It records the live position, keeps loop matched to shuffle,
        /// advances shuffle at the end of a song, and then applies exactly one of fade-out, fade-in
        /// or steady volume.
        /// </summary>
        private static void UpdateCurrentSource(float delta)
        {
            if (currentSource == null || currentSource.clip == null || activeTrack == null)
            {
                return;
            }

            if (currentSource.isPlaying && !paused)
            {
                SaveTrackTime(activeTrack, currentSource.time);
            }

            bool shuffleActive = IsShuffleActive();
            currentSource.loop = !shuffleActive;

            // With loop off, a source that has stopped while not paused and not fading means the
            // clip played to its end. The saved time is reset to 0 so the song starts fresh later,
            // and a random other song starts without a crossfade.
            if (shuffleActive && !paused && !currentFadeInActive && !currentFadeOutActive && !currentSource.isPlaying)
            {
                SaveTrackTime(activeTrack, 0f);
                OrbitalMusicTrack next = ChooseRandomTrack(activeTrack);
                if (next != null)
                {
                    StartTrack(next, false, false);
                }
                return;
            }

            // When the fade-out completes, the clip is cleared but activeTrack is kept, so
            // SelectTrack and GetPlaybackSeconds later treat the song as no longer loaded.
            if (currentFadeOutActive)
            {
                currentFadeOutElapsed += delta;
                float progress = FadeProgress(currentFadeOutElapsed);
                currentSource.volume = Mathf.Lerp(currentFadeOutStartVolume, 0f, progress);
                if (progress >= 1f)
                {
                    bool shouldReleaseVanilla = releaseVanillaWhenFadeCompletes;
                    SaveActiveTime();
                    currentSource.Stop();
                    currentSource.clip = null;
                    currentFadeOutActive = false;
                    releaseVanillaWhenFadeCompletes = false;
                    if (shouldReleaseVanilla)
                    {
                        ReleaseVanillaMusic();
                    }
                }
                return;
            }

            if (currentFadeInActive)
            {
                currentFadeElapsed += delta;
                float progress = FadeProgress(currentFadeElapsed);
                // The target is read on every step, so volume changes made during a fade are
                // followed. For example, with a 2 s fade, 1 s elapsed and a start of 0, the volume
                // is half of the current target.
                currentSource.volume = Mathf.Lerp(currentFadeStartVolume, TargetVolumeFor(activeTrack), progress);
                if (progress >= 1f)
                {
                    currentFadeInActive = false;
                }
                return;
            }

            // Outside fades, the volume follows the target on every step, so settings and
            // preference changes apply live.
            if (!paused)
            {
                currentSource.volume = TargetVolumeFor(activeTrack);
            }
        }

        /// <summary>
        /// Runs the crossfade-out of the previous song on its own timer, separate from the current
        /// source's fades. It saves that song's position so it can later resume where it was
        /// fading.
        /// </summary>
        private static void UpdateFadingSource(float delta)
        {
            if (!fadingSourceFadeOutActive || fadingSource == null || fadingSource.clip == null)
            {
                return;
            }

            if (fadingTrack != null && fadingSource.isPlaying)
            {
                SaveTrackTime(fadingTrack, fadingSource.time);
            }

            fadingSourceFadeElapsed += delta;
            float progress = FadeProgress(fadingSourceFadeElapsed);
            fadingSource.volume = Mathf.Lerp(fadingSourceStartVolume, 0f, progress);
            if (progress >= 1f)
            {
                SaveTrackTime(fadingTrack, fadingSource.time);
                fadingSource.Stop();
                fadingSource.clip = null;
                fadingSourceFadeOutActive = false;
                fadingTrack = null;
            }
        }

        /// <summary>
        /// Creates the host once and keeps it across scene loads with DontDestroyOnLoad.
        /// HideAndDontSave keeps it out of the hierarchy and out of saved scenes. Missing sources
        /// are recreated, and currentSource and fadingSource default to A and B.
        /// </summary>
        private static void EnsureAudioSources()
        {
            if (sourceA != null && sourceB != null && currentSource != null && fadingSource != null)
            {
                return;
            }

            if (audioHost == null)
            {
                audioHost = new GameObject("OrbitalMusicAudioSources");
                UnityEngine.Object.DontDestroyOnLoad(audioHost);
                audioHost.hideFlags = HideFlags.HideAndDontSave;
            }

            sourceA = sourceA ?? CreateSource("Primary");
            sourceB = sourceB ?? CreateSource("Crossfade");
            currentSource = currentSource ?? sourceA;
            fadingSource = fadingSource ?? sourceB;
            lastRealtime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Each source is 2D (spatialBlend 0), so it plays at the same level regardless of camera
        /// position, and uses Unity's top priority 0. Loop starts true, but StartLoadedTrack and
        /// UpdateCurrentSource overwrite it.
        /// </summary>
        private static AudioSource CreateSource(string name)
        {
            GameObject child = new GameObject("OrbitalMusic" + name);
            child.transform.parent = audioHost.transform;
            child.hideFlags = HideFlags.HideAndDontSave;
            AudioSource source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.priority = 0;
            return source;
        }

        /// <summary>
        /// Keeps vanilla music down while playing or in orbit, at most once per
        /// VanillaSuppressionIntervalSeconds, and not within ContextStabilitySeconds of a window
        /// shortcut.
        /// </summary>
        private static void SuppressVanillaMusicIfNeeded()
        {
            float now = Time.realtimeSinceStartup;
            if (now - lastWindowShortcutRealtime < ContextStabilitySeconds)
            {
                return;
            }
            if (!ShouldSuppressVanillaMusic())
            {
                return;
            }
            if (now - lastVanillaSuppressionRealtime < VanillaSuppressionIntervalSeconds)
            {
                return;
            }

            lastVanillaSuppressionRealtime = now;
            StopVanillaMusic();
        }

        /// <summary>
        /// Collects every music manager reachable through Find's static properties or Root's
        /// members. The same object can appear through both routes, so duplicates are dropped by
        /// reference.
        /// </summary>
        private static List<object> CurrentMusicManagers()
        {
            List<object> managers = new List<object>();
            AddUniqueManager(managers, GetStaticFindProperty("MusicManagerPlay"));
            AddUniqueManager(managers, GetStaticFindProperty("MusicManagerEntry"));
            AddUniqueManager(managers, GetStaticFindProperty("MusicManager"));

            object root = GetStaticFindProperty("Root");
            AddUniqueManager(managers, GetMemberValue(root, "musicManagerPlay", "MusicManagerPlay"));
            AddUniqueManager(managers, GetMemberValue(root, "musicManagerEntry", "MusicManagerEntry"));
            AddUniqueManager(managers, GetMemberValue(root, "musicManager", "MusicManager"));
            return managers;
        }

        private static void AddUniqueManager(List<object> managers, object manager)
        {
            if (manager == null || managers.Any(delegate(object existing) { return existing == manager; }))
            {
                return;
            }
            managers.Add(manager);
        }

        /// <summary>
        /// Any failure, or a property that does not exist, yields null, so the collection above
        /// simply skips that source.
        /// </summary>
        private static object GetStaticFindProperty(string propertyName)
        {
            try
            {
                MethodInfo getter = AccessTools.PropertyGetter(typeof(Find), propertyName);
                return getter != null ? getter.Invoke(null, null) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Silences each manager's audio source, then calls its Stop method if it has a
        /// parameterless one.
        /// </summary>
        private static void StopVanillaMusic()
        {
            try
            {
                foreach (object manager in CurrentMusicManagers())
                {
                    SilenceManagerAudioSource(manager);
                    TryInvokeNoArgMusicManagerMethod(manager, "Stop");
                }
            }
            catch (Exception exception)
            {
                LogWarningOnce("vanillaStopFailed", "Failed to stop vanilla music before Orbital Music playback.", exception);
            }
        }

        /// <summary>
        /// Vanilla music is kept silent while in orbit. Elsewhere, StartNewSong is called on every
        /// manager that has it; the call sits left of || so later managers are still called after
        /// one succeeds. Only if none had StartNewSong is MusicUpdate or UpdateMusic tried on each.
        /// </summary>
        private static void ReleaseVanillaMusic()
        {
            try
            {
                if (IsOrbitalViewActive() || IsOrbitalMapActive())
                {
                    StopVanillaMusic();
                    return;
                }

                bool nudged = false;
                foreach (object manager in CurrentMusicManagers())
                {
                    nudged = TryInvokeNoArgMusicManagerMethod(manager, "StartNewSong") || nudged;
                }
                if (nudged)
                {
                    return;
                }
                foreach (object manager in CurrentMusicManagers())
                {
                    TryInvokeNoArgMusicManagerMethod(manager, "MusicUpdate");
                    TryInvokeNoArgMusicManagerMethod(manager, "UpdateMusic");
                }
            }
            catch (Exception exception)
            {
                LogWarningOnce("vanillaReleaseFailed", "Failed to resume vanilla RimWorld music.", exception);
            }
        }

        /// <summary>
        /// Returns true only when a parameterless method with that name exists and was invoked.
        /// Exceptions thrown by the method reach the caller's try block.
        /// </summary>
        private static bool TryInvokeNoArgMusicManagerMethod(object manager, string methodName)
        {
            if (manager == null)
            {
                return false;
            }
            MethodInfo method = AccessTools.Method(manager.GetType(), methodName, null, null);
            if (method == null || method.GetParameters().Length != 0)
            {
                return false;
            }
            method.Invoke(manager, null);
            return true;
        }

        /// <summary>
        /// The manager is expected to expose an AudioSource named audioSource. The volume is zeroed
        /// before the stop, so a manager that restarts the source stays silent until it sets its
        /// own volume.
        /// </summary>
        private static void SilenceManagerAudioSource(object manager)
        {
            AudioSource audioSource = GetMemberValue(manager, "audioSource") as AudioSource;
            if (audioSource == null)
            {
                return;
            }
            audioSource.volume = 0f;
            if (audioSource.isPlaying)
            {
                audioSource.Stop();
            }
        }

        /// <summary>
        /// Any manual play action turns the mod back on and persists that, so play buttons work
        /// even after music was switched off.
        /// </summary>
        private static void EnableMusicForManualPlayback()
        {
            if (!OrbitalMusicMod.Settings.MusicEnabled)
            {
                OrbitalMusicMod.Settings.MusicEnabled = true;
                if (OrbitalMusicMod.Instance != null)
                {
                    OrbitalMusicMod.Instance.WriteSettings();
                }
            }
            paused = false;
        }

        /// <summary>
        /// Chooses in priority order: the current area's default, then the global default, then, if
        /// random-on-trigger is on, a random track other than the last automatic pick, and finally
        /// the selected track. The random pick is saved as LastAutoTrackId so the next trigger
        /// avoids repeating it.
        /// </summary>
        private static OrbitalMusicTrack ResolveAutomaticTrack()
        {
            OrbitalMusicTrack contextDefault = GetContextDefaultTrack(currentContext) ?? DefaultTrack;
            if (contextDefault != null)
            {
                return contextDefault;
            }
            if (OrbitalMusicMod.Settings.RandomOnTriggerEnabled)
            {
                OrbitalMusicTrack randomTrack = ChooseRandomTrackById(OrbitalMusicMod.Settings.LastAutoTrackId);
                if (randomTrack != null)
                {
                    OrbitalMusicMod.Settings.LastAutoTrackId = randomTrack.Id;
                    if (OrbitalMusicMod.Instance != null)
                    {
                        OrbitalMusicMod.Instance.WriteSettings();
                    }
                    return randomTrack;
                }
            }
            return SelectedTrack;
        }

        private static OrbitalMusicTrack ChooseRandomTrack(OrbitalMusicTrack current)
        {
            return ChooseRandomTrackById(current != null ? current.Id : null);
        }

        /// <summary>
        /// Draws from the visible playlist, narrowed to favourites when shuffle-favourites is on
        /// and at least one favourite is visible. The avoided track is excluded unless it is the
        /// only choice. For example, [A, B] avoiding A yields B, while [A] avoiding A yields A.
        /// </summary>
        private static OrbitalMusicTrack ChooseRandomTrackById(string avoidTrackId)
        {
            List<OrbitalMusicTrack> playlist = GetPlaylist();
            if (playlist.Count == 0)
            {
                return null;
            }

            if (OrbitalMusicMod.Settings.ShuffleFavoritesOnly)
            {
                List<OrbitalMusicTrack> favorites = playlist.Where(IsFavoriteTrack).ToList();
                if (favorites.Count > 0)
                {
                    playlist = favorites;
                }
            }

            List<OrbitalMusicTrack> candidates = playlist.Where(delegate(OrbitalMusicTrack track) { return !string.Equals(track.Id, avoidTrackId, StringComparison.Ordinal); }).ToList();
            if (candidates.Count == 0)
            {
                candidates = playlist;
            }
            return candidates[random.Next(candidates.Count)];
        }

        /// <summary>
        /// Resolves the saved id first, then a legacy setting, then the first track in the list. A
        /// fallback is saved as the new selection, so this getter can write settings.
        /// </summary>
        private static OrbitalMusicTrack ResolveSelectedTrack()
        {
            RefreshPlaylistIfNeeded(false);
            OrbitalMusicTrack track;
            if (!string.IsNullOrEmpty(OrbitalMusicMod.Settings.SelectedTrackId) && tracksById.TryGetValue(OrbitalMusicMod.Settings.SelectedTrackId, out track))
            {
                return track;
            }

            track = ResolveLegacySelectedTrack();
            if (track == null)
            {
                track = playlistCache.FirstOrDefault();
            }
            if (track != null)
            {
                SaveSelectedTrack(track);
            }
            return track;
        }

        /// <summary>
        /// Maps old selection values onto files. For example, "OrbitalMusic_Deep_Space" loses its
        /// prefix, turns underscores into spaces and matches a track whose display name is "deep
        /// space", ignoring case.
        /// </summary>
        private static OrbitalMusicTrack ResolveLegacySelectedTrack()
        {
            string value = OrbitalMusicMod.Settings.SelectedSongDefName;
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (string.Equals(value, PrimarySongDefName, StringComparison.Ordinal))
            {
                return playlistCache.FirstOrDefault(delegate(OrbitalMusicTrack track)
                {
                    return string.Equals(Path.GetFileName(track.RelativePath), PrimaryLegacyFileName, StringComparison.OrdinalIgnoreCase);
                });
            }

            OrbitalMusicTrack fileTrack;
            if (value.StartsWith(FileTrackPrefix, StringComparison.Ordinal) && tracksById.TryGetValue(value, out fileTrack))
            {
                return fileTrack;
            }

            if (value.StartsWith(OrbitalSongPrefix, StringComparison.Ordinal))
            {
                value = value.Substring(OrbitalSongPrefix.Length);
            }

            string normalized = value.Replace('_', ' ');
            return playlistCache.FirstOrDefault(delegate(OrbitalMusicTrack track)
            {
                return string.Equals(track.DisplayName, normalized, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Moves through the search-filtered list, or through the full list when the search matches
        /// nothing. Shuffle only affects forward steps; previous always steps back through the
        /// list. Example with 5 tracks: index 0 and offset -1 give PositiveModulo(-1, 5) = 4, the
        /// last track. A current track not in the list jumps to index 0.
        /// </summary>
        private static void PlayTrackAtOffset(int offset)
        {
            List<OrbitalMusicTrack> playlist = GetPlaylist(OrbitalMusicMod.Settings.SearchText);
            if (playlist.Count == 0)
            {
                playlist = GetPlaylist();
            }

            if (playlist.Count == 0)
            {
                LogWarningOnce("emptyPlaylist", "No .ogg files were found in Sounds/Songs/OrbitalMusic.", null);
                return;
            }

            OrbitalMusicTrack current = CurrentTrack;
            OrbitalMusicTrack nextTrack;
            if (IsShuffleActive() && offset > 0)
            {
                nextTrack = ChooseRandomTrack(current);
            }
            else
            {
                int currentIndex = current == null ? -1 : playlist.FindIndex(delegate(OrbitalMusicTrack track) { return IsSameTrack(track, current); });
                int nextIndex = currentIndex < 0 ? 0 : PositiveModulo(currentIndex + offset, playlist.Count);
                nextTrack = playlist[nextIndex];
            }

            SaveSelectedTrack(nextTrack);
            EnableMusicForManualPlayback();
            StartTrack(nextTrack, true, true);
        }

        private static void SaveActiveTime()
        {
            if (currentSource != null && currentSource.clip != null && activeTrack != null)
            {
                SaveTrackTime(activeTrack, currentSource.time);
            }
        }

        private static void SaveSelectedTrack(OrbitalMusicTrack track)
        {
            if (track == null || string.IsNullOrEmpty(track.Id))
            {
                return;
            }

            OrbitalMusicMod.Settings.SelectedTrackId = track.Id;
            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        /// <summary>
        /// This updates the in-memory settings only. The value reaches disk on the next
        /// WriteSettings call.
        /// </summary>
        private static void SaveTrackTime(OrbitalMusicTrack track, float time)
        {
            if (track == null || string.IsNullOrEmpty(track.Id))
            {
                return;
            }

            OrbitalMusicMod.Settings.SavedSongTimes[track.Id] = NormalizeTrackTime(track, time);
        }

        private static float SavedTimeFor(OrbitalMusicTrack track)
        {
            if (track == null || string.IsNullOrEmpty(track.Id))
            {
                return 0f;
            }

            float time;
            if (!OrbitalMusicMod.Settings.SavedSongTimes.TryGetValue(track.Id, out time))
            {
                return 0f;
            }
            return NormalizeTrackTime(track, time);
        }

        /// <summary>
        /// Example for a 180 s track: 179.2 gives 0 (at or past 179), 90 stays 90, and -5 is
        /// clamped to 0. An unknown duration (0 or less) always gives 0.
        /// </summary>
        private static float NormalizeTrackTime(OrbitalMusicTrack track, float time)
        {
            float duration = GetDurationSeconds(track);
            if (duration <= 0f || time >= duration - RestartNearEndThreshold)
            {
                return 0f;
            }

            return Mathf.Clamp(time, 0f, Mathf.Max(0f, duration - RestartNearEndThreshold));
        }

        /// <summary>
        /// The global multiplier, the current area's multiplier and the game's music volume are
        /// multiplied together. For example, 0.8 × 0.5 × 0.6 gives 0.24.
        /// </summary>
        private static float TargetVolumeFor(OrbitalMusicTrack track)
        {
            return Mathf.Clamp01(OrbitalMusicMod.Settings.VolumeMultiplier * GetContextVolumeMultiplier(currentContext) * MusicPreferenceVolume());
        }

        /// <summary>
        /// Falls back to full volume when the preference cannot be read, after one logged warning.
        /// </summary>
        private static float MusicPreferenceVolume()
        {
            try
            {
                if (volumeMusicGetter != null)
                {
                    return Mathf.Clamp01((float)volumeMusicGetter.Invoke(null, null));
                }
            }
            catch (Exception exception)
            {
                LogWarningOnce("musicPrefsVolumeFailed", "Could not read RimWorld music volume preference.", exception);
            }
            return 1f;
        }

        /// <summary>
        /// A failed load gets a fresh attempt on each explicit play request. The load is polled
        /// once here, and true is returned only when a clip is ready now; otherwise the caller
        /// parks the start as pending.
        /// </summary>
        private static bool EnsureTrackLoadedForPlayback(OrbitalMusicTrack track)
        {
            if (track == null)
            {
                return false;
            }

            if (track.LoadState == OrbitalMusicTrackLoadState.Failed)
            {
                track.ResetFailedLoad();
            }
            if (track.LoadState == OrbitalMusicTrackLoadState.NotRequested)
            {
                track.BeginLoad();
            }
            track.UpdateLoad();
            if (track.LoadState == OrbitalMusicTrackLoadState.Failed)
            {
                LogTrackLoadFailure(track);
            }
            return track.LoadState == OrbitalMusicTrackLoadState.Loaded && track.Clip != null;
        }

        /// <summary>
        /// On every step, BeginLoad is called for tracks not yet loading and every track's load is
        /// polled. Failures are logged once per track id, either right after BeginLoad or when
        /// UpdateLoad reports a change and the state is Failed.
        /// </summary>
        private static void UpdateTrackLoading()
        {
            for (int i = 0; i < playlistCache.Count; i++)
            {
                OrbitalMusicTrack track = playlistCache[i];
                if (track.LoadState == OrbitalMusicTrackLoadState.NotRequested)
                {
                    track.BeginLoad();
                    if (track.LoadState == OrbitalMusicTrackLoadState.Failed)
                    {
                        LogTrackLoadFailure(track);
                    }
                }
                if (track.UpdateLoad() && track.LoadState == OrbitalMusicTrackLoadState.Failed)
                {
                    LogTrackLoadFailure(track);
                }
            }
        }

        /// <summary>
        /// Waits until the parked track leaves the loading states. A loaded clip starts only if
        /// music is still on and not paused; otherwise the request is dropped. A failed load is
        /// just logged.
        /// </summary>
        private static void UpdatePendingStart()
        {
            if (pendingStartTrack == null)
            {
                return;
            }

            pendingStartTrack.UpdateLoad();
            if (pendingStartTrack.LoadState == OrbitalMusicTrackLoadState.Loading || pendingStartTrack.LoadState == OrbitalMusicTrackLoadState.NotRequested)
            {
                return;
            }

            OrbitalMusicTrack track = pendingStartTrack;
            bool resumeSavedTime = pendingStartResumeSavedTime;
            bool crossfade = pendingStartCrossfade;
            pendingStartTrack = null;

            if (track.LoadState == OrbitalMusicTrackLoadState.Loaded && OrbitalMusicMod.Settings.MusicEnabled && !paused)
            {
                StartLoadedTrack(track, resumeSavedTime, crossfade);
                return;
            }

            if (track.LoadState == OrbitalMusicTrackLoadState.Failed)
            {
                LogTrackLoadFailure(track);
            }
        }

        private static void LogTrackLoadFailure(OrbitalMusicTrack track)
        {
            if (track == null)
            {
                return;
            }
            LogWarningOnce("trackLoadFailed:" + track.Id, "Could not load '" + track.RelativePath + "': " + track.FailureMessage, null);
        }

        /// <summary>
        /// Rescans the top level of the songs folder for .ogg files, with the extension compared
        /// case-insensitively. Unchanged files keep their track objects. A changed file gets a new
        /// track after CleanupRequest on the old one, and deleted files are removed. A missing
        /// folder empties the visible list but leaves tracksById as it was.
        /// </summary>
        private static void RefreshPlaylistIfNeeded(bool force)
        {
            if (refreshingPlaylist)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (!force && now - lastPlaylistRefreshRealtime < PlaylistRefreshIntervalSeconds && playlistCache.Count > 0)
            {
                return;
            }

            refreshingPlaylist = true;
            try
            {
                lastPlaylistRefreshRealtime = now;
                string directory = SongsDirectoryFullPath();
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                {
                    playlistCache = new List<OrbitalMusicTrack>();
                    return;
                }

                HashSet<string> existingOggIds = new HashSet<string>();
                foreach (string file in Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly))
                {
                    if (!string.Equals(Path.GetExtension(file), SupportedAudioExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    FileInfo info = new FileInfo(file);
                    string fileName = info.Name;
                    string relativePath = SongsRelativeDirectory + "/" + fileName;
                    string trackId = FileTrackPrefix + relativePath;
                    existingOggIds.Add(trackId);

                    OrbitalMusicTrack existing;
                    if (tracksById.TryGetValue(trackId, out existing) && existing.MatchesFile(info.Length, info.LastWriteTimeUtc.Ticks))
                    {
                        continue;
                    }

                    if (existing != null)
                    {
                        existing.CleanupRequest();
                    }
                    tracksById[trackId] = new OrbitalMusicTrack(trackId, Path.GetFileNameWithoutExtension(fileName), relativePath, info.FullName, info.Length, info.LastWriteTimeUtc.Ticks);
                }

                foreach (string id in tracksById.Keys.ToList())
                {
                    if (!existingOggIds.Contains(id))
                    {
                        tracksById[id].CleanupRequest();
                        tracksById.Remove(id);
                    }
                }

                playlistCache = tracksById.Values.OrderBy(delegate(OrbitalMusicTrack track) { return track.DisplayName; }, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(delegate(OrbitalMusicTrack track) { return track.Id; }, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception exception)
            {
                LogWarningOnce("playlistRefreshFailed", "Could not refresh the Orbital Music songs folder.", exception);
            }
            finally
            {
                refreshingPlaylist = false;
            }
        }

        /// <summary>
        /// Uses the mod root when it is known, and otherwise the process working directory.
        /// </summary>
        private static string SongsDirectoryFullPath()
        {
            string root = OrbitalMusicMod.ModRootDir;
            if (string.IsNullOrEmpty(root))
            {
                root = Directory.GetCurrentDirectory();
            }
            return Path.Combine(root, SongsRelativeDirectory.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Tries each name in turn, a field before a property, and returns the first member that
        /// exists, even when its value is null. An exception on one name moves on to the next name.
        /// </summary>
        private static object GetMemberValue(object instance, params string[] memberNames)
        {
            if (instance == null || memberNames == null)
            {
                return null;
            }

            Type type = instance.GetType();
            for (int i = 0; i < memberNames.Length; i++)
            {
                try
                {
                    FieldInfo field = AccessTools.Field(type, memberNames[i]);
                    if (field != null)
                    {
                        return field.GetValue(instance);
                    }

                    MethodInfo getter = AccessTools.PropertyGetter(type, memberNames[i]);
                    if (getter != null)
                    {
                        return getter.Invoke(instance, null);
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the defName member when present, and otherwise the object's ToString.
        /// </summary>
        private static string DefNameOf(object defLike)
        {
            if (defLike == null)
            {
                return null;
            }
            return GetMemberValue(defLike, "defName", "DefName") as string ?? defLike.ToString();
        }

        /// <summary>
        /// A case-insensitive substring test, so a name like "MyGravshipLanding" or "SpaceStation"
        /// counts as orbital.
        /// </summary>
        private static bool NameLooksOrbital(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.IndexOf("Orbit", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Orbital", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Asteroid", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Space", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Platform", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Relay", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Gravship", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Example: a 3 s fade at 1.5 s elapsed gives 0.5. A zero duration returns 1 at once.
        /// </summary>
        private static float FadeProgress(float elapsed)
        {
            float duration = FadeDurationSeconds;
            return duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
        }

        /// <summary>
        /// Includes hidden tracks, since it reads the cache directly instead of going through
        /// GetPlaylist.
        /// </summary>
        public static List<OrbitalMusicTrack> GetFailedTracks()
        {
            RefreshPlaylistIfNeeded(false);
            return playlistCache.Where(delegate(OrbitalMusicTrack track) { return track.LoadState == OrbitalMusicTrackLoadState.Failed; }).ToList();
        }

        private static void ToggleFavoriteTrack(OrbitalMusicTrack track)
        {
            if (track == null)
            {
                return;
            }

            if (OrbitalMusicMod.Settings.FavoriteTrackIds.Contains(track.Id))
            {
                OrbitalMusicMod.Settings.FavoriteTrackIds.Remove(track.Id);
            }
            else
            {
                OrbitalMusicMod.Settings.FavoriteTrackIds.Add(track.Id);
            }

            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
        }

        /// <summary>
        /// A forced rescan follows, matching ToggleShowHiddenTracks.
        /// </summary>
        private static void ToggleHiddenTrack(OrbitalMusicTrack track)
        {
            if (track == null)
            {
                return;
            }

            if (OrbitalMusicMod.Settings.HiddenTrackIds.Contains(track.Id))
            {
                OrbitalMusicMod.Settings.HiddenTrackIds.Remove(track.Id);
            }
            else
            {
                OrbitalMusicMod.Settings.HiddenTrackIds.Add(track.Id);
            }

            if (OrbitalMusicMod.Instance != null)
            {
                OrbitalMusicMod.Instance.WriteSettings();
            }
            RefreshPlaylistIfNeeded(true);
        }

        /// <summary>
        /// With no context applied, edits go to the Menu settings, matching the Menu label shown by
        /// ContextLabel in that state.
        /// </summary>
        private static OrbitalMusicPlaybackContext EffectiveEditableContext()
        {
            return currentContext != OrbitalMusicPlaybackContext.None ? currentContext : OrbitalMusicPlaybackContext.Menu;
        }

        public static string ContextLabel(OrbitalMusicPlaybackContext context)
        {
            switch (context)
            {
                case OrbitalMusicPlaybackContext.Orbital:
                    return OrbitalMusicText.ContextOrbital;
                case OrbitalMusicPlaybackContext.Surface:
                    return OrbitalMusicText.ContextSurface;
                case OrbitalMusicPlaybackContext.Menu:
                    return OrbitalMusicText.ContextMenu;
                default:
                    return OrbitalMusicText.ContextMenu;
            }
        }

        /// <summary>
        /// Returns null when no default is set for the context or when the file is gone after a
        /// rescan.
        /// </summary>
        private static OrbitalMusicTrack GetContextDefaultTrack(OrbitalMusicPlaybackContext context)
        {
            RefreshPlaylistIfNeeded(false);
            string id = GetContextDefaultTrackId(context);
            OrbitalMusicTrack track;
            return string.IsNullOrEmpty(id) || !tracksById.TryGetValue(id, out track) ? null : track;
        }

        private static string GetContextDefaultTrackId(OrbitalMusicPlaybackContext context)
        {
            switch (context)
            {
                case OrbitalMusicPlaybackContext.Orbital:
                    return OrbitalMusicMod.Settings.OrbitalDefaultTrackId;
                case OrbitalMusicPlaybackContext.Surface:
                    return OrbitalMusicMod.Settings.SurfaceDefaultTrackId;
                case OrbitalMusicPlaybackContext.Menu:
                    return OrbitalMusicMod.Settings.MenuDefaultTrackId;
                default:
                    return string.Empty;
            }
        }

        private static void SetContextDefaultTrackId(OrbitalMusicPlaybackContext context, string trackId)
        {
            switch (context)
            {
                case OrbitalMusicPlaybackContext.Orbital:
                    OrbitalMusicMod.Settings.OrbitalDefaultTrackId = trackId ?? string.Empty;
                    break;
                case OrbitalMusicPlaybackContext.Surface:
                    OrbitalMusicMod.Settings.SurfaceDefaultTrackId = trackId ?? string.Empty;
                    break;
                case OrbitalMusicPlaybackContext.Menu:
                    OrbitalMusicMod.Settings.MenuDefaultTrackId = trackId ?? string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Shuffle is on if either the global switch or the current area's switch is on.
        /// </summary>
        private static bool IsShuffleActive()
        {
            return OrbitalMusicMod.Settings.ShuffleEnabled || GetContextShuffleEnabled(currentContext);
        }

        public static bool IsCurrentContextShuffleEnabled()
        {
            return GetContextShuffleEnabled(EffectiveEditableContext());
        }

        private static bool GetContextShuffleEnabled(OrbitalMusicPlaybackContext context)
        {
            switch (context)
            {
                case OrbitalMusicPlaybackContext.Orbital:
                    return OrbitalMusicMod.Settings.OrbitalShuffleEnabled;
                case OrbitalMusicPlaybackContext.Surface:
                    return OrbitalMusicMod.Settings.SurfaceShuffleEnabled;
                case OrbitalMusicPlaybackContext.Menu:
                    return OrbitalMusicMod.Settings.MenuShuffleEnabled;
                default:
                    return false;
            }
        }

        private static void SetContextShuffleEnabled(OrbitalMusicPlaybackContext context, bool enabled)
        {
            switch (context)
            {
                case OrbitalMusicPlaybackContext.Orbital:
                    OrbitalMusicMod.Settings.OrbitalShuffleEnabled = enabled;
                    break;
                case OrbitalMusicPlaybackContext.Surface:
                    OrbitalMusicMod.Settings.SurfaceShuffleEnabled = enabled;
                    break;
                case OrbitalMusicPlaybackContext.Menu:
                    OrbitalMusicMod.Settings.MenuShuffleEnabled = enabled;
                    break;
            }
        }

        /// <summary>
        /// Stored per-area volumes are clamped to 0-1 when read. With no context applied the factor
        /// is 1.
        /// </summary>
        private static float GetContextVolumeMultiplier(OrbitalMusicPlaybackContext context)
        {
            switch (context)
            {
                case OrbitalMusicPlaybackContext.Orbital:
                    return Mathf.Clamp01(OrbitalMusicMod.Settings.OrbitalVolumeMultiplier);
                case OrbitalMusicPlaybackContext.Surface:
                    return Mathf.Clamp01(OrbitalMusicMod.Settings.SurfaceVolumeMultiplier);
                case OrbitalMusicPlaybackContext.Menu:
                    return Mathf.Clamp01(OrbitalMusicMod.Settings.MenuVolumeMultiplier);
                default:
                    return 1f;
            }
        }

        private static void SetContextVolumeMultiplier(OrbitalMusicPlaybackContext context, float volume)
        {
            switch (context)
            {
                case OrbitalMusicPlaybackContext.Orbital:
                    OrbitalMusicMod.Settings.OrbitalVolumeMultiplier = volume;
                    break;
                case OrbitalMusicPlaybackContext.Surface:
                    OrbitalMusicMod.Settings.SurfaceVolumeMultiplier = volume;
                    break;
                case OrbitalMusicPlaybackContext.Menu:
                    OrbitalMusicMod.Settings.MenuVolumeMultiplier = volume;
                    break;
            }
        }

        /// <summary>
        /// Both None and Window fall to the default branch and map to ToggleKey.
        /// </summary>
        private static KeyCode GetShortcutKey(OrbitalMusicShortcutTarget target)
        {
            switch (target)
            {
                case OrbitalMusicShortcutTarget.PlayPause:
                    return OrbitalMusicMod.Settings.PlayPauseKey;
                case OrbitalMusicShortcutTarget.Previous:
                    return OrbitalMusicMod.Settings.PreviousKey;
                case OrbitalMusicShortcutTarget.Next:
                    return OrbitalMusicMod.Settings.NextKey;
                default:
                    return OrbitalMusicMod.Settings.ToggleKey;
            }
        }

        private static void SetShortcutKey(OrbitalMusicShortcutTarget target, KeyCode key)
        {
            switch (target)
            {
                case OrbitalMusicShortcutTarget.PlayPause:
                    OrbitalMusicMod.Settings.PlayPauseKey = key;
                    break;
                case OrbitalMusicShortcutTarget.Previous:
                    OrbitalMusicMod.Settings.PreviousKey = key;
                    break;
                case OrbitalMusicShortcutTarget.Next:
                    OrbitalMusicMod.Settings.NextKey = key;
                    break;
                default:
                    OrbitalMusicMod.Settings.ToggleKey = key;
                    break;
            }
        }

        /// <summary>
        /// An unassigned key never matches, even if the event itself reports KeyCode.None.
        /// </summary>
        private static bool MatchesShortcut(Event currentEvent, KeyCode key)
        {
            return key != KeyCode.None && currentEvent.keyCode == key;
        }

        /// <summary>
        /// Keeps negative steps in range. Example: -1 and 5 give (-1 + 5) % 5 = 4. The modulus must
        /// be positive; the only caller has already checked that the list is not empty.
        /// </summary>
        private static int PositiveModulo(int value, int modulus)
        {
            return ((value % modulus) + modulus) % modulus;
        }

        /// <summary>
        /// Two nulls do not count as the same track, so the checks above treat a missing track as
        /// never current.
        /// </summary>
        private static bool IsSameTrack(OrbitalMusicTrack left, OrbitalMusicTrack right)
        {
            return left != null && right != null && string.Equals(left.Id, right.Id, StringComparison.Ordinal);
        }

        private static bool ContainsIgnoreCase(string haystack, string needle)
        {
            return !string.IsNullOrEmpty(haystack) && !string.IsNullOrEmpty(needle) && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// HashSet.Add returns false for a key it already holds, so each key is logged only the
        /// first time it is seen.
        /// </summary>
        private static void LogWarningOnce(string key, string message, Exception exception)
        {
            if (!loggedWarnings.Add(key))
            {
                return;
            }

            if (exception == null)
            {
                Log.Warning("[OrbitalMusic] " + message);
            }
            else
            {
                Log.Warning("[OrbitalMusic] " + message + "\n" + exception);
            }
        }
    }
}
