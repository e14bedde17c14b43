namespace FinalDays.Client.Services.Input
{
    /// <summary>
    /// The actions a controller can perform (stored by number in the controls config file).
    /// </summary>
    public enum ActionInputType
    {
        MenuUp,
        MenuDown,
        MenuLeft,
        MenuRight,
        MenuSelect,
        MenuCancel,
        MenuReturn,

        InGameMove,
        InGameAim,
        InGameDigitalMoveUp,
        InGameDigitalMoveDown,
        InGameDigitalMoveLeft,
        InGameDigitalMoveRight,
        InGameDigitalMoveWalk,
        InGameZoomToggle,
        InGameFire,
        InGameMelee,
        InGameGrenade,
        InGameReload,
        InGameDropAmmo,
        InGameUse,
        InGameNextWeapon,
        InGamePrevWeapon,
        InGameLastWeapon,
        InGameSelectWeapon1,
        InGameSelectWeapon2,
        InGameSelectWeapon3,
        InGameSelectWeapon4,
        InGameSelectWeapon5,
        InGameSelectWeapon6,
        InGameSelectWeapon7,
        InGameSelectWeapon8,
        InGameScoreboard,
        InGameDialogue,
        InGameChat,
        InGameHelp,
        InGameMenu,

        SpectatorSpawn,
        SpectatorNextCamera,
        SpectatorPrevCamera,
        SpectatorZoomToggle,
        SpectatorScoreboard,
        SpectatorHelp,
        SpectatorMenu
    }
}
