namespace FinalDays.Common.Models.GameObjects
{
    /// <summary>
    /// MediumCrate equals Health; ToString on that value may yield either name.
    /// </summary>
    public enum BoxType
    {
        Standard,
        Health,

        // Client name (the medical crate)
        MediumCrate = Health
    }
}
