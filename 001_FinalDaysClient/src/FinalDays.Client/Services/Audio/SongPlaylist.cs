using System.Linq;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework.Media;

namespace FinalDays.Client.Services.Audio
{
    /// <summary>
    /// An ordered list of songs with a current position that wraps round at the end.
    /// </summary>
    internal class SongPlaylist
    {
        private readonly Song[] _songs;
        private int _index = -1;

        public int Length => _songs.Length;

        public Song Current => _index >= 0 && _index < _songs.Length ? _songs[_index] : null;

        public string CurrentDescription => Current == null ? "(none)" : $"{Current.Name} ({_index + 1}/{_songs.Length})";

        public SongPlaylist(params Song[] songs)
        {
            // songs are null when there is no audio device (see NullSongManager)
            _songs = (songs ?? new Song[0]).Where(song => song != null).ToArray();
        }

        public void SelectFirst()
        {
            _index = 0;
        }

        public void SelectNext()
        {
            _index = _songs.Length == 0 ? -1 : (_index + 1) % _songs.Length;
        }

        public void Shuffle()
        {
            for (int i = _songs.Length - 1; i > 0; i--)
            {
                int j = MyRandom.Instance.Next(i + 1);
                Song song = _songs[i];
                _songs[i] = _songs[j];
                _songs[j] = song;
            }
        }
    }
}
