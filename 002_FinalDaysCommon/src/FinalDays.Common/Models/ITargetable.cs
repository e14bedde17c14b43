namespace FinalDays.Common.Models
{
    /// <summary>
    /// Marks objects that auto-aim can pick as targets.
    /// </summary>
    public interface ITargetable
    {
    }
}
