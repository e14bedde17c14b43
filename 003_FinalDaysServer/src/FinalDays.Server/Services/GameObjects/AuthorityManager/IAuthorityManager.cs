/*
 * Lets a game object request authority, getting a yes/no answer, and ignore authority for a float
 * duration.
 */
using FinalDays.Common.Models.GameObjects;

namespace FinalDays.Server.Services.GameObjects.AuthorityManager
{
    interface IAuthorityManager
    {
        bool RequestAuthority(GameObject requester);

        void IgnoreAuthorityFor(float duration);
    }
}
