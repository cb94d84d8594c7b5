/*
 * Holds the add-on's saved preferences and reads or writes them through RimWorld's Scribe system,
 * which uses one ExposeData method for both saving and loading. Each field's initializer, or its
 * type default, matches the default passed to its Look call, so a missing key loads the value a
 * fresh install starts with. After the Look calls, volumes and fade are clamped into range and
 * null strings and collections are replaced, so other code can read them without null checks.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace OrbitalMusic
{
    public sealed class OrbitalMusicSettings : ModSettings
    {
        /// <summary>
        /// Global volume factor; the clamp in ExposeData keeps it within 0..1.
        /// </summary>
        public float VolumeMultiplier = 1f;
        public KeyCode ToggleKey = KeyCode.None;
        public bool MusicEnabled = true;
        public bool PlayOnSurface;
        public bool TurkishLanguage;
        /// <summary>
        /// Unlike the track-id fields, this starts with a def name rather than an empty string.
        /// </summary>
        public string SelectedSongDefName = "OrbitalMusic_OrbitalTheme";
        public string SelectedTrackId = string.Empty;
        public string DefaultTrackId = string.Empty;
        /// <summary>
        /// One default track id per area (orbital, surface, menu), next to the global
        /// DefaultTrackId; each starts empty.
        /// </summary>
        public string OrbitalDefaultTrackId = string.Empty;
        public string SurfaceDefaultTrackId = string.Empty;
        public string MenuDefaultTrackId = string.Empty;
        public bool ShuffleEnabled;
        /// <summary>
        /// Per-area shuffle flags kept alongside the global ShuffleEnabled; each is saved under its
        /// own key.
        /// </summary>
        public bool OrbitalShuffleEnabled;
        public bool SurfaceShuffleEnabled;
        public bool MenuShuffleEnabled;
        public bool ShuffleFavoritesOnly;
        public bool RandomOnTriggerEnabled;
        public string LastAutoTrackId = string.Empty;
        public string SearchText = string.Empty;
        public bool ShowHiddenTracks;
        public bool MiniPlayerEnabled;
        public float FadeSeconds = 3f;
        /// <summary>
        /// Per-area volume factors, clamped to 0..1 like the global one.
        /// </summary>
        public float OrbitalVolumeMultiplier = 1f;
        public float SurfaceVolumeMultiplier = 1f;
        public float MenuVolumeMultiplier = 1f;
        /// <summary>
        /// These have no initializers, so they start at KeyCode's default, KeyCode.None, which is
        /// also the default given to their Look calls.
        /// </summary>
        public KeyCode PlayPauseKey;
        public KeyCode NextKey;
        public KeyCode PreviousKey;
        public List<string> FavoriteTrackIds = new List<string>();
        public List<string> HiddenTrackIds = new List<string>();
        /// <summary>
        /// Maps a string key to a float time; both are saved in value mode.
        /// </summary>
        public Dictionary<string, float> SavedSongTimes = new Dictionary<string, float>();

        public override void ExposeData()
        {
            // The base call runs first so ModSettings handles its own data before these fields.
            base.ExposeData();
            Scribe_Values.Look(ref VolumeMultiplier, "volumeMultiplier", 1f);
            Scribe_Values.Look(ref ToggleKey, "toggleKey", KeyCode.None);
            Scribe_Values.Look(ref MusicEnabled, "musicEnabled", true);
            Scribe_Values.Look(ref PlayOnSurface, "playOnSurface", false);
            Scribe_Values.Look(ref TurkishLanguage, "turkishLanguage", false);
            Scribe_Values.Look(ref SelectedSongDefName, "selectedSongDefName", "OrbitalMusic_OrbitalTheme");
            Scribe_Values.Look(ref SelectedTrackId, "selectedTrackId", string.Empty);
            Scribe_Values.Look(ref DefaultTrackId, "defaultTrackId", string.Empty);
            Scribe_Values.Look(ref OrbitalDefaultTrackId, "orbitalDefaultTrackId", string.Empty);
            Scribe_Values.Look(ref SurfaceDefaultTrackId, "surfaceDefaultTrackId", string.Empty);
            Scribe_Values.Look(ref MenuDefaultTrackId, "menuDefaultTrackId", string.Empty);
            Scribe_Values.Look(ref ShuffleEnabled, "shuffleEnabled", false);
            Scribe_Values.Look(ref OrbitalShuffleEnabled, "orbitalShuffleEnabled", false);
            Scribe_Values.Look(ref SurfaceShuffleEnabled, "surfaceShuffleEnabled", false);
            Scribe_Values.Look(ref MenuShuffleEnabled, "menuShuffleEnabled", false);
            Scribe_Values.Look(ref ShuffleFavoritesOnly, "shuffleFavoritesOnly", false);
            Scribe_Values.Look(ref RandomOnTriggerEnabled, "randomOnTriggerEnabled", false);
            Scribe_Values.Look(ref LastAutoTrackId, "lastAutoTrackId", string.Empty);
            Scribe_Values.Look(ref SearchText, "searchText", string.Empty);
            Scribe_Values.Look(ref ShowHiddenTracks, "showHiddenTracks", false);
            Scribe_Values.Look(ref MiniPlayerEnabled, "miniPlayerEnabled", false);
            Scribe_Values.Look(ref FadeSeconds, "fadeSeconds", 3f);
            Scribe_Values.Look(ref OrbitalVolumeMultiplier, "orbitalVolumeMultiplier", 1f);
            Scribe_Values.Look(ref SurfaceVolumeMultiplier, "surfaceVolumeMultiplier", 1f);
            Scribe_Values.Look(ref MenuVolumeMultiplier, "menuVolumeMultiplier", 1f);
            Scribe_Values.Look(ref PlayPauseKey, "playPauseKey", KeyCode.None);
            Scribe_Values.Look(ref NextKey, "nextKey", KeyCode.None);
            Scribe_Values.Look(ref PreviousKey, "previousKey", KeyCode.None);
            // Track-id lists are saved as plain string values, so ids are stored as text and
            // matched by exact string.
            Scribe_Collections.Look(ref FavoriteTrackIds, "favoriteTrackIds", LookMode.Value);
            Scribe_Collections.Look(ref HiddenTrackIds, "hiddenTrackIds", LookMode.Value);
            Scribe_Collections.Look(ref SavedSongTimes, "savedSongTimes", LookMode.Value, LookMode.Value);

            // The clamps run after both saving and loading, so they also correct the in-memory
            // values; for example, a saved volume of 1.5 loads as 1 and a negative one as 0.
            VolumeMultiplier = Mathf.Clamp01(VolumeMultiplier);
            OrbitalVolumeMultiplier = Mathf.Clamp01(OrbitalVolumeMultiplier);
            SurfaceVolumeMultiplier = Mathf.Clamp01(SurfaceVolumeMultiplier);
            MenuVolumeMultiplier = Mathf.Clamp01(MenuVolumeMultiplier);
            // Fade is limited to 0..10 seconds: a stored 12 becomes 10 and -1 becomes 0.
            FadeSeconds = Mathf.Clamp(
                FadeSeconds,
                0f,
                10f);
            // Loading can leave strings or collections null, for example when a key holds a null
            // value; each one falls back to an empty string or a new empty collection.
            SearchText = SearchText ?? string.Empty;
            SelectedSongDefName = SelectedSongDefName ?? string.Empty;
            SelectedTrackId = SelectedTrackId ?? string.Empty;
            DefaultTrackId = DefaultTrackId ?? string.Empty;
            OrbitalDefaultTrackId = OrbitalDefaultTrackId ?? string.Empty;
            SurfaceDefaultTrackId = SurfaceDefaultTrackId ?? string.Empty;
            MenuDefaultTrackId = MenuDefaultTrackId ?? string.Empty;
            LastAutoTrackId = LastAutoTrackId ?? string.Empty;
            FavoriteTrackIds = FavoriteTrackIds ?? new List<string>();
            HiddenTrackIds = HiddenTrackIds ?? new List<string>();
            SavedSongTimes = SavedSongTimes ?? new Dictionary<string, float>();
        }
    }
}
