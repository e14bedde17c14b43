namespace FinalDays.Client
{
    public enum AutoAimType
    {
        Off,
        None = Off,
        Partial,
        Full,
        Sticky
    }
}
