/*
 * Draws the music player's IMGUI panel on every GUI pass, as either a full layout or a compact
 * mini player. It reads all state from OrbitalMusicController and OrbitalMusicMod.Settings, and
 * hands every button click, slider change, search edit and shortcut choice back to controller
 * methods. Draw is the entry point: it advances playback, offers the current event to shortcut
 * capture, picks a layout, and then restores the font, anchor and colour that the helpers change.
 * The full layout stacks the header, search bar, playlist and bottom controls, and falls back to a
 * scroll view when the given rect is too short. The only state kept between passes is the two
 * scroll positions and the progress-bar drag flag, target and song, which hold a seek until the
 * mouse is released.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace OrbitalMusic
{
    /// <summary>
    /// Static, so every caller shares one set of scroll positions and one progress-drag state.
    /// </summary>
    public static class OrbitalMusicPanel
    {
        private const float Padding = 12f;
        private const float Gap = 8f;
        private const float RowHeight = 44f;
        private const float ButtonHeight = 32f;
        private const float SmallButtonHeight = 28f;
        /// <summary>
        /// Fits five header button rows: 5 × 32 plus 4 gaps of 8 is 192, inside the 206 left after
        /// top and bottom padding.
        /// </summary>
        private const float HeaderHeight = 230f;
        private const float SearchHeight = 32f;
        /// <summary>
        /// Sized for the bottom stack. After 24 of padding, 306 remain: buttons at 0, progress at
        /// 40, volume at 84, fade at 138 and shortcuts at 184. That leaves the shortcut area
        /// max(104, 306 − 184 − 8) = 114 high.
        /// </summary>
        private const float BottomHeight = 330f;
        private const float MinimumPlaylistHeight = 120f;
        private static readonly Color PanelBackground = new Color(0.06f, 0.075f, 0.085f, 0.96f);
        private static readonly Color SectionBackground = new Color(0.095f, 0.11f, 0.12f, 0.98f);
        private static readonly Color SelectedBackground = new Color(0.17f, 0.29f, 0.21f, 0.95f);
        private static readonly Color MutedBackground = new Color(0.11f, 0.12f, 0.13f, 0.82f);
        private static readonly Color ProgressBackground = new Color(0.02f, 0.025f, 0.03f, 1f);
        private static readonly Color ProgressFill = new Color(0.34f, 0.50f, 0.39f, 1f);
        private static readonly Color ProgressThumb = new Color(0.76f, 0.78f, 0.78f, 1f);
        private static readonly Color Accent = new Color(0.30f, 0.78f, 0.42f, 1f);
        private static readonly Color MutedText = new Color(0.68f, 0.70f, 0.72f, 1f);
        private static readonly Color ErrorText = new Color(1.00f, 0.48f, 0.42f, 1f);

        /// <summary>
        /// Scroll offsets are kept across passes so the list and the full panel keep their position
        /// between frames.
        /// </summary>
        private static Vector2 playlistScroll;
        private static Vector2 fullPanelScroll;
        /// <summary>
        /// True from a mouse-down on the progress bar until the matching mouse-up, or until
        /// another song than progressDragTrack is current. progressDragSeconds holds the seek
        /// target, which is applied only on release.
        /// </summary>
        private static bool progressDragActive;
        private static float progressDragSeconds;
        private static OrbitalMusicTrack progressDragTrack;

        public static void Draw(Rect rect, bool inGameWindow)
        {
            // Runs before anything reads CurrentTrack, IsPlaying or the playback time, so this
            // pass draws up-to-date state.
            OrbitalMusicController.UpdatePlayback();
            var ev = Event.current;
            // Shortcut capture sees the event before any widget does. Using it stops buttons and
            // the search field drawn below from also reacting to the same key.
            if (OrbitalMusicController.TryCaptureShortcut(ev))
            {
                ev.Use();
            }

            // The helpers set Text.Font, Text.Anchor and GUI.color freely, so the caller's values
            // are saved here and put back after drawing.
            var oldFont = Text.Font;
            var oldAnchor = Text.Anchor;
            var oldColor = GUI.color;

            // The mini player appears only inside the in-game window. Any other host always gets
            // the full layout, even with the mini setting on.
            if (inGameWindow && OrbitalMusicMod.Settings.MiniPlayerEnabled)
            {
                DrawMini(rect);
            }
            else
            {
                DrawFull(rect);
            }

            Text.Font = oldFont;
            Text.Anchor = oldAnchor;
            GUI.color = oldColor;
        }

        private static void DrawFull(Rect rect)
        {
            // Smallest height at which every section fits at its fixed size: 230 + 32 + 330 + 24 +
            // 24 + 120 = 760.
            var fullMinHeight = HeaderHeight + SearchHeight + BottomHeight + Gap * 3 + Padding * 2 + MinimumPlaylistHeight;
            if (rect.height >= fullMinHeight)
            {
                DrawFullLayout(rect);
                return;
            }

            // The content is given exactly the minimum height and 16 less width to leave room for
            // the vertical scrollbar. The playlist then gets its 120-pixel minimum.
            var contentRect = new Rect(0f, 0f, Mathf.Max(0f, rect.width - 16f), fullMinHeight);
            Widgets.BeginScrollView(rect, ref fullPanelScroll, contentRect);
            DrawFullLayout(contentRect);
            Widgets.EndScrollView();
        }

        private static void DrawFullLayout(Rect rect)
        {
            Widgets.DrawBoxSolid(rect, PanelBackground);

            var inner = Inset(rect, Padding);
            DrawHeader(new Rect(inner.x, inner.y, inner.width, HeaderHeight));

            var searchTop = inner.y + HeaderHeight + Gap;
            DrawSearch(new Rect(inner.x, searchTop, inner.width, SearchHeight));

            var playlistTop = searchTop + SearchHeight + Gap;
            // The bottom block is pinned to the bottom edge, and the playlist absorbs all spare
            // height between the search bar and it.
            var bottomRect = new Rect(inner.x, inner.yMax - BottomHeight, inner.width, BottomHeight);
            // At the 760 minimum, the inner height is 736 and playlistTop is 278 below inner.y.
            // The bottom block starts at 406, so the playlist gets 406 − 8 − 278 = 120. The 90
            // floor applies only if the rect shrinks below that.
            var playlistRect = new Rect(inner.x, playlistTop, inner.width, Mathf.Max(90f, bottomRect.y - Gap - playlistTop));

            DrawPlaylist(playlistRect);
            DrawBottomControls(bottomRect);
        }

        private static void DrawMini(Rect rect)
        {
            Widgets.DrawBoxSolid(rect, PanelBackground);
            var inner = Inset(rect, Padding);
            var current = OrbitalMusicController.CurrentTrack;
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;

            // Fixed 118-wide button in the top-right corner; the track name to its left gets the
            // remaining width minus 130.
            var buttonRect = new Rect(inner.xMax - 118f, inner.y, 118f, SmallButtonHeight);
            Widgets.Label(new Rect(inner.x, inner.y, inner.width - 130f, 24f), FitText(OrbitalMusicController.GetTrackDisplayName(current), inner.width - 130f));
            // This view is shown only while the mini setting is on, so the button always shows the
            // MiniOn label; clicking it calls ToggleMiniPlayer.
            DrawActionButton(buttonRect, OrbitalMusicText.MiniOn, OrbitalMusicText.TipMini, OrbitalMusicController.ToggleMiniPlayer);

            Text.Font = GameFont.Tiny;
            GUI.color = MutedText;
            Widgets.Label(new Rect(inner.x, inner.y + 25f, inner.width - 34f, 22f), OrbitalMusicController.PlaybackStatus);

            var progressTop = inner.y + 54f;
            DrawProgressSlider(new Rect(inner.x, progressTop, inner.width, 34f));

            var controlsY = progressTop + 42f;
            // Three equal columns separated by two gaps, matching the transport row of the full
            // layout.
            var columnWidth = (inner.width - Gap * 2f) / 3f;
            GUI.color = Color.white;
            var playPauseLabel = OrbitalMusicController.IsPlaying ? OrbitalMusicText.Pause : OrbitalMusicText.Play;
            DrawActionButton(new Rect(inner.x, controlsY, columnWidth, ButtonHeight), OrbitalMusicText.Previous, OrbitalMusicText.TipPrevious, OrbitalMusicController.PlayPreviousSong);
            DrawActionButton(new Rect(inner.x + columnWidth + Gap, controlsY, columnWidth, ButtonHeight), playPauseLabel, OrbitalMusicText.TipPlayPause, OrbitalMusicController.TogglePlayPause);
            DrawActionButton(new Rect(inner.x + (columnWidth + Gap) * 2f, controlsY, columnWidth, ButtonHeight), OrbitalMusicText.Next, OrbitalMusicText.TipNext, OrbitalMusicController.PlayNextSong);
        }

        private static void DrawHeader(Rect rect)
        {
            Widgets.DrawBoxSolidWithOutline(rect, SectionBackground, new Color(0.16f, 0.18f, 0.19f));
            // Buttons take up to 520 pixels or two thirds of the header, whichever is smaller. The
            // title column gets the rest, with a floor of 170. For a 1000-wide header, that is 520
            // for the controls and 1000 − 520 − 36 = 444 for the title.
            var compactControlsWidth = Mathf.Min(520f, rect.width * 0.66f);
            var controlsRect = new Rect(rect.xMax - Padding - compactControlsWidth, rect.y + Padding, compactControlsWidth, rect.height - Padding * 2f);
            var titleRect = new Rect(rect.x + Padding, rect.y + Padding, Mathf.Max(170f, rect.width - compactControlsWidth - Padding * 3f), rect.height - Padding * 2f);

            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Medium;
            GUI.color = Color.white;
            Widgets.Label(new Rect(titleRect.x, titleRect.y, titleRect.width, 30f), FitText("Orbital Music", titleRect.width));

            Text.Font = GameFont.Tiny;
            GUI.color = MutedText;
            var current = OrbitalMusicController.CurrentTrack;
            var playbackText = OrbitalMusicController.PlaybackStatus + " - " + OrbitalMusicController.GetTrackDisplayName(current);
            Widgets.Label(new Rect(titleRect.x, titleRect.y + 34f, titleRect.width, 22f), FitText(playbackText, titleRect.width));
            // The default and area-default labels sit in fixed slots at +56 and +78. An empty
            // label leaves its slot blank rather than moving later lines up.
            var labelText = OrbitalMusicController.DefaultTrackLabel;
            if (!string.IsNullOrEmpty(labelText))
            {
                Widgets.Label(new Rect(titleRect.x, titleRect.y + 56f, titleRect.width, 22f), FitText(labelText, titleRect.width));
            }
            var contextDefaultLabelText = OrbitalMusicController.ContextDefaultTrackLabel;
            if (!string.IsNullOrEmpty(contextDefaultLabelText))
            {
                Widgets.Label(new Rect(titleRect.x, titleRect.y + 78f, titleRect.width, 22f), FitText(contextDefaultLabelText, titleRect.width));
            }
            GUI.color = MutedText;
            // Pinned to the bottom of the title column, independent of how many optional lines
            // were drawn above.
            Widgets.Label(new Rect(titleRect.x, titleRect.yMax - 26f, titleRect.width, 22f), FitText(OrbitalMusicController.ContextLabel(OrbitalMusicController.CurrentContext), titleRect.width));
            GUI.color = Color.white;

            DrawHeaderButtons(controlsRect, current);
        }

        private static void DrawHeaderButtons(Rect rect, OrbitalMusicTrack current)
        {
            var groupLabelWidth = 86f;
            var columnX = rect.x + groupLabelWidth + Gap;
            // After the 86-wide group label and a gap, the remaining width is split into three
            // columns with two gaps. For a 520-wide rect: (520 − 86 − 8 − 16) / 3 ≈ 136.7.
            var columnWidth = (Mathf.Max(0f, rect.width - groupLabelWidth - Gap) - Gap * 2f) / 3f;
            var rowY = rect.y;

            DrawGroupLabel(new Rect(rect.x, rowY, groupLabelWidth, ButtonHeight), OrbitalMusicText.GroupPlayback);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 0), OrbitalMusicMod.Settings.MusicEnabled ? OrbitalMusicText.TurnMusicOff : OrbitalMusicText.TurnMusicOn, OrbitalMusicText.TipTurnMusic, OrbitalMusicController.ToggleMusicEnabled);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 1), OrbitalMusicMod.Settings.PlayOnSurface ? OrbitalMusicText.SurfaceOn : OrbitalMusicText.SurfaceOff, OrbitalMusicText.TipSurface, OrbitalMusicController.ToggleSurfacePlaybackEnabled);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 2), OrbitalMusicMod.Settings.MiniPlayerEnabled ? OrbitalMusicText.MiniOn : OrbitalMusicText.MiniOff, OrbitalMusicText.TipMini, OrbitalMusicController.ToggleMiniPlayer);

            rowY += ButtonHeight + Gap;
            DrawGroupLabel(new Rect(rect.x, rowY, groupLabelWidth, ButtonHeight), OrbitalMusicText.GroupTrack);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 0), OrbitalMusicController.IsFavoriteTrack(current) ? OrbitalMusicText.Unfavorite : OrbitalMusicText.Favorite, OrbitalMusicText.TipFavorite, OrbitalMusicController.ToggleCurrentFavorite);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 1), OrbitalMusicController.IsHiddenTrack(current) ? OrbitalMusicText.UnhideTrack : OrbitalMusicText.HideTrack, OrbitalMusicText.TipHideTrack, OrbitalMusicController.ToggleCurrentHidden);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 2), OrbitalMusicController.IsDefaultTrack(current) ? OrbitalMusicText.ClearDefault : OrbitalMusicText.SetDefault, OrbitalMusicText.TipDefaultTrack, OrbitalMusicController.ToggleDefaultTrack);

            rowY += ButtonHeight + Gap;
            DrawGroupLabel(new Rect(rect.x, rowY, groupLabelWidth, ButtonHeight), OrbitalMusicText.GroupArea);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 0), OrbitalMusicController.IsContextDefaultTrack(current) ? OrbitalMusicText.ClearAreaDefault : OrbitalMusicText.SetAreaDefault, OrbitalMusicText.TipAreaDefault, OrbitalMusicController.ToggleContextDefaultTrack);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 1), OrbitalMusicController.IsCurrentContextShuffleEnabled() ? OrbitalMusicText.ContextShuffleOn : OrbitalMusicText.ContextShuffleOff, OrbitalMusicText.TipAreaShuffle, OrbitalMusicController.ToggleContextShuffleEnabled);
            // Random-on-trigger applies only when no default track is set. Otherwise the button
            // shows the ignored label, is muted and does nothing when clicked.
            var triggerRandomEnabled = OrbitalMusicController.DefaultTrack == null;
            var triggerRandomLabel = triggerRandomEnabled
                ? (OrbitalMusicMod.Settings.RandomOnTriggerEnabled ? OrbitalMusicText.TriggerRandomOn : OrbitalMusicText.TriggerRandomOff)
                : OrbitalMusicText.TriggerRandomIgnored;
            // GUI.color is saved and restored so the muting does not spill into the buttons drawn
            // after this one.
            var oldColor = GUI.color;
            if (!triggerRandomEnabled)
            {
                GUI.color = MutedText;
            }
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 2), triggerRandomLabel, OrbitalMusicText.TipTriggerRandom, OrbitalMusicController.ToggleRandomOnTriggerEnabled, triggerRandomEnabled);
            GUI.color = oldColor;

            rowY += ButtonHeight + Gap;
            DrawGroupLabel(new Rect(rect.x, rowY, groupLabelWidth, ButtonHeight), OrbitalMusicText.GroupLibrary);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 0), OrbitalMusicMod.Settings.ShuffleEnabled ? OrbitalMusicText.ShuffleOn : OrbitalMusicText.ShuffleOff, OrbitalMusicText.TipShuffle, OrbitalMusicController.ToggleShuffleEnabled);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 1), OrbitalMusicMod.Settings.ShuffleFavoritesOnly ? OrbitalMusicText.FavoritesOnlyOn : OrbitalMusicText.FavoritesOnlyOff, OrbitalMusicText.TipFavoritesOnly, OrbitalMusicController.ToggleShuffleFavoritesOnly);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 2), OrbitalMusicMod.Settings.ShowHiddenTracks ? OrbitalMusicText.ShowHidden : OrbitalMusicText.HideHidden, OrbitalMusicText.TipHiddenTracks, OrbitalMusicController.ToggleShowHiddenTracks);

            rowY += ButtonHeight + Gap;
            // An empty group label keeps the fifth row's buttons aligned in the same columns as
            // the labelled rows.
            DrawGroupLabel(new Rect(rect.x, rowY, groupLabelWidth, ButtonHeight), "");
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 0), OrbitalMusicText.Refresh, OrbitalMusicText.TipRefresh, OrbitalMusicController.RefreshPlaylistNow);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 1), OrbitalMusicText.OpenFolder, OrbitalMusicText.TipOpenFolder, OrbitalMusicController.OpenSongsFolder);
            DrawActionButton(ButtonRect(columnX, rowY, columnWidth, 2), OrbitalMusicText.LanguageToggle, OrbitalMusicText.TipLanguage, OrbitalMusicController.ToggleLanguage);
        }

        private static void DrawSearch(Rect rect)
        {
            Widgets.DrawBoxSolidWithOutline(rect, SectionBackground, new Color(0.16f, 0.18f, 0.19f));

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = MutedText;
            Widgets.Label(new Rect(rect.x + Padding, rect.y, 70f, rect.height), OrbitalMusicText.Search);
            GUI.color = Color.white;
            var failedTracks = OrbitalMusicController.GetFailedTracks();
            // Room for the error counter is reserved only when a load has failed; otherwise the
            // search field takes the full width.
            var failedIndicatorWidth = failedTracks.Count > 0 ? 132f : 0f;
            var searchRect = new Rect(rect.x + Padding + 76f, rect.y + 4f, rect.width - Padding * 2f - 76f - failedIndicatorWidth, rect.height - 8f);
            // A null search setting is treated as empty. SetSearchText is called only when the
            // field's text actually differs, not on every pass.
            var oldSearch = OrbitalMusicMod.Settings.SearchText ?? string.Empty;
            var search = Widgets.TextField(searchRect, oldSearch);
            if (!string.Equals(search, oldSearch, StringComparison.Ordinal))
            {
                OrbitalMusicController.SetSearchText(search);
            }

            if (failedTracks.Count > 0)
            {
                var failedRect = new Rect(searchRect.xMax + Gap, rect.y, failedIndicatorWidth - Gap, rect.height);
                GUI.color = ErrorText;
                Widgets.Label(failedRect, FitText(OrbitalMusicText.LoadErrors + ": " + failedTracks.Count, failedRect.width));
                // Hovering the counter lists each failed track with its failure message, one per
                // line.
                TooltipHandler.TipRegion(failedRect, FailedTracksTooltip(failedTracks));
                GUI.color = Color.white;
            }
        }

        private static void DrawPlaylist(Rect rect)
        {
            Widgets.DrawBoxSolidWithOutline(rect, SectionBackground, new Color(0.16f, 0.18f, 0.19f));
            // The list is fetched filtered by the current search text on every pass, so edits show
            // up immediately.
            var tracks = OrbitalMusicController.GetPlaylist(OrbitalMusicMod.Settings.SearchText);
            var inner = Inset(rect, 8f);
            // The width leaves 16 for the scrollbar. The height is at least the visible area, so
            // the empty-list message can be centred. Row i starts at i × 44.
            var viewRect = new Rect(0f, 0f, inner.width - 16f, Mathf.Max(inner.height, tracks.Count * RowHeight));
            Widgets.BeginScrollView(inner, ref playlistScroll, viewRect);
            for (var i = 0; i < tracks.Count; i++)
            {
                DrawTrackRow(new Rect(0f, i * RowHeight, viewRect.width, RowHeight), tracks[i]);
            }

            // Drawn inside the scroll view at the full visible height, so the message sits centred
            // when no track matches.
            if (tracks.Count == 0)
            {
                Text.Font = GameFont.Small;
                Text.Anchor = TextAnchor.MiddleCenter;
                GUI.color = MutedText;
                Widgets.Label(new Rect(0f, 0f, viewRect.width, inner.height), OrbitalMusicText.NoMatches);
            }
            Widgets.EndScrollView();
            GUI.color = Color.white;
        }

        private static void DrawTrackRow(Rect row, OrbitalMusicTrack track)
        {
            var isCurrent = OrbitalMusicController.IsCurrentTrack(track);
            var isHidden = OrbitalMusicController.IsHiddenTrack(track);
            // Only one background is drawn per row, in this order of priority: current track, then
            // hover, then hidden.
            if (isCurrent)
            {
                Widgets.DrawBoxSolid(row, SelectedBackground);
            }
            else if (Mouse.IsOver(row))
            {
                Widgets.DrawBoxSolid(row, new Color(0.13f, 0.15f, 0.16f, 0.9f));
            }
            else if (isHidden)
            {
                Widgets.DrawBoxSolid(row, MutedBackground);
            }

            // The invisible button covers the whole row and is checked before the labels, so a
            // click anywhere on the row selects the track.
            if (Widgets.ButtonInvisible(row))
            {
                OrbitalMusicController.SelectTrack(track);
            }

            var indicatorRect = new Rect(row.x + 8f, row.y + 8f, RowHeight, SmallButtonHeight);
            var titleRect = new Rect(row.x + 58f, row.y + 11f, row.width - 148f, 22f);
            var durationRect = new Rect(row.xMax - 76f, row.y + Padding, 66f, 20f);

            Text.Anchor = TextAnchor.MiddleLeft;
            Text.Font = GameFont.Small;
            GUI.color = isCurrent && OrbitalMusicController.IsPlaying ? Accent : MutedText;
            // Builds the indicator text: ">" when this row is the playing current track, with "*"
            // appended for a favourite. A playing favourite shows ">*", a favourite that is not
            // playing shows "*".
            var prefix = isCurrent && OrbitalMusicController.IsPlaying ? ">" : string.Empty;
            if (OrbitalMusicController.IsFavoriteTrack(track))
            {
                prefix += "*";
            }
            Widgets.Label(indicatorRect, prefix);

            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
            // Failed tracks are drawn in the error colour whether hidden or not; hidden tracks
            // that loaded are muted.
            GUI.color = track.LoadState == OrbitalMusicTrackLoadState.Failed ? ErrorText : (isHidden ? MutedText : Color.white);
            Widgets.Label(titleRect, FitText(OrbitalMusicController.GetTrackDisplayName(track), titleRect.width));

            Text.Anchor = TextAnchor.MiddleRight;
            GUI.color = track.LoadState == OrbitalMusicTrackLoadState.Failed ? ErrorText : MutedText;
            Widgets.Label(durationRect, FormatDuration(OrbitalMusicController.GetDurationSeconds(track)));
            if (track.LoadState == OrbitalMusicTrackLoadState.Failed)
            {
                // The failure message is shown as a tooltip over the whole row only for tracks
                // whose load failed.
                TooltipHandler.TipRegion(row, track.FailureMessage);
            }
            GUI.color = Color.white;
        }

        private static void DrawBottomControls(Rect rect)
        {
            Widgets.DrawBoxSolidWithOutline(rect, SectionBackground, new Color(0.16f, 0.18f, 0.19f));
            var inner = Inset(rect, Padding);
            // Three equal button columns with two gaps between them.
            var columnWidth = (inner.width - Gap * 2f) / 3f;
            var prevRect = new Rect(inner.x, inner.y, columnWidth, ButtonHeight);
            var playRect = new Rect(prevRect.xMax + Gap, inner.y, columnWidth, ButtonHeight);
            var nextRect = new Rect(playRect.xMax + Gap, inner.y, columnWidth, ButtonHeight);
            var playPauseLabel = OrbitalMusicController.IsPlaying ? OrbitalMusicText.Pause : OrbitalMusicText.Play;
            DrawActionButton(prevRect, OrbitalMusicText.Previous, OrbitalMusicText.TipPrevious, OrbitalMusicController.PlayPreviousSong);
            DrawActionButton(playRect, playPauseLabel, OrbitalMusicText.TipPlayPause, OrbitalMusicController.TogglePlayPause);
            DrawActionButton(nextRect, OrbitalMusicText.Next, OrbitalMusicText.TipNext, OrbitalMusicController.PlayNextSong);

            var controlsBaseY = prevRect.yMax + Gap;
            DrawProgressSlider(new Rect(inner.x, controlsBaseY, inner.width, 38f));

            // Each following control starts a fixed step below the previous one. These offsets add
            // up within the 306-pixel inner height that BottomHeight allows.
            controlsBaseY += RowHeight;
            var sliderWidth = (inner.width - Gap) / 2f;
            DrawVolumeSlider(new Rect(inner.x, controlsBaseY, sliderWidth, 46f), OrbitalMusicText.Volume, OrbitalMusicMod.Settings.VolumeMultiplier, OrbitalMusicController.SetVolumeMultiplier);
            // The second slider edits the volume for the current area instead of the global
            // multiplier. Both use the same helper and differ only in their getter and setter.
            DrawVolumeSlider(new Rect(inner.x + sliderWidth + Gap, controlsBaseY, sliderWidth, 46f), OrbitalMusicText.ContextVolume, OrbitalMusicController.GetCurrentContextVolumeMultiplier(), OrbitalMusicController.SetCurrentContextVolumeMultiplier);

            controlsBaseY += 54f;
            DrawFadeSlider(new Rect(inner.x, controlsBaseY, inner.width, 40f));

            controlsBaseY += 46f;
            // The shortcut area takes whatever height remains, but never less than 104, which its
            // two button rows need.
            DrawShortcutControls(new Rect(inner.x, controlsBaseY, inner.width, Mathf.Max(104f, inner.yMax - controlsBaseY - Gap)));
        }

        /// <summary>
        /// Seeking is a three-step gesture read from the current event: mouse-down starts a drag,
        /// drag moves the target, and mouse-up calls SeekCurrentTrack once. The state is kept in
        /// the static drag fields between passes.
        /// </summary>
        private static void DrawProgressSlider(Rect rect)
        {
            var current = OrbitalMusicController.CurrentTrack;
            var duration = OrbitalMusicController.GetDurationSeconds(current);
            var played = OrbitalMusicController.GetPlaybackSeconds(current);
            var barRect = new Rect(rect.x, rect.y + 27f, rect.width, 8f);
            var ev = Event.current;

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;
            Widgets.Label(new Rect(rect.x, rect.y, rect.width * 0.45f, 22f), OrbitalMusicText.Progress);

            Text.Anchor = TextAnchor.UpperRight;
            GUI.color = MutedText;
            var timeText = FormatDuration(played) + " / " + FormatDuration(duration);
            Widgets.Label(new Rect(rect.x + rect.width * 0.45f, rect.y, rect.width * 0.55f, 22f), timeText);
            TooltipHandler.TipRegion(rect, OrbitalMusicText.TipProgress);

            // The 1-second floor keeps the later division and clamp well defined. A zero duration
            // never reaches them because of the early return below.
            var maxSeconds = Mathf.Max(1f, duration);
            // With no known duration, an empty bar is drawn and any drag in progress is cancelled,
            // so a stale target is never applied to another track.
            if (duration <= 0f)
            {
                DrawSilentProgressBar(barRect, 0f, false);
                progressDragActive = false;
                return;
            }

            // Grows the 8-pixel bar by 6 on every side, making a 20-pixel-tall hit area that is
            // easier to grab.
            var dragHitRect = barRect.ExpandedBy(6f);
            // A drag begun on another song is dropped, so its target never seeks the new one.
            if (progressDragActive && current != progressDragTrack)
            {
                progressDragActive = false;
            }

            if (ev != null && ev.type == EventType.MouseDown && Mouse.IsOver(dragHitRect))
            {
                progressDragActive = true;
                progressDragTrack = current;
                progressDragSeconds = SecondsFromMouse(barRect, maxSeconds, ev.mousePosition.x);
                // Using the event stops other controls under the cursor from acting on the same
                // click.
                ev.Use();
            }

            if (progressDragActive && ev != null && ev.type == EventType.MouseDrag)
            {
                progressDragSeconds = SecondsFromMouse(barRect, maxSeconds, ev.mousePosition.x);
                ev.Use();
            }

            // While dragging, the bar follows the drag target rather than the actual playback
            // position.
            var displaySeconds = progressDragActive ? progressDragSeconds : Mathf.Clamp(played, 0f, maxSeconds);
            DrawSilentProgressBar(barRect, Mathf.Clamp01(displaySeconds / maxSeconds), progressDragActive || Mouse.IsOver(dragHitRect));

            // Checked after drawing, so the release pass still shows the drag position before the
            // seek is sent.
            if (progressDragActive && ev != null && ev.type == EventType.MouseUp)
            {
                OrbitalMusicController.SeekCurrentTrack(progressDragSeconds);
                progressDragActive = false;
                ev.Use();
            }
        }

        private static void DrawSilentProgressBar(Rect rect, float percent, bool highlight)
        {
            Widgets.DrawBoxSolid(rect, ProgressBackground);
            Widgets.DrawBox(rect, 1);
            var fillRect = new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(percent), rect.height);
            if (fillRect.width > 0f)
            {
                Widgets.DrawBoxSolid(fillRect, ProgressFill);
            }

            // The thumb widens from 10 to 12 pixels while hovered or dragged.
            var thumbSize = highlight ? 12f : 10f;
            // The thumb is centred on the fill edge and extends 4 pixels above and below the bar.
            var thumbRect = new Rect(rect.x + rect.width * Mathf.Clamp01(percent) - thumbSize / 2f, rect.y - 4f, thumbSize, rect.height + 8f);
            // The clamp keeps the thumb's centre between the two bar ends, so at most half of it
            // overhangs either end.
            thumbRect.x = Mathf.Clamp(thumbRect.x, rect.x - thumbSize / 2f, rect.xMax - thumbSize / 2f);
            Widgets.DrawBoxSolid(thumbRect, ProgressThumb);
            Widgets.DrawBox(thumbRect, 1);
        }

        /// <summary>
        /// Maps a mouse x position linearly onto 0 to duration, clamped at both ends. For a bar at
        /// x 100 and 200 wide, mouse 150 with duration 180 gives 0.25 × 180 = 45 seconds.
        /// </summary>
        private static float SecondsFromMouse(Rect rect, float duration, float mouseX)
        {
            // A zero-width bar would divide by zero, so it maps to the start instead.
            if (rect.width <= 0f)
            {
                return 0f;
            }

            return Mathf.Clamp01((mouseX - rect.x) / rect.width) * duration;
        }

        /// <summary>
        /// Expects a value from 0 to 1 and shows it as a rounded percentage, so 0.456 shows as 46%.
        /// The setter runs only when the slider moves it.
        /// </summary>
        private static void DrawVolumeSlider(Rect rect, string label, float value, Action<float> setter)
        {
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;
            Widgets.Label(new Rect(rect.x, rect.y, rect.width * 0.55f, 22f), label);
            Text.Anchor = TextAnchor.UpperRight;
            GUI.color = MutedText;
            Widgets.Label(new Rect(rect.x + rect.width * 0.55f, rect.y, rect.width * 0.45f, 22f), Mathf.RoundToInt(value * 100f) + "%");
            // The tooltip is chosen by comparing the label text with the area-volume label.
            TooltipHandler.TipRegion(rect, string.Equals(label, OrbitalMusicText.ContextVolume) ? OrbitalMusicText.TipAreaVolume : OrbitalMusicText.TipVolume);
            // Steps of 0.01 match the whole-percent display.
            var next = Widgets.HorizontalSlider(new Rect(rect.x, rect.y + 22f, rect.width, 22f), value, 0f, 1f, false, null, string.Empty, string.Empty, 0.01f);
            if (!Mathf.Approximately(value, next))
            {
                setter(next);
            }
        }

        private static void DrawFadeSlider(Rect rect)
        {
            var value = OrbitalMusicController.FadeDurationSeconds;
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;
            Widgets.Label(new Rect(rect.x, rect.y, rect.width * 0.5f, 22f), OrbitalMusicText.Fade);
            Text.Anchor = TextAnchor.UpperRight;
            GUI.color = MutedText;
            Widgets.Label(new Rect(rect.x + rect.width * 0.5f, rect.y, rect.width * 0.5f, 22f), value.ToString("0.0") + "s");
            TooltipHandler.TipRegion(rect, OrbitalMusicText.TipFade);
            // The range is 0 to 10 seconds in 0.1 steps, matching the one-decimal value shown in
            // the label.
            var next = Widgets.HorizontalSlider(new Rect(rect.x, rect.y + 22f, rect.width, 22f), value, 0f, 10f, false, null, string.Empty, string.Empty, 0.1f);
            if (!Mathf.Approximately(value, next))
            {
                OrbitalMusicController.SetFadeDuration(next);
            }
        }

        private static void DrawShortcutControls(Rect rect)
        {
            var groupHeight = 18f;
            // Four equal columns with three gaps, one per shortcut target.
            var groupWidth = (rect.width - Gap * 3f) / 4f;
            // The status line shows the capture prompt while a key is being awaited, and otherwise
            // the panel shortcut.
            var status = OrbitalMusicController.CapturingShortcut
                ? OrbitalMusicText.ShortcutCapture
                : OrbitalMusicText.ShortcutPrefix + OrbitalMusicController.ShortcutLabel;

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = MutedText;
            Widgets.Label(new Rect(rect.x, rect.y, rect.width, groupHeight), FitText(status, rect.width));
            GUI.color = Color.white;

            var bodyY = rect.y + groupHeight + 2f;
            // The window column reads ShortcutLabel, the same value as the status line, while the
            // other three ask ShortcutLabelFor their target.
            DrawShortcutColumn(new Rect(rect.x, bodyY, groupWidth, rect.height - groupHeight - 2f), OrbitalMusicText.WindowKey, OrbitalMusicController.ShortcutLabel, OrbitalMusicShortcutTarget.Window);
            DrawShortcutColumn(new Rect(rect.x + groupWidth + Gap, bodyY, groupWidth, rect.height - groupHeight - 2f), OrbitalMusicText.PlayPauseKey, OrbitalMusicController.ShortcutLabelFor(OrbitalMusicShortcutTarget.PlayPause), OrbitalMusicShortcutTarget.PlayPause);
            DrawShortcutColumn(new Rect(rect.x + (groupWidth + Gap) * 2f, bodyY, groupWidth, rect.height - groupHeight - 2f), OrbitalMusicText.PreviousKey, OrbitalMusicController.ShortcutLabelFor(OrbitalMusicShortcutTarget.Previous), OrbitalMusicShortcutTarget.Previous);
            DrawShortcutColumn(new Rect(rect.x + (groupWidth + Gap) * 3f, bodyY, groupWidth, rect.height - groupHeight - 2f), OrbitalMusicText.NextKey, OrbitalMusicController.ShortcutLabelFor(OrbitalMusicShortcutTarget.Next), OrbitalMusicShortcutTarget.Next);
        }

        private static void DrawShortcutColumn(Rect rect, string title, string keyLabel, OrbitalMusicShortcutTarget target)
        {
            var titleHeight = 18f;
            var buttonY = rect.y + titleHeight + 4f;

            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = MutedText;
            Widgets.Label(new Rect(rect.x, rect.y, rect.width, titleHeight), FitText(title + ": " + keyLabel, rect.width));
            GUI.color = Color.white;

            var assignRect = new Rect(rect.x, buttonY, rect.width, SmallButtonHeight);
            var clearRect = new Rect(rect.x, buttonY + SmallButtonHeight + 6f, rect.width, SmallButtonHeight);
            // Each delegate captures this column's target, so the Assign and Clear buttons act
            // only on their own shortcut.
            DrawActionButton(assignRect, OrbitalMusicText.Assign, OrbitalMusicText.TipShortcutAssign, delegate
            {
                OrbitalMusicController.BeginShortcutCapture(target);
            });
            DrawActionButton(clearRect, OrbitalMusicText.Clear, OrbitalMusicText.TipShortcutClear, delegate
            {
                OrbitalMusicController.ResetShortcutOverride(target);
            });
        }

        /// <summary>
        /// Column n starts n × (width + gap) from x. Column 2 of a 136-wide grid starts 288 to the
        /// right.
        /// </summary>
        private static Rect ButtonRect(float x, float y, float columnWidth, int column)
        {
            return new Rect(x + (columnWidth + Gap) * column, y, columnWidth, ButtonHeight);
        }

        private static void DrawGroupLabel(Rect rect, string label)
        {
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = MutedText;
            Widgets.Label(rect, FitText(label, rect.width));
            GUI.color = Color.white;
        }

        /// <summary>
        /// Shortens the label to fit the button, less padding. The tooltip falls back to the label
        /// when none is given, and the full label is added on a second line when it was cut.
        /// </summary>
        private static void DrawActionButton(Rect rect, string label, string tooltip, Action action, bool enabled = true)
        {
            var fitted = FitText(label, rect.width - Padding);
            var tooltipText = string.IsNullOrEmpty(tooltip) ? label : tooltip;
            if (!string.Equals(fitted, label, StringComparison.Ordinal))
            {
                tooltipText = tooltipText + "\n" + label;
            }
            TooltipHandler.TipRegion(rect, tooltipText);
            var oldColor = GUI.color;
            // A disabled button is still drawn, muted, but its click never reaches the action.
            if (!enabled)
            {
                GUI.color = MutedText;
            }
            var clicked = Widgets.ButtonText(rect, fitted);
            // Colour is restored before the action runs, so the action draws with the caller's
            // colour.
            GUI.color = oldColor;
            if (clicked && enabled && action != null)
            {
                action();
            }
        }

        /// <summary>
        /// Shrinks the rect by the amount on every side. Width and height are floored at 0, so a
        /// too-small rect collapses instead of going negative.
        /// </summary>
        private static Rect Inset(Rect rect, float amount)
        {
            return new Rect(rect.x + amount, rect.y + amount, Mathf.Max(0f, rect.width - amount * 2f), Mathf.Max(0f, rect.height - amount * 2f));
        }

        /// <summary>
        /// Zero or negative times show as "--:--". Otherwise seconds are floored and shown as
        /// minutes:seconds without an hour field, so 125.9 shows as "02:05" and 3725 as "62:05".
        /// </summary>
        private static string FormatDuration(float seconds)
        {
            if (seconds <= 0f)
            {
                return "--:--";
            }

            var total = Mathf.FloorToInt(seconds);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        /// <summary>
        /// One line per failed track, in list order: its display name, then its failure message.
        /// </summary>
        private static string FailedTracksTooltip(List<OrbitalMusicTrack> tracks)
        {
            var lines = new List<string>();
            for (var i = 0; i < tracks.Count; i++)
            {
                lines.Add(OrbitalMusicController.GetTrackDisplayName(tracks[i]) + ": " + tracks[i].FailureMessage);
            }

            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Measures with the current Text.Font, so callers set the font before calling. Null and
        /// empty text are returned unchanged.
        /// </summary>
        private static string FitText(string text, float width)
        {
            if (string.IsNullOrEmpty(text) || Text.CalcSize(text).x <= width)
            {
                return text;
            }

            var ellipsis = "...";
            var trimmed = text;
            // Removes one character at a time until the text plus "..." fits. That costs one
            // measurement per removed character on long labels.
            while (trimmed.Length > 0 && Text.CalcSize(trimmed + ellipsis).x > width)
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
            }

            // If not even a single character fits, only "..." is returned, even if that is itself
            // wider than the space.
            return trimmed.Length == 0 ? ellipsis : trimmed + ellipsis;
        }
    }
}
