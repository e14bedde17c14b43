namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// Marks a game object whose physics the local player can own (and send updates for) while moving it.
    /// </summary>
    interface IOwnableObject
    {
    }
}
