/*
 * Gives a draggable object an id and a settable ServerPlayer as its dragger.
 */
namespace FinalDays.Server.Models.GameObjects
{
    interface IDraggable
    {
        int Id { get; }

        ServerPlayer Dragger { get; set; }
    }
}
