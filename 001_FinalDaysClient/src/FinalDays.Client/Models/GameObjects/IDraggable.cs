namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// A game object that a player can drag around.
    /// </summary>
    interface IDraggable
    {
        LocalPlayer Dragger { get; set; }
    }
}
