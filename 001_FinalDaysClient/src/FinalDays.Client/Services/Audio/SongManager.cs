/*
 * Wraps the static MediaPlayer as one process-wide music player whose playlist advances by itself.
 * Play replaces the playlist and starts its first song at once. Queue only stores a playlist, and
 * StartQueue later advances it with SelectNext and plays it. While _isQueuePlaying is set,
 * MediaStateChanged treats each move to Stopped as the end of a song and plays the next one.
 * Instance stays null until CreateInstance or CreateNullInstance succeeds, and a second successful
 * call throws.
 */
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;
using System;

namespace FinalDays.Client.Services.Audio
{
    internal class SongManager : ISongManager
    {
        /// <summary>
        /// Null until Play or Queue, and null again after Stop. StartQueue and MediaStateChanged
        /// check it before use.
        /// </summary>
        private SongPlaylist _playlist;
        /// <summary>
        /// Gates the auto-advance in MediaStateChanged and turns StartQueue and StopQueue into
        /// no-ops when the queue is already in the wanted state.
        /// </summary>
        private bool _isQueuePlaying;

        public static ISongManager Instance { get; private set; }

        public static void CreateInstance()
        {
            SetInstance(new SongManager());
        }

        public static void CreateNullInstance()
        {
            SetInstance(new NullSongManager());
        }

        /// <summary>
        /// Both factories share this check, so the real manager and the null manager can't both be
        /// installed.
        /// </summary>
        private static void SetInstance(ISongManager instance)
        {
            if (Instance != null)
                throw new Exception("SongManager already instantiated!");
            Instance = instance;
        }

        public float Volume
        {
            get { return MediaPlayer.Volume; }
            set
            {
                // Only the setter is guarded. The getter reads MediaPlayer.Volume directly.
                try
                {
                    MediaPlayer.Volume = value;
                }
                catch (NoAudioHardwareException)
                {
                    // suppress
                    Logger.Instance.Warn("Failed to set music volume! Audio playback device is no longer present.");
                }
            }
        }

        private SongManager()
        {
            Logger.Instance.Debug("SongManager instance created");
            // If the probe throws, construction fails before the handlers are attached and
            // SetInstance never runs, so Instance stays null and a later factory call is still
            // allowed.
            new SoundEffect(new byte[2], 8000, AudioChannels.Mono).Dispose(); // throws NoAudioHardwareException when there is no audio device
            MediaPlayer.MediaStateChanged += MediaStateChanged;
            MediaPlayer.ActiveSongChanged += ActiveSongChanged;
        }

        /// <summary>
        /// Replaces any current playlist and starts at once, even if a queue is already running.
        /// </summary>
        public void Play(params Song[] songs)
        {
            Logger.Instance.Debug("SongManager.Play");
            _playlist = new SongPlaylist(songs);
            _playlist.SelectFirst();
            PlayQueue();
        }

        /// <summary>
        /// Stores the songs without playing them. StartQueue calls SelectNext before playing rather
        /// than SelectFirst.
        /// </summary>
        public void Queue(params Song[] songs)
        {
            _playlist = new SongPlaylist(songs);
        }

        public void Queue(SongPlaylist playlist)
        {
            _playlist = playlist;
        }

        private void PlayQueue()
        {
            Logger.Instance.Debug("SongManager.PlayQueue");
            // Set before playback so that when this song stops, MediaStateChanged moves on to the
            // next one.
            _isQueuePlaying = true;
            PlayCurrentSong();
        }

        private void PlayCurrentSong()
        {
            Logger.Instance.Debug("Playing song: " + _playlist.CurrentDescription);
            MediaPlayer.Play(_playlist.Current);
        }

        public void StartQueue()
        {
            Logger.Instance.Debug("SongManager.StartQueue");
            if (_isQueuePlaying || _playlist == null)
                return;
            _playlist.SelectNext();
            PlayQueue();
        }
        
        public void Stop()
        {
            Logger.Instance.Debug("SongManager.Stop");
            // With the playlist cleared, StartQueue does nothing until Play or Queue supplies a
            // new one.
            _playlist = null;
            InternalStop();
        }

        public void StopQueue()
        {
            Logger.Instance.Debug("SongManager.StopQueue");
            // Keeps the playlist, so StartQueue can resume from the next song.
            if (!_isQueuePlaying)
                return;
            InternalStop();
        }

        private void InternalStop()
        {
            // Cleared before MediaPlayer.Stop so the Stopped state this raises is ignored and does
            // not start another song.
            _isQueuePlaying = false;
            MediaPlayer.Stop();
        }

        private void MediaStateChanged(object sender, EventArgs e)
        {
            var state = MediaPlayer.State;
            Logger.Instance.Debug("MediaPlayer.State = " + state);
            // An empty playlist, such as Play with no songs, stops the advance here.
            if (!_isQueuePlaying || _playlist == null || _playlist.Length == 0)
                return;
            if (state != MediaState.Stopped)
                return;
            _playlist.SelectNext();
            PlayCurrentSong();
        }

        private void ActiveSongChanged(object sender, EventArgs e)
        {
            Logger.Instance.Debug("MediaPlayer.ActiveSongChanged");
        }

        public Song Load(ContentManager contentManager, string assetName)
        {
            return contentManager.LoadRaw<Song>(assetName);
        }

        /// <summary>
        /// Detaches from the static MediaPlayer events. Instance is not cleared, so calling a
        /// factory again still throws.
        /// </summary>
        public void Dispose()
        {
            Logger.Instance.Debug("SongManager.Dispose");
            MediaPlayer.MediaStateChanged -= MediaStateChanged;
            MediaPlayer.ActiveSongChanged -= ActiveSongChanged;
            MediaPlayer.Stop();
        }
    }
}
