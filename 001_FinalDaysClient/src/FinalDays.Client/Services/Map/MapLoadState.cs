namespace FinalDays.Client.Services.Map
{
    enum MapLoadState
    {
        Unloaded,
        Changing,
        Loaded,
        Ready
    }
}
