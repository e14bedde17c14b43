namespace FinalDays.Client.Services.World
{
    /// <summary>
    /// Sounds of an object that every local player's world hears once (split-screen plays them only once).
    /// </summary>
    enum SharedSoundType
    {
        Enrage
    }
}
