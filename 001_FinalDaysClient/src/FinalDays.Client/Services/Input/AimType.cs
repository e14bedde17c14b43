namespace FinalDays.Client.Services.Input
{
    /// <summary>
    /// How a controller aims: not at all, with the mouse, a thumbstick or a Steam Controller pad.
    /// </summary>
    public enum AimType
    {
        None,
        Mouse,
        Stick,
        Pad
    }
}
