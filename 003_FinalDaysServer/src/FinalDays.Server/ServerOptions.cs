namespace FinalDays.Server
{
    /// <summary>
    /// Switches that admin commands flip while the server runs.
    /// </summary>
    public static class ServerOptions
    {
        public static bool IsAiFrozen { get; set; }
    }
}
