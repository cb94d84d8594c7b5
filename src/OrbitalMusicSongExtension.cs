/*
 * Def extension carrying an artist name for a song def.
 */
using Verse;

namespace OrbitalMusic
{
    public sealed class OrbitalMusicSongExtension : DefModExtension
    {
        public string artist;
    }
}
