namespace FinalDays.Common.Models
{
    /// <summary>
    /// Marks objects that muffle sound.
    /// </summary>
    public interface ISoundOccluder
    {
    }
}
