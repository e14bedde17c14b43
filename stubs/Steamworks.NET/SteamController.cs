// Replacement for Steamworks.NET, written for Final Days from the game's calls: the Steam Controller API with
// no controllers: it starts, reports none connected, and knows no action sets or actions (zero handles).
namespace Steamworks
{
    public static class SteamController
    {
        public static bool Init() => true;

        public static bool Shutdown() => true;

        public static void RunFrame()
        {
        }

        /// <summary>Always 0: no Steam controllers are connected.</summary>
        public static int GetConnectedControllers(ControllerHandle_t[] handlesOut) => 0;

        /// <summary>Zero: no action manifest is loaded, so no action set is defined.</summary>
        public static ControllerActionSetHandle_t GetActionSetHandle(string pszActionSetName) => default;

        public static ControllerAnalogActionHandle_t GetAnalogActionHandle(string pszActionName) => default;

        public static ControllerDigitalActionHandle_t GetDigitalActionHandle(string pszActionName) => default;

        public static void ActivateActionSet(ControllerHandle_t controllerHandle, ControllerActionSetHandle_t actionSetHandle)
        {
        }

        public static ControllerAnalogActionData_t GetAnalogActionData(ControllerHandle_t controllerHandle, ControllerAnalogActionHandle_t analogActionHandle) => default;

        public static ControllerDigitalActionData_t GetDigitalActionData(ControllerHandle_t controllerHandle, ControllerDigitalActionHandle_t digitalActionHandle) => default;

        public static int GetAnalogActionOrigins(ControllerHandle_t controllerHandle, ControllerActionSetHandle_t actionSetHandle,
            ControllerAnalogActionHandle_t analogActionHandle, EControllerActionOrigin[] originsOut) => 0;

        public static int GetDigitalActionOrigins(ControllerHandle_t controllerHandle, ControllerActionSetHandle_t actionSetHandle,
            ControllerDigitalActionHandle_t digitalActionHandle, EControllerActionOrigin[] originsOut) => 0;

        public static bool ShowBindingPanel(ControllerHandle_t controllerHandle) => false;
    }
}
