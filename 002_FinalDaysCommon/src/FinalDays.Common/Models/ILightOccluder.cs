namespace FinalDays.Common.Models
{
    /// <summary>
    /// Marks objects that block light and line of sight.
    /// </summary>
    public interface ILightOccluder
    {
    }
}
