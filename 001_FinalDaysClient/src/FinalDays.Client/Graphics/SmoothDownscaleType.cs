namespace FinalDays.Client.Graphics
{
    public enum SmoothDownscaleType
    {
        Smooth2Tap,
        Smooth3Tap,
        Smooth4Tap
    }
}
