namespace FinalDays.Common.Models.GameObjects
{
    public enum BoxType
    {
        Standard,
        Health
    }
}
