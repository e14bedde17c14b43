using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.GameObjects
{
    /// <summary>
    /// Times a bot's reload through the same four stages a player's client shows: it can be paused (by a shove)
    /// and resumed, and once past the first stage the rounds left in the clip are dropped.
    /// </summary>
    internal class ReloadManager
    {
        private const float ReloadDuration = 1.8f;
        private const int TotalReloadStates = 4;

        private readonly BotPlayer _bot;
        private float _elapsed;

        public bool IsReloading { get; private set; }
        public bool IsPaused { get; private set; }

        private int ReloadState => 1 + (int)(_elapsed / ReloadDuration * TotalReloadStates);

        public ReloadManager(BotPlayer bot)
        {
            _bot = bot;
        }

        public void Start()
        {
            IsReloading = true;
            IsPaused = false;
        }

        public void Pause()
        {
            IsPaused = IsReloading || IsPaused;
            IsReloading = false;
        }

        public void Reset()
        {
            IsReloading = false;
            IsPaused = false;
            _elapsed = 0f;
        }

        /// <summary>
        /// Stops a reload that has only just begun while there are rounds left in the clip.
        /// </summary>
        public void CancelIfAmmoInClip()
        {
            if ((IsReloading || IsPaused) && ReloadState < 2 && !_bot.CurrentWeapon.IsClipEmpty)
            {
                Reset();
            }
        }

        public ObjectState GetObjectState()
        {
            return MiscHelper.GetObjectStateFromReloadState(ReloadState);
        }

        public void Update()
        {
            if (!IsReloading)
            {
                return;
            }

            _elapsed += 1f / GameServer.Framerate;
            if (_elapsed >= ReloadDuration)
            {
                Reset();
                _bot.CurrentWeapon.Reload();
            }
            else if (ReloadState >= 2 && !_bot.CurrentWeapon.IsClipEmpty)
            {
                _bot.CurrentWeapon.EmptyClip();
            }
        }
    }
}
