using System.Collections.Generic;
using FinalDays.Client.Services.ScreenManagement.Menus;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// A list of options to pick one from, with the focused option's description beside it; a locked option shows
    /// its locked message instead of being chosen.
    /// </summary>
    internal partial class OptionSelectScreenWithDescription<T>
    {
        public OptionSelectScreenWithDescription(string title, IEnumerable<MenuOption<T>> options, T currentOption)
            : base(title)
        {
            Alignment = MenuAlignment.Left;
            DefaultLockedMessage = "This option is not available!";

            foreach (var option in options)
            {
                if (option.IsColumnBreak)
                {
                    AddMenuEntry(new ColumnBreakMenuEntry());
                    continue;
                }
                if (option.IsSpacer)
                {
                    AddMenuEntry(new SpacerMenuEntry());
                    continue;
                }

                var entry = new MenuEntry(option.Title, option.Font)
                {
                    Enabled = option.Enabled,
                    IsTextCaseSensitive = option.IsValueCaseSensitive,
                    HasHoverSound = option.HasHoverSound
                };

                if (option.IsLocked)
                {
                    entry.Selected += (sender, args) => ShowLockedMessage(option);
                }
                else
                {
                    entry.Selected += (sender, args) =>
                    {
                        ExitScreen();
                        OptionSelected?.Invoke(this, option.Key);
                    };
                }
                entry.Focused += (sender, args) => _focusedOption = option;

                AddMenuEntry(entry);

                if (EqualityComparer<T>.Default.Equals(option.Key, currentOption))
                {
                    SelectedEntry = MenuEntries.Count - 1;
                }
            }

            AddMenuEntry(new SpacerMenuEntry(0.5f));
            var cancelEntry = new MenuEntry("Cancel");
            cancelEntry.Selected += OnCancel;
            cancelEntry.Focused += (sender, args) => _focusedOption = null;
            AddMenuEntry(cancelEntry);
        }
    }
}
