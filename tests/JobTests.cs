/*
 * One test for each job in shared/jobs.md, driven through the example's GameHost as a player would:
 * keys and clicks go through the patched GUI roots and the mod's own window.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using OrbitalMusic;
using OrbitalMusic.Example;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using static OrbitalMusic.OrbitalMusicController;

namespace OrbitalMusic.Tests;

/// <summary>
/// Each test starts a host with the named song files and drives it with keys, clicks, drags and
/// simulated waits. It then checks the mod's settings, the playlist, the audio sources, the window
/// on top and the log. The tests rely on helpers inherited from ModTest (Start, Click, Shows,
/// Playing, Source, Id, Host) and read controller state such as CurrentTrack, IsPlaying and
/// CurrentContext directly through the using static import. Every test returns at once when
/// Isolated() is true. The durations asserted in the playlist test put Aurora at about 10 seconds,
/// Comet at 14 and Nebula at 6, and several timings below depend on those lengths.
/// </summary>
public class JobTests : ModTest
{
    [Fact]
    public void Load_publishes_the_mod_with_its_saved_settings_and_applies_every_patch()
    {
        if (Isolated()) return;
        // The config file is written before Start so that the first GetSettings call loads it, and
        // the saved flag must come back as MiniPlayerEnabled.
        WriteConfig("<miniPlayerEnabled>True</miniPlayerEnabled>");
        Start("Aurora");

        Assert.NotNull(OrbitalMusicMod.Instance);
        Assert.Equal(Root, OrbitalMusicMod.ModRootDir);
        Assert.True(Settings.MiniPlayerEnabled);
        Assert.Contains("[OrbitalMusic] Harmony patches initialized.", Log);
        // Counts only patched methods declared in the assembly that holds CameraJumper, so adding
        // or removing a patch there changes the expected 10.
        Assert.Equal(10, Harmony.GetAllPatchedMethods().Count(m => m.DeclaringType.Assembly == typeof(CameraJumper).Assembly));
    }

    [Fact]
    public void Window_key_opens_and_closes_the_player_in_a_game_and_on_the_menu()
    {
        if (Isolated()) return;
        Start("Aurora");
        // On the menu, RightControl is the window key at first, and it opens the full window at
        // 820 by 800.
        Host.Key(KeyCode.RightControl);
        Assert.IsType<MusicControlWindow>(Top);
        Assert.Equal(new Vector2(820f, 800f), new Vector2(Top.windowRect.width, Top.windowRect.height));
        Click("X");
        Assert.Null(Top);

        Host.Game();
        Host.Key(KeyCode.RightControl);
        Assert.IsType<MusicControlWindow>(Top);
        Host.Key(KeyCode.RightControl);
        Assert.Null(Top);

        // Moving the binding def's default key to F9 makes F9 toggle the window. After that, the
        // ToggleKey from the settings (F5) opens it, while RightControl, bound to nothing now,
        // does nothing.
        OrbitalMusicKeyBindingDefOf.OrbitalMusic_ToggleControls.defaultKeyCodeA = KeyCode.F9;
        Host.Key(KeyCode.F9);
        Assert.IsType<MusicControlWindow>(Top);
        Host.Key(KeyCode.F9);
        Settings.ToggleKey = KeyCode.F5;
        Host.Key(KeyCode.RightControl);
        Assert.Null(Top);
        Host.Key(KeyCode.F5);
        Assert.IsType<MusicControlWindow>(Top);
    }

    [Fact]
    public void Mod_settings_page_draws_the_full_panel_and_saves_on_close()
    {
        if (Isolated()) return;
        Start("Aurora");
        Settings.MiniPlayerEnabled = true;
        // OpenSettings must report that the page opened. The frame then draws it so that Drawn
        // lists its widgets, including the search field.
        Assert.True(Host.OpenSettings());
        Host.Frame();

        Assert.Equal("Orbital Music", Top.optionalTitle);
        Assert.Contains(Top.Drawn, w => w.Kind == "TextField");
        Click("Shuffle: Off");
        // Closing the page writes the settings, so the single file in Config holds the shuffle
        // flag that the click turned on.
        Host.CloseTop();
        Assert.Contains("<shuffleEnabled>True</shuffleEnabled>", File.ReadAllText(Directory.GetFiles(Config).Single()));
    }

    [Fact]
    public void Playlist_lists_top_level_oggs_by_name_with_durations_errors_refresh_and_folder()
    {
        if (Isolated()) return;
        Start("Nebula", "Comet", "Aurora");
        // A broken ogg and a text file sit at the top level, and a valid copy sits in a subfolder.
        // Only top-level .ogg files may be listed, and the broken one is still listed.
        File.WriteAllText(Path.Combine(Songs, "Broken.ogg"), "not an ogg file");
        File.WriteAllText(Path.Combine(Songs, "notes.txt"), "text");
        Directory.CreateDirectory(Path.Combine(Songs, "Extra"));
        File.Copy(Path.Combine(Songs, "Comet.ogg"), Path.Combine(Songs, "Extra", "Deep.ogg"));
        OpenWindowInGame();
        Click("Refresh");
        // The short wait gives loading time before durations and load states are read.
        Host.Wait(0.2f);

        var playlist = GetPlaylist();
        // Order follows display name, not the order the songs were created in.
        Assert.Equal(new[] { "Aurora", "Broken", "Comet", "Nebula" }, playlist.Select(t => t.DisplayName));
        // The failed track reports 0 seconds, so it fills the second slot of the expected
        // durations.
        Assert.Equal(new[] { 10f, 0f, 14f, 6f }, playlist.Select(t => (float)System.Math.Round(GetDurationSeconds(t))));
        var broken = playlist[1];
        Assert.Equal(OrbitalMusicTrackLoadState.Failed, broken.LoadState);
        Assert.Contains("Could not load 'Sounds/Songs/OrbitalMusic/Broken.ogg': " + broken.FailureMessage, Log);
        Assert.True(Shows("Load errors: 1") && Shows("00:10"));

        // A song added after the scan appears only after another Refresh.
        AddSong("Nebula", "Zenith");
        Click("Refresh");
        Assert.Contains("Zenith", GetPlaylist().Select(t => t.DisplayName));

        // With the folder deleted, the Folder button recreates it and then asks to open it as a
        // file URL, which the host logs.
        Directory.Delete(Songs, true);
        Click("Folder");
        Assert.True(Directory.Exists(Songs));
        Assert.Contains("OpenURL file:///" + Songs, Log);
    }

    [Fact]
    public void Search_filters_by_name_or_path_ignoring_case()
    {
        if (Isolated()) return;
        Start("Aurora", "Comet", "Nebula");
        OpenWindowInGame();
        // Typed text lands in SearchText and hides rows whose name does not match, whatever the
        // case.
        Host.Type("NEB");

        Assert.Equal("NEB", Settings.SearchText);
        Assert.True(Shows("Nebula"));
        Assert.False(Shows("Aurora"));
        // A padded, lower-case path fragment still matches all three songs, because they share
        // that folder.
        Assert.Equal(3, GetPlaylist(" sounds/songs ").Count);
    }

    [Fact]
    public void Clicking_a_row_crossfades_to_it_and_clicking_it_again_pauses_and_resumes()
    {
        if (Isolated()) return;
        Start("Aurora", "Comet");
        OpenWindowInGame();
        Click("Aurora");
        Host.Wait(4f);
        Assert.True(Playing("Aurora"));

        Click("Comet");
        // Right after the second click both songs sound during the crossfade. After 3.5 seconds
        // the old one has stopped and Comet is at full volume.
        Assert.True(Playing("Comet") && Playing("Aurora"));
        Host.Wait(3.5f);
        Assert.False(Playing("Aurora"));
        Assert.Equal(1f, Source("Comet").volume, 2);

        // Clicking the current row toggles pause instead of restarting the song.
        Click("Comet");
        Assert.True(Source("Comet").isPaused);
        Click("Comet");
        Assert.True(Playing("Comet"));

        // A newer pick wins over an earlier one still loading.
        AddSong("Nebula");
        // Nebula is picked while newly added and Aurora right after it. The later pick must stay
        // current even if Nebula finishes loading afterwards.
        RefreshPlaylistNow();
        SelectTrack(GetPlaylist("Nebula")[0]);
        SelectTrack(GetPlaylist("Aurora")[0]);
        Host.Wait(1f);
        Assert.Equal("Aurora", CurrentTrack.DisplayName);
    }

    [Fact]
    public void Transport_buttons_and_keys_play_pause_and_step_through_the_list()
    {
        if (Isolated()) return;
        Start("Aurora", "Comet", "Nebula");
        OpenWindowInGame();
        // With nothing picked yet, Play starts the first song in list order.
        Click("Play");
        Assert.True(IsPlaying);
        Assert.Equal("Aurora", CurrentTrack.DisplayName);
        Click("Next");
        Assert.Equal("Comet", CurrentTrack.DisplayName);
        Click("Previous");
        Assert.Equal("Aurora", CurrentTrack.DisplayName);
        Click("Pause");
        Assert.False(IsPlaying);

        Settings.PlayPauseKey = KeyCode.P;
        Settings.NextKey = KeyCode.N;
        Settings.PreviousKey = KeyCode.B;
        Host.Key(KeyCode.P);
        Assert.True(IsPlaying);
        // Previous from Aurora wraps to the last song (Nebula), and Next from the last wraps back
        // to Aurora.
        Host.Key(KeyCode.B);
        Assert.Equal("Nebula", CurrentTrack.DisplayName);
        Host.Key(KeyCode.N);
        Assert.Equal("Aurora", CurrentTrack.DisplayName);
    }

    [Fact]
    public void Dragging_the_progress_bar_seeks_on_release_and_each_song_resumes_where_it_was()
    {
        if (Isolated()) return;
        Start("Aurora", "Comet");
        OpenWindowInGame();
        Click("Aurora");
        Host.Wait(1f);
        // Releasing at the middle of the bar seeks Aurora, about 10 seconds long, to about 5
        // seconds.
        DragProgressTo(0.5f);
        Assert.InRange(Source("Aurora").time, 4.9f, 5.2f);

        Click("Comet");
        Host.Wait(4f);
        // Leaving Aurora stores its position, between 5 and 9 seconds after the seek and the fade.
        // Clicking it again resumes within a small margin of that value.
        float saved = Settings.SavedSongTimes[Id("Aurora")];
        Assert.InRange(saved, 5f, 9f);
        Click("Aurora");
        Assert.InRange(Source("Aurora").time, saved - 0.1f, saved + 0.2f);

        // A drag held while the song ends and shuffle moves on never seeks the next song.
        Click("Shuffle: Off");
        // The mouse goes down at 90 percent and stays down while Aurora ends and shuffle moves to
        // Comet. Releasing must not seek Comet to 0.9 × 14 = 12.6 seconds, so its time stays below
        // 7.
        Vector2 nearEnd = ProgressBarPoint(0.9f);
        Host.MouseEvent(EventType.MouseDown, nearEnd);
        Host.Wait(6f);
        Host.MouseEvent(EventType.MouseUp, nearEnd);
        Assert.InRange(Source("Comet").time, 0f, 7f);
    }

    [Fact]
    public void Volume_sliders_music_preference_and_fade_length_shape_the_output()
    {
        if (Isolated()) return;
        Start("Aurora", "Comet");
        OpenWindowInGame();
        // Turning surface playback on starts Aurora on the current map, so the volume sliders have
        // audible output.
        Click("Surface: Off");
        Host.Wait(0.5f);
        Rect[] sliders = Top.Drawn.Where(w => w.Kind == "Slider").Select(w => w.Rect).ToArray();
        // Dragging the third slider to 20 percent of its width sets the fade length to 2 seconds.
        Host.Drag(sliders[2].center, new Vector2(sliders[2].x + sliders[2].width * 0.2f, sliders[2].center.y));
        Assert.Equal(2f, Settings.FadeSeconds, 2);
        // A drag that starts and ends at the centre sets each of the first two sliders to its
        // midpoint, 0.5.
        foreach (Rect slider in sliders.Take(2))
        {
            Host.Drag(slider.center, slider.center);
        }
        Prefs.VolumeMusic = 0.8f;
        Host.Wait(2.5f);
        Assert.Equal(0.5f, Settings.VolumeMultiplier, 2);
        Assert.Equal(0.5f, Settings.SurfaceVolumeMultiplier, 2);
        // The output is 0.5 × 0.5 × 0.8 = 0.2: both multipliers times the game's music preference.
        Assert.Equal(0.2f, Source("Aurora").volume, 2);

        Click("Next");
        Host.Wait(1f);
        // With the 2-second fade, Comet is still rising after 1 second and reaches the full 0.2
        // after 2.1 seconds.
        Assert.InRange(Source("Comet").volume, 0.01f, 0.19f);
        Host.Wait(1.1f);
        Assert.Equal(0.2f, Source("Comet").volume, 2);
    }

    [Fact]
    public void Areas_start_their_track_hand_back_to_the_game_and_keep_its_music_silent()
    {
        if (Isolated()) return;
        Start("Aurora");
        // A plain game runs the game's own music. Showing the world with Odyssey active enters the
        // orbital context, which starts Aurora and silences that music.
        Host.Game();
        Host.Wait(0.5f);
        Assert.True(GameMusic.isPlaying);
        ModsConfig.OdysseyActive = true;
        CameraJumper.TryShowWorld();
        Host.Wait(0.5f);
        Assert.Equal(OrbitalMusicPlaybackContext.Orbital, CurrentContext);
        Assert.True(Playing("Aurora"));
        Assert.False(GameMusic.isPlaying);

        CameraJumper.TryHideWorld();
        // Leaving the world fades the mod out, hands back to the game's music and keeps Aurora's
        // position.
        Host.Wait(4f);
        Assert.Equal(OrbitalMusicPlaybackContext.None, CurrentContext);
        Assert.False(Playing("Aurora"));
        Assert.True(GameMusic.isPlaying);
        Assert.True(Settings.SavedSongTimes[Id("Aurora")] > 0f);

        // A game started with "GravshipPlatform" also counts as orbital, and turning music off
        // there silences both the mod and the game.
        Host.Game("GravshipPlatform");
        Host.Wait(0.5f);
        Assert.Equal(OrbitalMusicPlaybackContext.Orbital, CurrentContext);
        SetMusicEnabled(false);
        Host.Wait(4f);
        Assert.False(Playing("Aurora") || GameMusic.isPlaying);

        SetMusicEnabled(true);
        // With PlayOnSurface set, a plain game map becomes the surface context.
        Settings.PlayOnSurface = true;
        Host.Game();
        Host.Wait(0.5f);
        Assert.Equal(OrbitalMusicPlaybackContext.Surface, CurrentContext);
        Assert.True(Playing("Aurora"));

        Host.Menu();
        // On the menu no context is active until a menu track is set. Then the menu context plays
        // it and stops the game's music.
        Host.Wait(4f);
        Assert.Equal(OrbitalMusicPlaybackContext.None, CurrentContext);
        Assert.True(GameMusic.isPlaying);
        Settings.MenuDefaultTrackId = Id("Aurora");
        Host.Wait(0.5f);
        Assert.Equal(OrbitalMusicPlaybackContext.Menu, CurrentContext);
        Assert.True(Playing("Aurora"));
        Assert.False(GameMusic.isPlaying);

        // A song still loading when the area is left never starts outside it.
        Settings.MenuDefaultTrackId = null;
        // The pick is made just after the menu context ends, so even after the fade time Comet
        // must stay silent and the game's music keeps playing.
        Host.Wait(0.35f);
        AddSong("Comet");
        RefreshPlaylistNow();
        SelectTrack(GetPlaylist("Comet")[0]);
        Host.Frame();
        Assert.Equal(OrbitalMusicPlaybackContext.None, CurrentContext);
        Host.Wait(4f);
        Assert.False(Playing("Comet"));
        Assert.True(GameMusic.isPlaying);
    }

    [Fact]
    public void Defaults_pick_the_track_and_trigger_random_is_ignored_while_one_is_set()
    {
        if (Isolated()) return;
        Start("Aurora", "Comet");
        OpenWindowInGame();
        Click("Comet");
        // While a default track is set, the trigger random button shows "..." and clicking it
        // changes nothing. After Clear Default it reads Off and turns on.
        Click("Set Default");
        Assert.Equal(Id("Comet"), Settings.DefaultTrackId);
        Click("Trigger Random: ...");
        Assert.False(Settings.RandomOnTriggerEnabled);
        // Set Area stores the selected track as the menu track.
        Click("Set Area");
        Assert.Equal(Id("Comet"), Settings.MenuDefaultTrackId);
        Click("Clear Default");
        Click("Trigger Random: Off");
        Assert.True(Settings.RandomOnTriggerEnabled);

        // Aurora is clicked last, yet the menu still plays its stored track, Comet.
        Click("Aurora");
        Host.Menu();
        Host.Wait(0.5f);
        Assert.Equal("Comet", CurrentTrack.DisplayName);
        Assert.True(Playing("Comet"));
    }

    [Fact]
    public void Shuffle_starts_another_song_at_the_end_and_without_it_the_song_loops()
    {
        if (Isolated()) return;
        Start("Aurora", "Nebula");
        OpenWindowInGame();
        // With shuffle on, Nebula (about 6 seconds) ends within 6.5 seconds and the only other
        // song, Aurora, follows.
        Click("Shuffle: Off");
        Click("Nebula");
        Host.Wait(6.5f);
        Assert.Equal("Aurora", CurrentTrack.DisplayName);
        Assert.True(Playing("Aurora"));

        // Turning shuffle off makes the current source loop.
        Click("Shuffle: On");
        Assert.True(Source("Aurora").loop);
        Click("Area Shuffle: Off");
        Assert.True(Settings.MenuShuffleEnabled);
        Click("Favorites Only: Off");
        Assert.True(Settings.ShuffleFavoritesOnly);
    }

    [Fact]
    public void Favorite_marks_the_row_and_hide_removes_it_unless_hidden_songs_are_shown()
    {
        if (Isolated()) return;
        Start("Aurora", "Comet");
        OpenWindowInGame();
        Click("Aurora");
        // The favourite mark ">*" appears in the row, and the track's id is stored.
        Click("Favorite");
        Assert.True(Shows(">*"));
        Assert.Contains(Id("Aurora"), Settings.FavoriteTrackIds);

        // Hide drops the selected song from the playlist and the drawn rows until hidden songs are
        // shown, which also offers Unhide.
        Click("Hide");
        Host.Frame();
        Assert.DoesNotContain("Aurora", GetPlaylist().Select(t => t.DisplayName));
        Assert.False(Shows("Aurora"));
        Click("Show Hidden: Off");
        Host.Frame();
        Assert.True(Shows("Aurora") && Shows("Unhide"));
    }

    [Fact]
    public void Music_and_surface_switches_start_and_stop_playback()
    {
        if (Isolated()) return;
        Start("Aurora");
        OpenWindowInGame();
        Click("Surface: Off");
        Host.Wait(0.5f);
        Assert.True(Playing("Aurora"));

        // Music off fades out, saves the flag and shows the status Off. Music on restarts playback
        // at once.
        Click("Turn Music Off");
        Host.Wait(3.5f);
        Assert.False(Settings.MusicEnabled);
        Assert.False(Playing("Aurora"));
        Assert.Equal("Off", PlaybackStatus);
        Click("Turn Music On");
        Assert.True(Playing("Aurora"));

        // Turning surface playback off fades the mod out and the game's music returns.
        Click("Surface: On");
        Host.Wait(4f);
        Assert.False(Playing("Aurora"));
        Assert.True(GameMusic.isPlaying);
    }

    [Fact]
    public void Mini_player_opens_small_with_name_status_progress_and_transport()
    {
        if (Isolated()) return;
        Start("Aurora");
        OpenWindowInGame();
        // Mini is turned on, then the key closes and reopens the window so it opens as the mini
        // player, 420 by 180 with no search field.
        Click("Mini: Off");
        Host.Key(KeyCode.RightControl);
        Host.Key(KeyCode.RightControl);
        Host.Frame();

        Assert.Equal(new Vector2(420f, 180f), new Vector2(Top.windowRect.width, Top.windowRect.height));
        Assert.True(Shows("Aurora") && Shows("Standby") && Shows("Progress") && Shows("Mini: On"));
        Assert.DoesNotContain(Top.Drawn, w => w.Kind == "TextField");
        Click("Play");
        Assert.True(Playing("Aurora"));
    }

    [Fact]
    public void Shortcuts_are_assigned_from_the_next_key_cleared_and_labelled()
    {
        if (Isolated()) return;
        Start("Aurora");
        OpenWindowInGame();
        // The second Assign button is the Play/Pause one, as the label checked next shows.
        Click("Assign", 2);
        Assert.True(Shows("Shortcut: press a key (Esc cancels)"));
        Host.Key(KeyCode.P);
        Assert.Equal(KeyCode.P, Settings.PlayPauseKey);
        Assert.True(Shows("Play/Pause: P"));
        // The captured P only sets the shortcut and does not also start playback.
        Assert.False(IsPlaying);

        Click("Assign", 1);
        Host.Key(KeyCode.F6);
        Assert.True(Shows("Window: F6"));
        // Escape ends capture without assigning, so NextKey stays None.
        Click("Assign", 4);
        Host.Key(KeyCode.Escape);
        Assert.False(CapturingShortcut);
        Assert.Equal(KeyCode.None, Settings.NextKey);
        Click("Clear", 2);
        Assert.Equal(KeyCode.None, Settings.PlayPauseKey);

        // F6 is now the window key: the first press closes the open window and RightControl no
        // longer opens it. Another F6 reopens it showing the cleared Play/Pause key.
        Host.Key(KeyCode.F6);
        Assert.Null(Top);
        Host.Key(KeyCode.RightControl);
        Assert.Null(Top);
        Host.Key(KeyCode.F6);
        Assert.True(Shows("Play/Pause: None"));
    }

    [Fact]
    public void Language_switch_turns_every_label_turkish_and_back()
    {
        if (Isolated()) return;
        Start("Aurora");
        OpenWindowInGame();
        // After switching, the English labels are gone and the button offers English to switch
        // back.
        Click("Turkish");
        Assert.True(Settings.TurkishLanguage);
        Assert.True(Shows("Müziği Kapat") && Shows("Oynat") && Shows("English"));
        Assert.False(Shows("Turn Music Off"));
        Click("English");
        Assert.True(Shows("Turn Music Off"));
    }

    [Fact]
    public void Settings_and_positions_are_read_back_on_the_next_start()
    {
        if (Isolated()) return;
        Start("Aurora", "Comet");
        OpenWindowInGame();
        Click("Comet");
        Host.Wait(2f);
        Click("Favorite");
        Click("Shuffle: Off");
        Click("Turkish");
        // The pause button is clicked by its Turkish label, since the language was just switched.
        Click("Duraklat");

        // A new host on the same root and config folder reloads everything from the saved file.
        // Comet's position reflects the 2-second wait.
        new GameHost(Root, Config);
        Assert.True(Settings.ShuffleEnabled && Settings.TurkishLanguage);
        Assert.Equal(Id("Comet"), Settings.SelectedTrackId);
        Assert.Equal(new[] { Id("Comet") }, Settings.FavoriteTrackIds);
        Assert.InRange(Settings.SavedSongTimes[Id("Comet")], 2f, 2.8f);
    }
}
