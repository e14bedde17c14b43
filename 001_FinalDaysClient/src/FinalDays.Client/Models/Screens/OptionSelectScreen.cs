/*
 * Lets the player pick one value of type T from a list and reports the result through events. The
 * tuple constructor turns each (label, value) pair into an enabled MenuOption. Cancelling raises
 * OptionCancelled before the base cancel runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Services.ScreenManagement.Menus;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    partial class OptionSelectScreen<T> : MenuScreen
    {
        public event EventHandler<T> OptionSelected;
        public event EventHandler<T> OptionFocused;
        public event EventHandler OptionCancelled;

        public OptionSelectScreen(string title, IEnumerable<Tuple<string, T>> options, T currentOption, bool isValueCaseSensitive = false)
            : this(title, options.Select(t => new MenuOption<T>(t.Item2, t.Item1, null, true, false)), currentOption, isValueCaseSensitive)
        {
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            OptionCancelled?.Invoke(this, EventArgs.Empty);

            base.OnCancel(playerIndex);
        }
    }
}
