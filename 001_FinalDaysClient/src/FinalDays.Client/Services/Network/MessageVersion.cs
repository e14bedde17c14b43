namespace FinalDays.Common.Services.NetMessages
{
    /// <summary>
    /// The network protocol version this build speaks (the version DiscoveryMessage and HailMessage carry).
    /// </summary>
    static class MessageVersion
    {
        public const int Current = 62;
    }
}
