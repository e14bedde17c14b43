/*
 * Offers one menu entry per class (every PerkType except Normal) plus a Back entry. Focusing an
 * entry records its perk, and Render reads that perk each frame to draw a panel with its name,
 * primary weapon and three ratings to the right of the menu. Selecting an entry writes the perk
 * into the GameStartOptions passed in and starts gameplay through a loading screen.
 */
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Perks;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// Provides a class select screen in which the local player can choose their class.
    /// </summary>
    internal class ClassSelectScreen : MenuScreen
    {
        /// <summary>
        /// This is the caller's options object; OnPerkSelect changes its PerkType directly.
        /// </summary>
        private readonly GameStartOptions _gameStartOptions;

        /// <summary>
        /// Starts at Scout, so the panel has something to show before any entry has been focused.
        /// </summary>
        private PerkType _focusedPerkType = PerkType.Scout;

        public ClassSelectScreen(GameStartOptions gameStartOptions)
            : base("Select Your Class")
        {
            _gameStartOptions = gameStartOptions;
            Alignment = MenuAlignment.Left;

            var backMenuEntry = new MenuEntry("Back");
            backMenuEntry.Selected += OnCancel;

            PerkDetail[] perkDetails = EnumExtensions.GetValues<PerkType>().Where(t => t != PerkType.Normal)
                .Select(PerkDetails.Get).ToArray();

            foreach (var perkDetail in perkDetails)
            {
                var menuEntry = new MenuEntry(perkDetail.Name);
                // Each iteration copies the perk to a local, so every handler gets its own perk.
                PerkType pt = perkDetail.PerkType;
                menuEntry.Focused += (sender, e) => OnPerkFocus(pt);
                menuEntry.Selected += (sender, e) => OnPerkSelect(e.PlayerIndex, pt);
                AddMenuEntry(menuEntry);
            }

            // A half-height spacer separates the class entries from Back.
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(backMenuEntry);
        }

        private void OnPerkFocus(PerkType perkType)
        {
            _focusedPerkType = perkType;
        }

        private void OnPerkSelect(PlayerIndex playerIndex, PerkType perkType)
        {
            _gameStartOptions.PerkType = perkType;
            LoadingScreen.Load(ScreenManager, false, playerIndex, new GameplayScreen(_gameStartOptions));
        }

        protected override void Render(GameTime gameTime)
        {
            base.Render(gameTime);

            SpriteFont font1 = ContentProvider.MediumTitleFont;
            SpriteFont font2 = ContentProvider.LargeFont;
            float y = EntriesStartPosition.Y - 20;
            float x = EntriesStartPosition.X + 368;
            // Squaring the transition value makes the panel ease as it slides. It moves left of
            // its resting spot while transitioning on and right of it otherwise; for example, a
            // value of 0.5 moves it by 0.25 × 512 = 128 px.
            var transitionPosition = (float)Math.Pow(TransitionPosition, 2);
            if (ScreenState == ScreenState.TransitionOn)
            {
                x -= transitionPosition * 512;
            }
            else
            {
                x += transitionPosition * 512;
            }

            PerkDetail perkDetail = PerkDetails.Get(_focusedPerkType);
            // Each line matches a label in the string drawn below, so the order must stay weapon,
            // speed, accuracy, strength.
            string text2 =
                WeaponDetails.Get(perkDetail.PrimaryWeaponType).Name.ToUpper() + "\n" +
                GetRatingText(perkDetail.SpeedRating) + "\n" +
                GetRatingText(perkDetail.AccuracyRating) + "\n" +
                GetRatingText(perkDetail.StrengthRating);
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
            spriteBatch.DrawStringWithBlackOutlineAndShadow(font1, perkDetail.Name,
                new Vector2(x, y), Color.LightGray * TransitionAlpha,
                0, Vector2.Zero, 1, SpriteEffects.None, 0, 2, 1);

            spriteBatch.DrawStringWithBlackOutlineAndShadow(font2, "WEAPON:\nSPEED:\nACCURACY:\nSTRENGTH:",
                new Vector2(x + 20, y + font1.LineSpacing), Color.Gray * TransitionAlpha,
                0, Vector2.Zero, 1, SpriteEffects.None, 0, 2, 1);

            // The values start 15 px past the widest label, since labels sit at x + 20 and values
            // at x + 35 plus the label width.
            spriteBatch.DrawStringWithBlackOutlineAndShadow(font2, text2,
                new Vector2(x + 35 + font2.MeasureString("WEAPON:\nSPEED:\nACCURACY:\nSTRENGTH:").X, y + font1.LineSpacing), Color.LightGray * TransitionAlpha,
                0, Vector2.Zero, 1, SpriteEffects.None, 0, 2, 1);

            spriteBatch.End();
        }

        private string GetRatingText(float rating)
        {
            // Draws one mark per half point, truncated; for example, a rating of 2.5 gives 5 marks
            // and 0.7 gives 1.
            return new string('»', (int)(rating * 2));
        }
    }
}
