namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// A game object that can be set on fire: the radius of the fire drawn on it.
    /// </summary>
    interface IFlammable
    {
        float FireRadius { get; }
    }
}
