/*
 * Tests of the rules the jobs rest on: the area choice and its stability delay, restarting near
 * the end, the random pick, old selection names, settings clamps and fallbacks on load, track
 * loading and the order of shortcut handling.
 */
using System.IO;
using System.Linq;
using OrbitalMusic;
using RimWorld;
using UnityEngine;
using Verse;
using static OrbitalMusic.OrbitalMusicController;

namespace OrbitalMusic.Tests;

/// <summary>
/// Every test starts with Isolated(), so its body runs in a fresh load context with new copies of
/// the mod's statics. The call in the default context then returns early, after rethrowing any
/// failure from that run.
/// </summary>
public class RuleTests : ModTest
{
    [Fact]
    public void Area_is_applied_only_after_holding_for_035_seconds_and_orbit_outranks_surface()
    {
        if (Isolated()) return;
        Start("Aurora");
        Host.Game();
        ModsConfig.OdysseyActive = true;
        CameraJumper.TryShowWorld();
        // The world shows for 0.2 s, less than the 0.35 s hold, and is then hidden. The 0.5 s wait
        // checks that this brief switch set no context and created no source for Aurora.
        Host.Wait(0.2f);
        CameraJumper.TryHideWorld();
        Host.Wait(0.5f);
        Assert.Equal(OrbitalMusicPlaybackContext.None, CurrentContext);
        Assert.Null(Source("Aurora"));

        CameraJumper.TryShowWorld();
        // After 0.3 s of world view the context is still None. The next 0.15 s brings the total to
        // 0.45 s, past the hold, so Orbital is applied and Aurora plays.
        Host.Wait(0.3f);
        Assert.Equal(OrbitalMusicPlaybackContext.None, CurrentContext);
        Host.Wait(0.15f);
        Assert.Equal(OrbitalMusicPlaybackContext.Orbital, CurrentContext);
        Assert.True(Playing("Aurora"));

        // With surface play on and an AsteroidField map, the context stays Orbital while
        // OdysseyActive is true. Clearing it makes the same view resolve to Surface once the hold
        // has passed again.
        Settings.PlayOnSurface = true;
        Host.Game("AsteroidField");
        Host.Wait(0.5f);
        Assert.Equal(OrbitalMusicPlaybackContext.Orbital, CurrentContext);
        ModsConfig.OdysseyActive = false;
        Host.Wait(0.5f);
        Assert.Equal(OrbitalMusicPlaybackContext.Surface, CurrentContext);
    }

    [Fact]
    public void Positions_in_the_last_second_restart_at_zero()
    {
        if (Isolated()) return;
        // Saves 9.5 s for Aurora, a position in its last second, so selecting it starts within 0.2
        // s of zero.
        WriteConfig("<savedSongTimes><keys><li>" + Id("Aurora") + "</li></keys><values><li>9.5</li></values></savedSongTimes>");
        Start("Aurora");
        OpenWindowInGame();
        Click("Aurora");
        Assert.InRange(Source("Aurora").time, 0f, 0.2f);

        // After 2 s of play, dragging to 95% of the bar lands in the last second again. The source
        // restarts near zero, and the stored time is reset to 0 to one decimal place.
        Host.Wait(2f);
        DragProgressTo(0.95f);
        Assert.InRange(Source("Aurora").time, 0f, 0.2f);
        Assert.Equal(0f, Settings.SavedSongTimes[Id("Aurora")], 1);
    }

    [Fact]
    public void Random_pick_keeps_to_favourites_and_repeats_a_song_only_when_it_is_the_only_one()
    {
        if (Isolated()) return;
        Start("Nebula", "Aurora", "Comet");
        // Only Comet is a favourite, so with favourites-only shuffle it is the one candidate.
        // Nebula loads as 6 s long, so waiting 6.5 s passes its end and triggers the pick.
        Settings.ShuffleEnabled = true;
        Settings.ShuffleFavoritesOnly = true;
        Settings.FavoriteTrackIds.Add(Id("Comet"));
        OpenWindowInGame();
        Host.Type("neb");
        Click("Nebula");
        Host.Wait(6.5f);
        Assert.Equal("Comet", CurrentTrack.DisplayName);

        // With the Aurora and Comet files deleted, Nebula is the only song left. The next pick
        // repeats it, and it is still current and playing 6 s later.
        File.Delete(Path.Combine(Songs, "Aurora.ogg"));
        File.Delete(Path.Combine(Songs, "Comet.ogg"));
        Click("Nebula");
        Host.Wait(2.5f);
        Assert.Equal("Nebula", CurrentTrack.DisplayName);
        Host.Wait(6f);
        Assert.Equal("Nebula", CurrentTrack.DisplayName);
        Assert.True(Playing("Nebula"));
    }

    [Fact]
    public void Old_selection_names_resolve_to_song_files()
    {
        if (Isolated()) return;
        Start("Aurora");
        // These files are added after the mod has loaded. After 2.1 s, the selection resolves to
        // the one named "Hazy - Universe".
        AddSong("Comet", "Hazy - Universe");
        AddSong("Nebula", "Deep Space");
        Host.Wait(2.1f);
        Assert.Equal("Hazy - Universe", SelectedTrack.DisplayName);

        // With SelectedTrackId empty, SelectedSongDefName decides the track. A def name with
        // underscores for spaces resolves, a file id resolves, and an unknown name ends on Aurora.
        Settings.SelectedTrackId = string.Empty;
        Settings.SelectedSongDefName = "OrbitalMusic_Deep_Space";
        Assert.Equal("Deep Space", SelectedTrack.DisplayName);
        Settings.SelectedTrackId = string.Empty;
        Settings.SelectedSongDefName = Id("Aurora");
        Assert.Equal("Aurora", SelectedTrack.DisplayName);
        Settings.SelectedTrackId = string.Empty;
        Settings.SelectedSongDefName = "OrbitalMusic_Missing";
        Assert.Equal("Aurora", SelectedTrack.DisplayName);
    }

    [Fact]
    public void Loading_settings_clamps_ranges_and_replaces_nulls_and_missing_keys_take_defaults()
    {
        if (Isolated()) return;
        // Volume 1.5 clamps to 1, orbital volume -0.5 to 0 and fade 12 to 10. IsNull elements load
        // as an empty string or an empty set, and absent keys keep their defaults.
        WriteConfig("<volumeMultiplier>1.5</volumeMultiplier><orbitalVolumeMultiplier>-0.5</orbitalVolumeMultiplier>"
            + "<fadeSeconds>12</fadeSeconds><searchText IsNull=\"True\" /><selectedSongDefName IsNull=\"True\" />"
            + "<favoriteTrackIds IsNull=\"True\" /><toggleKey>F8</toggleKey>");
        Start();

        Assert.Equal(1f, Settings.VolumeMultiplier);
        Assert.Equal(0f, Settings.OrbitalVolumeMultiplier);
        Assert.Equal(10f, Settings.FadeSeconds);
        Assert.Equal(string.Empty, Settings.SearchText);
        Assert.Equal(string.Empty, Settings.SelectedSongDefName);
        Assert.Empty(Settings.FavoriteTrackIds);
        Assert.Empty(Settings.SavedSongTimes);
        Assert.Equal(KeyCode.F8, Settings.ToggleKey);
        Assert.True(Settings.MusicEnabled);
        Assert.Equal(1f, Settings.SurfaceVolumeMultiplier);

        WriteConfig("<fadeSeconds>-1</fadeSeconds>");
        // A second host on the same root rereads the file. Fade -1 clamps to 0, and the absent def
        // name takes its default.
        new Example.GameHost(Root, Config);
        Assert.Equal(0f, Settings.FadeSeconds);
        Assert.Equal("OrbitalMusic_OrbitalTheme", Settings.SelectedSongDefName);
    }

    [Fact]
    public void Track_load_fails_for_a_missing_or_broken_file_and_retries_after_a_failure()
    {
        if (Isolated()) return;
        Start();
        string path = Path.Combine(Songs, "Late.ogg");
        var track = new OrbitalMusicTrack(Id("Late"), "Late", "Sounds/Songs/OrbitalMusic/Late.ogg", path, 0, 0);
        // The path has no file yet, so BeginLoad fails at once with a message.
        track.BeginLoad();
        Assert.Equal(OrbitalMusicTrackLoadState.Failed, track.LoadState);
        Assert.Equal("File does not exist.", track.FailureMessage);

        File.WriteAllText(path, "not an ogg file");
        // A text file exists, so loading runs across frames. UpdateLoad returns false until a
        // frame has run, then true with Failed set.
        track.BeginLoad();
        Assert.False(track.UpdateLoad());
        Host.Frame();
        Assert.True(track.UpdateLoad());
        Assert.Equal(OrbitalMusicTrackLoadState.Failed, track.LoadState);
        Assert.False(string.IsNullOrEmpty(track.FailureMessage));

        AddSong("Nebula", "Late");
        // BeginLoad after a failure starts over. With Nebula's data in place, one frame brings
        // Loaded, 6 s and a clip named Late.
        track.BeginLoad();
        Assert.Equal(OrbitalMusicTrackLoadState.Loading, track.LoadState);
        Host.Frame();
        track.UpdateLoad();
        Assert.Equal(OrbitalMusicTrackLoadState.Loaded, track.LoadState);
        Assert.Equal(6f, track.DurationSeconds, 1);
        Assert.Equal("Late", track.Clip.name);
    }

    [Fact]
    public void Shortcut_capture_comes_before_transport_keys_which_come_before_the_window_key()
    {
        if (Isolated()) return;
        Start("Aurora");
        Host.Game();
        // Both actions sit on F6, so the press toggles playback and opens no window. Transport
        // keys are checked before the window key.
        Settings.PlayPauseKey = KeyCode.F6;
        Settings.ToggleKey = KeyCode.F6;
        Host.Key(KeyCode.F6);
        Assert.True(IsPlaying);
        Assert.Null(Top);

        Settings.ToggleKey = KeyCode.F7;
        Host.Key(KeyCode.F7);
        // The fourth Assign button starts capture, so F6 becomes NextKey instead of toggling
        // playback.
        Click("Assign", 4);
        Host.Key(KeyCode.F6);
        Assert.Equal(KeyCode.F6, Settings.NextKey);
        Assert.True(IsPlaying);

        Click("Assign", 1);
        // Escape during capture ends it without rebinding the toggle key, and the window stays
        // open.
        Host.Key(KeyCode.Escape);
        Assert.False(CapturingShortcut);
        Assert.Equal(KeyCode.F7, Settings.ToggleKey);
        Assert.NotNull(Top);
    }
}
