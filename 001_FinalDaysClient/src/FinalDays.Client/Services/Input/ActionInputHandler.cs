/*
 * Holds one static registry of controller action handlers keyed by id, with the keyboard handler
 * under -1 and one gamepad handler per pad index, plus shared null and keyboard handler instances.
 * Callers can register, fetch or probe handlers by id, or poll every registered handler at once to
 * find which one just pressed an action. It also builds the bracketed origin names that the
 * handlers return for on-screen prompts.
 */
using System.Collections.Generic;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Input;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Input
{
    static class ActionInputHandler
    {
        public static bool IsInMenu { get; set; } = true;

        public static Dictionary<int, IControllerActionHandler>.ValueCollection ControllerActionHandlers
            => _controllerActionHandlers.Values;

        /// <summary>
        /// Keyed by handler Id; the static constructor fills it with the keyboard and all gamepad
        /// slots, and Add can register more.
        /// </summary>
        private static readonly Dictionary<int, IControllerActionHandler> _controllerActionHandlers
                    = new Dictionary<int, IControllerActionHandler>();

        public const string OriginNamePrefix = "[";
        public const string OriginNameSuffix = "]";
        public const string UnassignedOriginName = "Unassigned";
        /// <summary>
        /// Evaluates to "[Unassigned]".
        /// </summary>
        public const string UnassignedOriginNameEnclosed = OriginNamePrefix + UnassignedOriginName + OriginNameSuffix;

        /// <summary>
        /// One builder shared by every EncloseOriginName call, so the text is built without a new
        /// builder for each call.
        /// </summary>
        private static readonly System.Text.StringBuilder _stringBuilder = new System.Text.StringBuilder();

        /// <summary>
        /// Static field initializers run in text order before this body, so KeyboardHandler,
        /// declared further down, is already set when it is added here.
        /// </summary>
        static ActionInputHandler()
        {
            _controllerActionHandlers.Add(-1, KeyboardHandler);
            for (var i = 0; i < InputHandler.MaxGamePads; i++)
                _controllerActionHandlers.Add(i, new GamepadActionHandler(i));
        }

        public static void Add(IControllerActionHandler actionHandler)
        {
            // Dictionary.Add throws if the Id is already present, which includes -1 and every
            // gamepad index from the static constructor.
            _controllerActionHandlers.Add(actionHandler.Id, actionHandler);
        }

        public static IControllerActionHandler Get(int id)
        {
            // Throws KeyNotFoundException for an unregistered id; Find is the variant that returns
            // null instead.
            return _controllerActionHandlers[id];
        }

        public static IControllerActionHandler Find(int id)
        {
            IControllerActionHandler actionHandler;
            return _controllerActionHandlers.TryGetValue(id, out actionHandler) ? actionHandler : null;
        }

        /// <summary>
        /// A controlling player other than null or the -2 value queries only that player's handler;
        /// otherwise every handler is polled and the first match reports its Id through
        /// playerIndex, so a keyboard press reports (PlayerIndex)(-1).
        /// </summary>
        public static bool WasActionJustPressed(ActionInputType action,
                                                PlayerIndex? controllingPlayer,
                                                out PlayerIndex playerIndex)
        {
            if (controllingPlayer != null && controllingPlayer != (PlayerIndex)(-2))
            {
                playerIndex = controllingPlayer.Value;
                return Get((int)controllingPlayer.Value).WasActionJustPressed(action);
            }

            foreach (var actionHandler in _controllerActionHandlers.Values)
            {
                if (!actionHandler.WasActionJustPressed(action))
                    continue;

                playerIndex = (PlayerIndex)actionHandler.Id;
                return true;
            }

            // -2 serves as the value meaning no handler matched, the same value that requests
            // polling all handlers above.
            playerIndex = (PlayerIndex)(-2);
            return false;
        }

        public static bool WasAnythingJustPressed()
        {
            foreach (var actionHandler in _controllerActionHandlers.Values)
            {
                if ( actionHandler.WasAnythingJustPressed() )
                    return true;
            }

            return false;
        }

        public static readonly ActionInputType[] SelectWeaponActions = new[]
        {
            ActionInputType.InGameSelectWeapon1,
            ActionInputType.InGameSelectWeapon2,
            ActionInputType.InGameSelectWeapon3,
            ActionInputType.InGameSelectWeapon4,
            ActionInputType.InGameSelectWeapon5,
            ActionInputType.InGameSelectWeapon6,
            ActionInputType.InGameSelectWeapon7,
            ActionInputType.InGameSelectWeapon8
        };

        public static readonly IControllerActionHandler NullHandler = new NullInputActionHandler();

        public static readonly IControllerActionHandler KeyboardHandler = new KeyboardActionHandler();

        public static string EncloseOriginName(string name)
        {
            // Clears and refills the shared builder on each call, for example "A" becomes "[A]".
            return _stringBuilder.Clear()
                                 .Append(OriginNamePrefix)
                                 .Append(name)
                                 .Append(OriginNameSuffix)
                                 .ToString();
        }
    }
}
