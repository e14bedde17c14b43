using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace FinalDays.Client.Services.Audio
{
    /// <summary>
    /// The song manager used when there is no audio device: it loads nothing and plays nothing.
    /// </summary>
    internal class NullSongManager : ISongManager
    {
        public float Volume { get; set; }

        public void Play(params Song[] songs)
        {
        }

        public void Queue(params Song[] songs)
        {
        }

        public void Queue(SongPlaylist playlist)
        {
        }

        public void StartQueue()
        {
        }

        public void Stop()
        {
        }

        public void StopQueue()
        {
        }

        public Song Load(ContentManager contentManager, string assetName)
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}
