/*
 * Gives an object a read-only IAuthorityManager for handling its authority requests.
 */
namespace FinalDays.Server.Services.GameObjects.AuthorityManager
{
    interface IManageableAuthority
    {
        IAuthorityManager AuthorityManager { get; }
    }
}
