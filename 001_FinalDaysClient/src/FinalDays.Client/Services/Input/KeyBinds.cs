/*
 * Supplies the tables that map player actions to integer input codes for keyboard and mouse. There
 * is a fixed set of menu and help keys, a QWERTY layout built on top of it, and AZERTY and custom
 * tables that each start as copies of QWERTY, plus the list of actions that are customisable. Get
 * picks a table by layout. The tables are static and built once, in declaration order, and each
 * later table copies an earlier one while it is being initialised.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using FinalDays.Client.Services.ConfigRepository;
using FinalDays.Common.Services.Input;

namespace FinalDays.Client.Services.Input
{
    internal static class KeyBinds
    {
        /// <summary>
        /// Returns the shared static dictionary itself, not a copy, so any change a caller makes to
        /// it stays for every later caller of that layout. Only Custom and Azerty have their own
        /// branches; every other value, Qwerty included, gets the QWERTY table.
        /// </summary>
        public static Dictionary<ActionInputType, int> Get(KeyboardConfigType config)
        {
            switch (config)
            {
                case KeyboardConfigType.Custom:
                    return Custom;
                case KeyboardConfigType.Azerty:
                    return Azerty;
                default:
                    return Qwerty;
            }
        }

        /// <summary>
        /// Holds exactly the 26 actions that Qwerty adds on top of Fixed, so every customisable
        /// action has a default code; the Fixed menu, help and in-game menu actions are not in it.
        /// </summary>
        public static readonly List<ActionInputType> CustomisableActions = new List<ActionInputType>
        {
            ActionInputType.InGameDigitalMoveUp,
            ActionInputType.InGameDigitalMoveDown,
            ActionInputType.InGameDigitalMoveLeft,
            ActionInputType.InGameDigitalMoveRight,
            ActionInputType.InGameDigitalMoveWalk,

            ActionInputType.InGameZoomToggle,
            ActionInputType.InGameFire,
            ActionInputType.InGameMelee,
            ActionInputType.InGameGrenade,
            ActionInputType.InGameReload,

            ActionInputType.InGameDropAmmo,
            ActionInputType.InGameUse,

            ActionInputType.InGameNextWeapon,
            ActionInputType.InGamePrevWeapon,
            ActionInputType.InGameLastWeapon,
            ActionInputType.InGameSelectWeapon1,
            ActionInputType.InGameSelectWeapon2,
            ActionInputType.InGameSelectWeapon3,
            ActionInputType.InGameSelectWeapon4,
            ActionInputType.InGameSelectWeapon5,
            ActionInputType.InGameSelectWeapon6,
            ActionInputType.InGameSelectWeapon7,
            ActionInputType.InGameSelectWeapon8,

            ActionInputType.InGameScoreboard,
            ActionInputType.InGameDialogue,
            ActionInputType.InGameChat
        };

        /// <summary>
        /// Must stay declared above Qwerty, because static initialisers run in textual order and
        /// Qwerty copies this table when it is built. MenuCancel and InGameMenu both use Escape, so
        /// a code here is not unique to one action.
        /// </summary>
        public static readonly Dictionary<ActionInputType, int> Fixed = new Dictionary<ActionInputType, int>
        {
            { ActionInputType.MenuUp, KeyboardInputHelper.GetInputCode(Keys.Up) },
            { ActionInputType.MenuDown, KeyboardInputHelper.GetInputCode(Keys.Down) },
            { ActionInputType.MenuLeft, KeyboardInputHelper.GetInputCode(Keys.Left) },
            { ActionInputType.MenuRight, KeyboardInputHelper.GetInputCode(Keys.Right) },
            { ActionInputType.MenuSelect, KeyboardInputHelper.GetInputCode(Keys.Enter) },
            { ActionInputType.MenuCancel, KeyboardInputHelper.GetInputCode(Keys.Escape) },

            { ActionInputType.InGameHelp, KeyboardInputHelper.GetInputCode(Keys.F1) },
            { ActionInputType.InGameMenu, KeyboardInputHelper.GetInputCode(Keys.Escape) }
        };

        /// <summary>
        /// Starts as a copy of Fixed and then adds entries through Add, which throws on a key
        /// already present, so none of these actions may repeat a Fixed key. GetInputCode takes
        /// both Keys and MouseButton values, so keyboard and mouse inputs share one int-valued
        /// table.
        /// </summary>
        public static readonly Dictionary<ActionInputType, int> Qwerty = new Dictionary<ActionInputType, int>(Fixed)
        {
            { ActionInputType.InGameDigitalMoveUp, KeyboardInputHelper.GetInputCode(Keys.W) },
            { ActionInputType.InGameDigitalMoveDown, KeyboardInputHelper.GetInputCode(Keys.S) },
            { ActionInputType.InGameDigitalMoveLeft, KeyboardInputHelper.GetInputCode(Keys.A) },
            { ActionInputType.InGameDigitalMoveRight, KeyboardInputHelper.GetInputCode(Keys.D) },
            { ActionInputType.InGameDigitalMoveWalk, KeyboardInputHelper.GetInputCode(Keys.LeftShift) },

            { ActionInputType.InGameZoomToggle, KeyboardInputHelper.GetInputCode(Keys.LeftControl) },
            { ActionInputType.InGameFire, KeyboardInputHelper.GetInputCode(MouseButton.LeftButton) },
            { ActionInputType.InGameMelee, KeyboardInputHelper.GetInputCode(MouseButton.RightButton) },
            { ActionInputType.InGameGrenade, KeyboardInputHelper.GetInputCode(Keys.G) },
            { ActionInputType.InGameReload, KeyboardInputHelper.GetInputCode(Keys.R) },

            { ActionInputType.InGameDropAmmo, KeyboardInputHelper.GetInputCode(Keys.Back) },
            { ActionInputType.InGameUse, KeyboardInputHelper.GetInputCode(Keys.E) },

            { ActionInputType.InGameNextWeapon, KeyboardInputHelper.GetInputCode(MouseButton.X2Button) },
            { ActionInputType.InGamePrevWeapon, KeyboardInputHelper.GetInputCode(MouseButton.X1Button) },
            { ActionInputType.InGameLastWeapon, KeyboardInputHelper.GetInputCode(Keys.Q) },
            { ActionInputType.InGameSelectWeapon1, KeyboardInputHelper.GetInputCode(Keys.D1) },
            { ActionInputType.InGameSelectWeapon2, KeyboardInputHelper.GetInputCode(Keys.D2) },
            { ActionInputType.InGameSelectWeapon3, KeyboardInputHelper.GetInputCode(Keys.D3) },
            { ActionInputType.InGameSelectWeapon4, KeyboardInputHelper.GetInputCode(Keys.D4) },
            { ActionInputType.InGameSelectWeapon5, KeyboardInputHelper.GetInputCode(Keys.D5) },
            { ActionInputType.InGameSelectWeapon6, KeyboardInputHelper.GetInputCode(Keys.D6) },
            { ActionInputType.InGameSelectWeapon7, KeyboardInputHelper.GetInputCode(Keys.D7) },
            { ActionInputType.InGameSelectWeapon8, KeyboardInputHelper.GetInputCode(Keys.D8) },

            { ActionInputType.InGameScoreboard, KeyboardInputHelper.GetInputCode(Keys.Tab) },
            { ActionInputType.InGameDialogue, KeyboardInputHelper.GetInputCode(Keys.Space) },
            { ActionInputType.InGameChat, KeyboardInputHelper.GetInputCode(Keys.T) }
        };

        /// <summary>
        /// Uses indexer assignments rather than Add, so these entries overwrite Qwerty's values
        /// instead of throwing: W becomes Z and A becomes Q, and last weapon moves from Q to A so
        /// the two no longer collide; down and right keep S and D.
        /// </summary>
        public static readonly Dictionary<ActionInputType, int> Azerty = new Dictionary<ActionInputType, int>(Qwerty)
        {
            [ActionInputType.InGameDigitalMoveUp] = KeyboardInputHelper.GetInputCode(Keys.Z),
            [ActionInputType.InGameDigitalMoveLeft] = KeyboardInputHelper.GetInputCode(Keys.Q),

            [ActionInputType.InGameLastWeapon] = KeyboardInputHelper.GetInputCode(Keys.A)
        };

        /// <summary>
        /// A separate copy of Qwerty with nothing added, so until it is edited it gives the same
        /// codes, and edits to it leave Qwerty untouched.
        /// </summary>
        public static readonly Dictionary<ActionInputType, int> Custom = new Dictionary<ActionInputType, int>(Qwerty)
            {
            };
    }
}
