using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace FinalDays.Client.Services.Audio
{
    /// <summary>
    /// Plays the music: single songs or a playlist that moves on to its next song when one ends.
    /// </summary>
    internal interface ISongManager : IDisposable
    {
        float Volume { get; set; }

        void Play(params Song[] songs);

        void Queue(params Song[] songs);

        void Queue(SongPlaylist playlist);

        void StartQueue();

        void Stop();

        void StopQueue();

        Song Load(ContentManager contentManager, string assetName);
    }
}
