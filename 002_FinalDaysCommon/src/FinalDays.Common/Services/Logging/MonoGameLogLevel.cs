namespace FinalDays.Common.Services.Logging
{
    public enum MonoGameLogLevel
    {
        Error,
        Warn,
        Info,
        Debug
    }
}
