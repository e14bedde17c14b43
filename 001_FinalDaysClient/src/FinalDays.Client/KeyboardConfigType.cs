namespace FinalDays.Client
{
    public enum KeyboardConfigType
    {
        Default,
        Qwerty,
        Azerty,
        Custom
    }
}
