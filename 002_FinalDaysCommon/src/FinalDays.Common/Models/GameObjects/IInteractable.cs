/*
 * Contract for game objects that react when another GameObject, passed as interacter, interacts
 * with them.
 */
namespace FinalDays.Common.Models.GameObjects
{
    public interface IInteractable
    {
        void Interact(GameObject interacter);
    }
}
