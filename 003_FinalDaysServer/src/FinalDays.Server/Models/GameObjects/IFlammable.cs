/*
 * Exposes a read-only flag saying whether an object can burn.
 */
namespace FinalDays.Server.Models.GameObjects
{
    interface IFlammable
    {
        bool CanBurn { get; }
    }
}
