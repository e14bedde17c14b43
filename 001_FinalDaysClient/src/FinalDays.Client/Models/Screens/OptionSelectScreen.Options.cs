using System.Collections.Generic;
using FinalDays.Client.Services.ScreenManagement.Menus;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// A list of options to pick one from; raises OptionFocused as the focus moves (for live previews) and
    /// OptionSelected when one is chosen.
    /// </summary>
    partial class OptionSelectScreen<T>
    {
        public OptionSelectScreen(string title, IEnumerable<MenuOption<T>> options, T currentOption, bool isValueCaseSensitive = false)
            : base(title)
        {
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
                    IsTextCaseSensitive = isValueCaseSensitive || option.IsValueCaseSensitive,
                    HasHoverSound = option.HasHoverSound
                };

                if (option.IsLocked)
                {
                    entry.Selected += (sender, args) =>
                        ScreenManager.AddScreen(MessageBoxScreen.CreateOk(option.LockedMessage ?? "This option is not available!"), ControllingPlayer);
                }
                else
                {
                    entry.Selected += (sender, args) =>
                    {
                        ExitScreen();
                        OptionSelected?.Invoke(this, option.Key);
                    };
                }
                entry.Focused += (sender, args) => OptionFocused?.Invoke(this, option.Key);

                AddMenuEntry(entry);

                if (EqualityComparer<T>.Default.Equals(option.Key, currentOption))
                {
                    SelectedEntry = MenuEntries.Count - 1;
                }
            }

            AddMenuEntry(new SpacerMenuEntry(0.5f));
            var cancelEntry = new MenuEntry("Cancel");
            cancelEntry.Selected += OnCancel;
            AddMenuEntry(cancelEntry);
        }
    }
}
