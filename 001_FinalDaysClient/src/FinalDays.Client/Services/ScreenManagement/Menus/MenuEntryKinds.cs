using System;
using System.Linq;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.ScreenManagement.Menus
{
    enum MenuAlignment
    {
        Centre,
        Left
    }

    static class MenuConstants
    {
        public static readonly Color TitleColor = new Color(232, 220, 200);
        public static readonly Color InactiveEntryColor = new Color(200, 200, 200);
        public static readonly Color HighlightColor = new Color(255, 190, 40);
        public static readonly Color DisabledEntryColor = new Color(110, 110, 110);
        public static readonly Color LockedEntryColor = new Color(160, 150, 140);
    }

    /// <summary>
    /// How an option entry asks its screen to change the option.
    /// </summary>
    enum OptionNavigation
    {
        SelectPrevious,
        SelectNext,

        /// <summary>
        /// The entry itself was activated: open a picker, or take the next value.
        /// </summary>
        Select,
        Open = Select,
        Selected = Select,
        RequestShow = Select,
        Activate = Select
    }

    class OptionChangedEventArgs : EventArgs
    {
        public OptionNavigation RequestedNavigation { get; }

        public OptionChangedEventArgs(OptionNavigation requestedNavigation)
        {
            RequestedNavigation = requestedNavigation;
        }
    }

    class TextValueChangedEventArgs : EventArgs
    {
        public string Value { get; }

        /// <summary>
        /// Set by a handler to refuse the value (the entry stays in edit mode).
        /// </summary>
        public bool Cancel { get; set; }

        public TextValueChangedEventArgs(string value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// An entry that shows "label: value"; left and right change the value, selecting it activates it.
    /// </summary>
    class OptionMenuEntry : MenuEntry
    {
        private readonly string _label;
        private readonly Func<string> _value;

        public bool IsValueCaseSensitive { get; set; }

        public event EventHandler<OptionChangedEventArgs> OptionChanged;

        public OptionMenuEntry(string label, Func<string> value, SpriteFont font = null) : base(label, font)
        {
            _label = label;
            _value = value;
        }

        protected override string GetDisplayText(bool isSelected)
        {
            string label = IsTextCaseSensitive ? _label : _label.ToUpper();
            string value = _value() ?? "";
            if (!IsValueCaseSensitive)
            {
                value = value.ToUpper();
            }

            string text = label + value;
            return isSelected ? SelectedEntryPrefix + text + SelectedEntrySuffix : text;
        }

        public override void HandleInput(MenuInputState input)
        {
            if (input.IsMenuLeft(MenuScreen.ControllingPlayer))
            {
                OptionChanged?.Invoke(this, new OptionChangedEventArgs(OptionNavigation.SelectPrevious));
            }
            else if (input.IsMenuRight(MenuScreen.ControllingPlayer))
            {
                OptionChanged?.Invoke(this, new OptionChangedEventArgs(OptionNavigation.SelectNext));
            }
        }

        public override void OnSelectEntry(PlayerIndex playerIndex)
        {
            base.OnSelectEntry(playerIndex);
            OptionChanged?.Invoke(this, new OptionChangedEventArgs(OptionNavigation.Select));
        }

        /// <summary>
        /// The previous or next value of an enum (wrapping round); Select takes the next value.
        /// </summary>
        public static T NavigateFromEnum<T>(T value, OptionNavigation navigation) where T : struct, Enum
        {
            return NavigateFromArray(Enum.GetValues<T>().Distinct().ToArray(), value, navigation);
        }

        /// <summary>
        /// The previous or next value in an array (wrapping round); Select takes the next value.
        /// </summary>
        public static T NavigateFromArray<T>(T[] values, T current, OptionNavigation navigation)
        {
            int index = Array.IndexOf(values, current);
            if (index < 0)
            {
                return values[0];
            }

            index += navigation == OptionNavigation.SelectPrevious ? -1 : 1;
            if (index < 0)
                index = values.Length - 1;
            if (index >= values.Length)
                index = 0;

            return values[index];
        }

        public static string ConvertBoolToOnOff(bool value)
        {
            return value ? "On" : "Off";
        }
    }

    /// <summary>
    /// Empty space between entries (a fraction of a line).
    /// </summary>
    class SpacerMenuEntry : MenuEntry
    {
        private readonly float _heightFactor;

        public SpacerMenuEntry(float heightFactor = 1f) : base("")
        {
            _heightFactor = heightFactor;
            HasSelectSound = false;
            HasHoverSound = false;
        }

        public override bool CanBeSelected => false;

        public override int GetHeight()
        {
            return (int)(base.GetHeight() * _heightFactor);
        }

        public override void Draw(bool isSelected, GameTime gameTime)
        {
        }
    }

    /// <summary>
    /// Starts a new column of entries.
    /// </summary>
    class ColumnBreakMenuEntry : SpacerMenuEntry
    {
        public ColumnBreakMenuEntry() : base(0f)
        {
        }
    }

    /// <summary>
    /// An entry that is not drawn by the menu: its screen (a browser) draws it and sets the area it takes.
    /// </summary>
    class VirtualMenuEntry : MenuEntry
    {
        public Rectangle ScreenRectangle { get; set; }
        public bool IsSelected { get; private set; }

        public VirtualMenuEntry() : base("")
        {
            HasFixedPosition = true;
        }

        public override void Update(bool isSelected, GameTime gameTime)
        {
            base.Update(isSelected, gameTime);
            IsSelected = isSelected;
        }

        public override void Draw(bool isSelected, GameTime gameTime)
        {
        }

        public override int GetHeight()
        {
            return ScreenRectangle.Height;
        }

        public override Vector2 GetSelectedSize()
        {
            return new Vector2(ScreenRectangle.Width, ScreenRectangle.Height);
        }

        public override Rectangle GetScreenRectangle()
        {
            return ScreenRectangle;
        }
    }

    /// <summary>
    /// An entry with an icon drawn before its text.
    /// </summary>
    class IconMenuEntry : MenuEntry
    {
        private readonly Texture2D _icon;
        private readonly float _iconSizeFactor;

        public IconMenuEntry(Texture2D icon, string text, SpriteFont font, float iconSizeFactor) : base(text, font)
        {
            _icon = icon;
            _iconSizeFactor = iconSizeFactor;
        }

        private float IconSize => Font.LineSpacing * _iconSizeFactor * Scale;

        private float IconWidth => IconSize * _icon.Width / Math.Max(_icon.Height, 1) + IconSize * 0.25f;

        public override void Draw(bool isSelected, GameTime gameTime)
        {
            if (!Visible || MenuScreen == null)
                return;

            var rectangle = GetScreenRectangle();
            var spriteBatch = MenuScreen.ScreenManager.SpriteBatch;
            var iconRectangle = new Rectangle(rectangle.X, (int)(Position.Y - IconSize / 2), (int)(IconSize * _icon.Width / Math.Max(_icon.Height, 1)), (int)IconSize);
            spriteBatch.Draw(_icon, iconRectangle, Color.White * MenuScreen.TransitionAlpha);

            string text = GetDisplayText(false);
            var size = Font.MeasureString(text);
            spriteBatch.DrawStringWithBlackOutlineAndShadow(
                Font,
                text,
                new Vector2(rectangle.X + IconWidth, Position.Y),
                GetColor(isSelected) * MenuScreen.TransitionAlpha,
                0f,
                new Vector2(0, size.Y / 2),
                Scale,
                SpriteEffects.None,
                0f);
        }

        public override Vector2 GetSelectedSize()
        {
            return Font.MeasureString(GetDisplayText(false)) * Scale + new Vector2(IconWidth, 0);
        }

        public override Rectangle GetScreenRectangle()
        {
            var size = GetSelectedSize();
            float left = IsLeftAligned ? Position.X : Position.X - size.X / 2;
            return new Rectangle((int)left, (int)(Position.Y - size.Y / 2), (int)Math.Ceiling(size.X), (int)Math.Ceiling(size.Y));
        }
    }

    /// <summary>
    /// An entry that edits a line of text: selecting it starts editing, Enter accepts and Escape cancels.
    /// </summary>
    class TextMenuEntry : MenuEntry
    {
        private readonly string _label;
        private readonly int _maxLength;
        private readonly bool _isPassword;
        private readonly bool _isEditEndedOnAccept;
        private string _value;
        private string _editValue;
        private int _cursorPosition;
        private double _cursorTimer;
        private bool _isEditing;

        public string Value => _value;

        public override bool IsControllingInput => _isEditing;

        public event EventHandler<TextValueChangedEventArgs> ValueChanged;
        public event EventHandler ValueCancelled;

        public TextMenuEntry(string label, string value, int maxLength, bool isPassword, bool isEditEndedOnAccept) : base(label)
        {
            _label = label;
            _value = value ?? "";
            _maxLength = maxLength;
            _isPassword = isPassword;
            _isEditEndedOnAccept = isEditEndedOnAccept;
            IsTextCaseSensitive = true;
        }

        public override void OnSelectEntry(PlayerIndex playerIndex)
        {
            base.OnSelectEntry(playerIndex);
            ForceEditMode(true);
        }

        /// <summary>
        /// Starts or stops editing (an input box takes the keyboard from the menu below it this way).
        /// </summary>
        public void ForceEditMode(bool isEditing)
        {
            if (isEditing == _isEditing)
                return;

            _isEditing = isEditing;
            if (_isEditing)
            {
                _editValue = _value;
                _cursorPosition = _editValue.Length;
                _cursorTimer = 0;
                Common.Services.Input.InputHandler.Flush();
            }
        }

        public override void HandleInput(MenuInputState input)
        {
            if (!_isEditing)
                return;

            if (input.IsMenuSelect(MenuScreen.ControllingPlayer, out _))
            {
                var args = new TextValueChangedEventArgs(_editValue);
                ValueChanged?.Invoke(this, args);
                if (args.Cancel)
                    return;

                _value = _editValue;
                if (_isEditEndedOnAccept)
                {
                    _isEditing = false;
                }
                return;
            }

            if (input.IsMenuCancel(MenuScreen.ControllingPlayer, out _))
            {
                _isEditing = false;
                ValueCancelled?.Invoke(this, EventArgs.Empty);
                return;
            }

            _editValue = Common.Services.Input.InputHandler.ReceiveTextInput(_editValue, ref _cursorPosition, ref _cursorTimer, _maxLength);
        }

        public override void Update(bool isSelected, GameTime gameTime)
        {
            base.Update(isSelected, gameTime);
            _cursorTimer += gameTime.ElapsedGameTime.TotalSeconds;
        }

        protected override string GetDisplayText(bool isSelected)
        {
            string value = _isEditing ? _editValue : _value;
            if (_isPassword)
            {
                value = new string('*', value.Length);
            }

            if (_isEditing)
            {
                int cursor = Math.Min(_cursorPosition, value.Length);
                bool isCursorShown = _cursorTimer % 1.0 < 0.5;
                value = value.Substring(0, cursor) + (isCursorShown ? "|" : " ") + value.Substring(cursor);
            }

            return _label + value;
        }
    }
}
