namespace FinalDays.Client.Services.Input
{
    public enum ActionInputSetType
    {
        InGame,
        Spectator
    }
}
