using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.ScreenManagement.Menus
{
    /// <summary>
    /// One choice of an option picker screen: its key, the text shown for it and whether it can be chosen.
    /// </summary>
    class MenuOption<T>
    {
        public T Key { get; }
        public string Title { get; }
        public string Description { get; }

        /// <summary>
        /// The title shown above the description (the message title, or else the title).
        /// </summary>
        public string LongTitle { get; }

        public string LockedMessage { get; }
        public bool Enabled { get; }
        public bool IsLocked { get; }
        public bool IsValueCaseSensitive { get; }
        public SpriteFont Font { get; }
        public bool IsSpacer { get; private set; }
        public bool IsColumnBreak { get; private set; }
        public bool HasHoverSound { get; set; } = true;

        public bool CanSelect => Enabled && !IsLocked && !IsSpacer && !IsColumnBreak;

        public MenuOption(T key, string title, string description = null, bool enabled = true, bool isLocked = false,
            string messageTitle = null, string lockedMessage = null, bool isValueCaseSensitive = false, SpriteFont font = null)
        {
            Key = key;
            Title = title;
            Description = description ?? "";
            LongTitle = messageTitle ?? title;
            Enabled = enabled;
            IsLocked = isLocked;
            LockedMessage = lockedMessage;
            IsValueCaseSensitive = isValueCaseSensitive;
            Font = font;
        }

        public static MenuOption<T> CreateSpacer()
        {
            return new MenuOption<T>(default(T), "", enabled: false) { IsSpacer = true };
        }

        public static MenuOption<T> CreateColumnBreak()
        {
            return new MenuOption<T>(default(T), "", enabled: false) { IsColumnBreak = true };
        }
    }
}
