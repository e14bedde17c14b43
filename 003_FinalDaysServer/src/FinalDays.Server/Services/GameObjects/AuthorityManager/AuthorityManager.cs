using System;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Services.GameObjects.AuthorityManager
{
    /// <summary>
    /// Game object movement occurs on the player client, not the game server.
    /// This is done for performance reasons. Because of this, we need to pass
    /// around "ownership" of a game object to a player client while it is moving.
    /// 
    /// The owner will report the position, rotation and other movement state of
    /// a game object back to the game server.
    /// 
    /// Each game object has heartbeat of activity, each time the owner reports
    /// a movement state change from the object it will kick off a timer. When
    /// it times out without a new object position / rotation update, another
    /// requester may take authority.
    /// 
    /// A dragged object only gives authority to its dragger.
    /// </summary>
    class AuthorityManager : IAuthorityManager
    {
        /// <summary>
        /// Seconds an owner may go without reporting before another requester can take authority.
        /// </summary>
        private const float AuthorityTimeout = 0.5f;

        private readonly GameObject _gameObject;

        /// <summary>
        /// -1 means nobody owns the object, so the first requester always wins. Object ids are
        /// expected to be non-negative.
        /// </summary>
        private int _authorityObjectId = -1;
        private DateTime _authorityGivenAt;

        public AuthorityManager(GameObject gameObject)
        {
            _gameObject = gameObject;
        }

        public bool RequestAuthority(GameObject requester)
        {
            // Only allow the dragger to move dragged objects.
            if (_gameObject is IDraggable draggable && draggable.Dragger != null)
            {
                // A dragged object ignores the timeout and the current owner, and only the dragger
                // is accepted.
                if (draggable.Dragger.Id != requester.Id)
                {
                    return false;
                }

                TakeAuthority(requester);
                return true;
            }

            var requesterId = requester.Id;

            // The current owner asking again renews its timer, so an active owner keeps authority.
            if (HasDefaultAuthority() || HasAuthority(requesterId) || HasAuthorityTimedOut())
            {
                TakeAuthority(requester);
                return true;
            }

            return false;
        }

        private bool HasDefaultAuthority()
        {
            return _authorityObjectId < 0;
        }

        private bool HasAuthority(int objectId)
        {
            return _authorityObjectId == objectId;
        }

        private bool HasAuthorityTimedOut()
        {
            return (DateTime.UtcNow - _authorityGivenAt).TotalSeconds >= AuthorityTimeout;
        }

        private void TakeAuthority(GameObject requester)
        {
            _authorityObjectId = requester.Id;
            _authorityGivenAt = DateTime.UtcNow;
        }

        public void IgnoreAuthorityFor(float duration)
        {
            _authorityObjectId = _gameObject.Id;
            // The owner becomes the object itself, and the grant time is shifted so the timeout
            // ends after duration seconds. For example, duration 2 sets the grant time to now +
            // 1.5, and 0.5 s later than that is now + 2. Until then only a dragger can take over.
            _authorityGivenAt = DateTime.UtcNow.AddSeconds(duration - AuthorityTimeout);
        }
    }
}
