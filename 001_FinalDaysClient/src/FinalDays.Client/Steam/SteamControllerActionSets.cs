using Steamworks;

namespace FinalDays.Client.Steam
{
    /// <summary>
    /// Steam Controller handles of the in-game action set and its actions (looked up by SteamControllerHelper).
    /// </summary>
    static class ActionSetInGame
    {
        public static ControllerActionSetHandle_t Handle;
        public static ControllerAnalogActionHandle_t ActionMove;
        public static ControllerAnalogActionHandle_t ActionAim;
        public static ControllerDigitalActionHandle_t ActionFire;
        public static ControllerDigitalActionHandle_t ActionMelee;
        public static ControllerDigitalActionHandle_t ActionGrenade;
        public static ControllerDigitalActionHandle_t ActionReload;
        public static ControllerDigitalActionHandle_t ActionDropAmmo;
        public static ControllerDigitalActionHandle_t ActionUse;
        public static ControllerDigitalActionHandle_t ActionNextWeapon;
        public static ControllerDigitalActionHandle_t ActionPrevWeapon;
        public static ControllerDigitalActionHandle_t ActionLastWeapon;
        public static ControllerDigitalActionHandle_t ActionScoreboard;
        public static ControllerDigitalActionHandle_t ActionMenu;
        public static ControllerDigitalActionHandle_t ActionDialogue;
        public static ControllerDigitalActionHandle_t ActionHelp;
        public static ControllerDigitalActionHandle_t ActionZoom;
    }

    /// <summary>
    /// Steam Controller handles of the spectator action set and its actions.
    /// </summary>
    static class ActionSetSpectator
    {
        public static ControllerActionSetHandle_t Handle;
        public static ControllerDigitalActionHandle_t ActionSpawn;
        public static ControllerDigitalActionHandle_t ActionNextCamera;
        public static ControllerDigitalActionHandle_t ActionPrevCamera;
        public static ControllerDigitalActionHandle_t ActionScoreboard;
        public static ControllerDigitalActionHandle_t ActionMenu;
        public static ControllerDigitalActionHandle_t ActionHelp;
        public static ControllerDigitalActionHandle_t ActionZoom;
    }

    /// <summary>
    /// Steam Controller handles of the menu action set and its actions.
    /// </summary>
    static class ActionSetMenu
    {
        public static ControllerActionSetHandle_t Handle;
        public static ControllerDigitalActionHandle_t ActionUp;
        public static ControllerDigitalActionHandle_t ActionDown;
        public static ControllerDigitalActionHandle_t ActionLeft;
        public static ControllerDigitalActionHandle_t ActionRight;
        public static ControllerDigitalActionHandle_t ActionSelect;
        public static ControllerDigitalActionHandle_t ActionCancel;
        public static ControllerDigitalActionHandle_t ActionReturn;
    }
}
