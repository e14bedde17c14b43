using System;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.ScreenManagement.Menus
{
    /// <summary>
    /// A single entry in a MenuScreen: a line of text that can be focused and selected.
    /// Position is the vertical centre of the entry, and its horizontal centre (MenuAlignment.Centre) or left edge
    /// (MenuAlignment.Left).
    /// </summary>
    class MenuEntry
    {
        private readonly SpriteFont _font;
        private float _selectionFade;

        public Vector2 Position;

        public string Text { get; set; }
        public float Scale { get; set; } = 1f;
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        /// <summary>
        /// A locked entry is shown (for information) but cannot be focused or selected.
        /// </summary>
        public bool Locked { get; set; }

        /// <summary>
        /// An entry with a fixed position is placed by its screen rather than by the menu layout.
        /// </summary>
        public bool HasFixedPosition { get; set; }

        public bool HasSelectSound { get; set; } = true;
        public bool HasHoverSound { get; set; } = true;
        public bool IsTextCaseSensitive { get; set; }
        public string SelectedEntryPrefix { get; set; } = "- ";
        public string SelectedEntrySuffix { get; set; } = " -";
        public object Tag { get; set; }

        public virtual bool CanBeSelected => Enabled && Visible && !Locked;

        /// <summary>
        /// When true, the menu screen hands all input to this entry.
        /// </summary>
        public virtual bool IsControllingInput => false;

        protected MenuScreen MenuScreen { get; private set; }

        protected SpriteFont Font => _font ?? ContentProvider.LargeFont;

        public event EventHandler<PlayerIndexEventArgs> Selected;
        public event EventHandler Focused;

        public MenuEntry(string text, SpriteFont font = null)
        {
            Text = text;
            _font = font;
        }

        public void SetMenuScreen(MenuScreen menuScreen)
        {
            MenuScreen = menuScreen;
        }

        public virtual void OnSelectEntry(PlayerIndex playerIndex)
        {
            Selected?.Invoke(this, new PlayerIndexEventArgs(playerIndex));
        }

        public virtual void OnFocus()
        {
            Focused?.Invoke(this, EventArgs.Empty);
        }

        public virtual void HandleInput(MenuInputState input)
        {
        }

        public virtual void Update(bool isSelected, GameTime gameTime)
        {
            // Entries gradually fade between their selected and deselected appearance.
            float fadeSpeed = (float)gameTime.ElapsedGameTime.TotalSeconds * 4;
            _selectionFade = isSelected
                ? Math.Min(_selectionFade + fadeSpeed, 1)
                : Math.Max(_selectionFade - fadeSpeed, 0);
        }

        protected virtual string GetDisplayText(bool isSelected)
        {
            string text = IsTextCaseSensitive ? Text : Text.ToUpper();
            return isSelected ? SelectedEntryPrefix + text + SelectedEntrySuffix : text;
        }

        protected Color GetColor(bool isSelected)
        {
            if (Locked)
                return MenuConstants.LockedEntryColor;
            if (!Enabled)
                return MenuConstants.DisabledEntryColor;

            return Color.Lerp(MenuConstants.InactiveEntryColor, MenuConstants.HighlightColor, isSelected ? 1f : _selectionFade);
        }

        protected bool IsLeftAligned => MenuScreen != null && MenuScreen.Alignment == MenuAlignment.Left;

        public virtual void Draw(bool isSelected, GameTime gameTime)
        {
            if (!Visible || MenuScreen == null)
                return;

            var spriteBatch = MenuScreen.ScreenManager.SpriteBatch;
            string text = GetDisplayText(isSelected);
            var size = Font.MeasureString(text);

            // Keep the entry text where it is when the prefix is added.
            var origin = IsLeftAligned
                ? new Vector2(isSelected ? Font.MeasureString(SelectedEntryPrefix).X : 0, size.Y / 2)
                : size / 2;
            origin += MenuScreen.GetOriginOffsetForClampedPosition(Position - origin * Scale);

            spriteBatch.DrawStringWithBlackOutlineAndShadow(
                Font,
                text,
                Position,
                GetColor(isSelected) * MenuScreen.TransitionAlpha,
                0f,
                origin,
                Scale,
                SpriteEffects.None,
                0f);
        }

        public virtual int GetHeight()
        {
            return (int)(Font.LineSpacing * Scale);
        }

        /// <summary>
        /// The size of the entry text when it is selected (with its prefix and suffix).
        /// </summary>
        public virtual Vector2 GetSelectedSize()
        {
            return Font.MeasureString(GetDisplayText(true)) * Scale;
        }

        /// <summary>
        /// The area of the screen the entry takes (for the mouse).
        /// </summary>
        public virtual Rectangle GetScreenRectangle()
        {
            var size = Font.MeasureString(GetDisplayText(false)) * Scale;
            float left = IsLeftAligned ? Position.X : Position.X - size.X / 2;
            return new Rectangle((int)left, (int)(Position.Y - size.Y / 2), (int)Math.Ceiling(size.X), (int)Math.Ceiling(size.Y));
        }
    }
}
