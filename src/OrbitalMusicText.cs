/*
 * Supplies each piece of interface text as a property that picks the Turkish or English string at
 * the moment it is read. The language check runs on each access, so flipping the setting changes
 * every label on its next read, with nothing to reload or cache. While the mod's settings object
 * is still null, every property returns English. Adding a string means adding one property with
 * both literals side by side. Callers choose which string of an on/off pair to show, and this
 * class only translates.
 */
namespace OrbitalMusic
{
    public static class OrbitalMusicText
    {
        /// <summary>
        /// Evaluated on every read of any property below: it reads the mod's static settings, and a
        /// null settings object counts as English.
        /// </summary>
        private static bool Turkish => OrbitalMusicMod.Settings != null && OrbitalMusicMod.Settings.TurkishLanguage;

        /// <summary>
        /// Status labels; each property is a plain conditional between two fixed literals, so a
        /// missing translation can only come from editing one side.
        /// </summary>
        public static string StatusOff => Turkish ? "Kapalı" : "Off";
        public static string StatusPlaying => Turkish ? "Çalıyor" : "Playing";
        public static string StatusPaused => Turkish ? "Duraklatıldı" : "Paused";
        public static string StatusReady => Turkish ? "Hazır" : "Ready";
        public static string StatusStandby => Turkish ? "Beklemede" : "Standby";
        public static string NoSongSelected => Turkish ? "Seçili şarkı yok" : "No song selected";
        public static string UnknownSong => Turkish ? "Bilinmeyen şarkı" : "Unknown song";
        public static string UnknownArtist => Turkish ? "Bilinmeyen sanatçı" : "Unknown artist";
        /// <summary>
        /// Toggle labels come in pairs, such as TurnMusicOff/TurnMusicOn or SurfaceOn/SurfaceOff;
        /// the caller reads whichever matches the current state.
        /// </summary>
        public static string TurnMusicOff => Turkish ? "Müziği Kapat" : "Turn Music Off";
        public static string TurnMusicOn => Turkish ? "Müziği Aç" : "Turn Music On";
        public static string SurfaceOn => Turkish ? "Yüzey: Açık" : "Surface: On";
        public static string SurfaceOff => Turkish ? "Yüzey: Kapalı" : "Surface: Off";
        /// <summary>
        /// Names the language the switch leads to, not the active one: English text shows "Turkish"
        /// and Turkish text shows "English".
        /// </summary>
        public static string LanguageToggle => Turkish ? "English" : "Turkish";
        public static string SetDefault => Turkish ? "Varsayılan Yap" : "Set Default";
        public static string ClearDefault => Turkish ? "Varsayılanı Sil" : "Clear Default";
        /// <summary>
        /// The prefixes end with a space, so a track name or area label can be appended directly;
        /// AreaDefaultPrefix and ShortcutPrefix follow the same rule.
        /// </summary>
        public static string DefaultPrefix => Turkish ? "Varsayılan: " : "Default: ";
        public static string AreaDefaultPrefix => Turkish ? "Alan varsayılanı " : "Area default ";
        public static string SetAreaDefault => Turkish ? "Alan Varsayılanı" : "Set Area";
        public static string ClearAreaDefault => Turkish ? "Alanı Temizle" : "Clear Area";
        public static string ShuffleOn => Turkish ? "Karışık: Açık" : "Shuffle: On";
        public static string ShuffleOff => Turkish ? "Karışık: Kapalı" : "Shuffle: Off";
        /// <summary>
        /// The area-level shuffle labels keep the English word Shuffle inside the Turkish text.
        /// </summary>
        public static string ContextShuffleOn => Turkish ? "Alan Shuffle: Açık" : "Area Shuffle: On";
        public static string ContextShuffleOff => Turkish ? "Alan Shuffle: Kapalı" : "Area Shuffle: Off";
        public static string FavoritesOnlyOn => Turkish ? "Sadece Favori: Açık" : "Favorites Only: On";
        public static string FavoritesOnlyOff => Turkish ? "Sadece Favori: Kapalı" : "Favorites Only: Off";
        public static string TriggerRandomOn => Turkish ? "Tetikte Rastgele: Açık" : "Trigger Random: On";
        public static string TriggerRandomOff => Turkish ? "Tetikte Rastgele: Kapalı" : "Trigger Random: Off";
        /// <summary>
        /// A third trigger-random label next to the on/off pair, reading "Default" rather than a
        /// state.
        /// </summary>
        public static string TriggerRandomIgnored => Turkish ? "Tetikte Rastgele: Varsayılan" : "Trigger Random: Default";
        public static string Search => Turkish ? "Ara" : "Search";
        public static string ContextOrbital => Turkish ? "Yörünge" : "Orbital";
        public static string ContextSurface => Turkish ? "Yüzey" : "Surface";
        public static string ContextMenu => Turkish ? "Menü" : "Menu";
        public static string Favorite => Turkish ? "Favori" : "Favorite";
        public static string Unfavorite => Turkish ? "Favoriden Çıkar" : "Unfavorite";
        public static string HideTrack => Turkish ? "Gizle" : "Hide";
        public static string UnhideTrack => Turkish ? "Göster" : "Unhide";
        public static string ShowHidden => Turkish ? "Gizliler: Açık" : "Show Hidden: On";
        public static string HideHidden => Turkish ? "Gizliler: Kapalı" : "Show Hidden: Off";
        public static string Refresh => Turkish ? "Yenile" : "Refresh";
        public static string OpenFolder => Turkish ? "Klasör" : "Folder";
        public static string MiniOn => Turkish ? "Mini: Açık" : "Mini: On";
        public static string MiniOff => Turkish ? "Mini: Kapalı" : "Mini: Off";
        public static string NoMatches => Turkish ? "Eşleşen şarkı yok" : "No matching songs";
        public static string Previous => Turkish ? "Önceki" : "Previous";
        public static string Next => Turkish ? "Sonraki" : "Next";
        public static string Play => Turkish ? "Oynat" : "Play";
        public static string Pause => Turkish ? "Duraklat" : "Pause";
        public static string Volume => Turkish ? "Ses" : "Volume";
        public static string ContextVolume => Turkish ? "Alan Sesi" : "Area Volume";
        public static string Progress => Turkish ? "İlerleme" : "Progress";
        /// <summary>
        /// Fade uses the same literal in both languages.
        /// </summary>
        public static string Fade => Turkish ? "Fade" : "Fade";
        public static string ShortcutPrefix => Turkish ? "Kısayol: " : "Shortcut: ";
        /// <summary>
        /// The capture prompt tells the player that Esc cancels assignment.
        /// </summary>
        public static string ShortcutCapture => Turkish ? "Kısayol: tuşa basın (Esc iptal)" : "Shortcut: press a key (Esc cancels)";
        /// <summary>
        /// The text shown for a shortcut slot with nothing assigned.
        /// </summary>
        public static string Unassigned => Turkish ? "Yok" : "None";
        public static string PlayPauseKey => Turkish ? "Oynat/Duraklat" : "Play/Pause";
        /// <summary>
        /// PreviousKey and NextKey currently read the same words as Previous and Next. They are
        /// separate properties, so shortcut labels and transport buttons can be reworded
        /// independently.
        /// </summary>
        public static string PreviousKey => Turkish ? "Önceki" : "Previous";
        public static string NextKey => Turkish ? "Sonraki" : "Next";
        public static string LoadErrors => Turkish ? "Yükleme hatası" : "Load errors";
        /// <summary>
        /// Generic action verbs for the shortcut rows and other buttons.
        /// </summary>
        public static string Change => Turkish ? "Değiştir" : "Change";
        public static string Reset => Turkish ? "Sıfırla" : "Reset";
        public static string Assign => Turkish ? "Ata" : "Assign";
        public static string Clear => Turkish ? "Temizle" : "Clear";

        /// <summary>
        /// Tooltips start here. They state behaviour in full sentences, for example that orbital
        /// maps always count as orbital, so a change to that behaviour needs matching edits to both
        /// language branches.
        /// </summary>
        public static string TipTurnMusic => Turkish
            ? "Orbital Music oynatmasını açar veya kapatır. Kapalıyken mod otomatik parça başlatmaz."
            : "Turns Orbital Music playback on or off. When off, the mod will not auto-start tracks.";
        public static string TipSurface => Turkish
            ? "Normal koloni yüzeyi haritalarında Orbital Music çalmasına izin verir. Yörünge haritaları her zaman yörünge sayılır."
            : "Allows Orbital Music to play on ordinary colony surface maps. Orbital maps always count as orbital.";
        public static string TipMini => Turkish
            ? "Kompakt mini oynatıcı görünümünü açar veya kapatır."
            : "Toggles the compact mini-player view.";
        public static string TipFavorite => Turkish
            ? "Seçili parçayı favorilere ekler veya favorilerden çıkarır."
            : "Adds or removes the selected track from favorites.";
        public static string TipHideTrack => Turkish
            ? "Seçili parçayı normal listeden gizler veya yeniden gösterir."
            : "Hides the selected track from the normal list, or shows it again.";
        public static string TipDefaultTrack => Turkish
            ? "Seçili parçayı tüm kayıtlar için global varsayılan yapar veya temizler."
            : "Sets or clears the selected track as the global default across saves.";
        public static string TipAreaDefault => Turkish
            ? "Seçili parçayı mevcut alan için varsayılan yapar: yörünge, yüzey veya menü."
            : "Sets the selected track as the default for the current area: orbital, surface, or menu.";
        public static string TipAreaShuffle => Turkish
            ? "Mevcut alan için karışık çalma davranışını açar veya kapatır."
            : "Toggles shuffle behavior for the current area.";
        /// <summary>
        /// States that trigger randomness applies only when no default track is set.
        /// </summary>
        public static string TipTriggerRandom => Turkish
            ? "Varsayılan parça yoksa her yörünge tetiklemesinde farklı bir parça seçer."
            : "Chooses a different track on each orbital trigger when no default track is set.";
        public static string TipShuffle => Turkish
            ? "Sonraki parça ve parça bitimi davranışını global olarak karışık yapar."
            : "Makes Next and track endings choose shuffled tracks globally.";
        /// <summary>
        /// Documents the fallback to the full list when there are no favorites.
        /// </summary>
        public static string TipFavoritesOnly => Turkish
            ? "Karışık seçimleri favori parçalarla sınırlar. Favori yoksa tüm liste kullanılır."
            : "Limits shuffled choices to favorite tracks. If none are favorited, the full list is used.";
        public static string TipHiddenTracks => Turkish
            ? "Gizlenmiş parçaları listede gösterir veya tekrar saklar."
            : "Shows hidden tracks in the playlist, or hides them again.";
        public static string TipRefresh => Turkish
            ? "Şarkı klasörünü hemen yeniden tarar."
            : "Rescans the songs folder immediately.";
        /// <summary>
        /// Mentions .ogg files, matching the OGGVORBIS audio type the track loader requests.
        /// </summary>
        public static string TipOpenFolder => Turkish
            ? "Oyuncunun .ogg dosyalarını eklediği Orbital Music klasörünü açar."
            : "Opens the Orbital Music folder where players add .ogg files.";
        public static string TipLanguage => Turkish
            ? "Arayüz dilini İngilizce ve Türkçe arasında değiştirir."
            : "Switches the interface language between English and Turkish.";
        public static string TipPrevious => Turkish
            ? "Listedeki önceki parçaya geçer."
            : "Plays the previous track in the list.";
        public static string TipPlayPause => Turkish
            ? "Seçili parçayı oynatır veya duraklatır."
            : "Plays or pauses the selected track.";
        public static string TipNext => Turkish
            ? "Listedeki sonraki parçaya geçer."
            : "Plays the next track in the list.";
        public static string TipVolume => Turkish
            ? "Orbital Music için genel ses seviyesini ayarlar."
            : "Adjusts the global Orbital Music volume.";
        public static string TipAreaVolume => Turkish
            ? "Mevcut alan için ek ses çarpanını ayarlar: yörünge, yüzey veya menü."
            : "Adjusts the extra volume multiplier for the current area: orbital, surface, or menu.";
        /// <summary>
        /// Tells the player that seeking happens on drag and release.
        /// </summary>
        public static string TipProgress => Turkish
            ? "Parça ilerlemesini gösterir. Sürükleyip bırakarak konumu değiştirebilirsiniz."
            : "Shows track progress. Drag and release to seek.";
        public static string TipFade => Turkish
            ? "Parçalar başlarken ve dururken kullanılan fade süresini ayarlar."
            : "Adjusts the fade duration used when tracks start or stop.";
        public static string TipShortcutAssign => Turkish
            ? "Bu eylem için yeni bir kısayol tuşu atar."
            : "Assigns a new shortcut key for this action.";
        public static string TipShortcutClear => Turkish
            ? "Bu eyleme atanmış özel kısayolu temizler."
            : "Clears the custom shortcut assigned to this action.";
        public static string TipClose => Turkish
            ? "Orbital Music penceresini kapatır."
            : "Closes the Orbital Music window.";
        /// <summary>
        /// Label for the window shortcut, followed by headings for the groups of controls.
        /// </summary>
        public static string WindowKey => Turkish ? "Pencere" : "Window";
        public static string GroupPlayback => Turkish ? "Oynatma" : "Playback";
        public static string GroupTrack => Turkish ? "Geçerli Şarkı" : "Current Track";
        public static string GroupArea => Turkish ? "Alan" : "Area";
        public static string GroupAutomation => Turkish ? "Otomasyon" : "Automation";
        public static string GroupLibrary => Turkish ? "Kütüphane" : "Library";
    }
}
