namespace FinalDays.Common.Models
{
    /// <summary>
    /// Marks objects that bullets hit.
    /// </summary>
    public interface IShootable
    {
    }
}
