/*
 * A menu screen that lists every mission in MissionDetails.Missions, grouped under disabled header
 * entries, one per run of missions sharing a runtime type, with a spacer and a Cancel entry at the
 * end. Focusing a mission entry records that mission, and Draw then renders its long name and
 * wrapped description beside the menu, sliding with the screen transition. Selecting a mission
 * exits the screen and then raises MissionSelected. Cancelling raises Cancelled before the base
 * cancel handling runs. The constructor's currentMissionIndex preselects the matching mission
 * entry.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Missions;

namespace FinalDays.Client.Models.Screens
{
    class MissionSelectScreen : MenuScreen
    {
        public event EventHandler<MissionDetail> MissionSelected;
        public event EventHandler Cancelled;

        /// <summary>
        /// Set only by mission entries' Focused handlers. While it is null, Draw adds nothing
        /// beyond the base menu.
        /// </summary>
        private MissionDetail _focusedMission;

        //=========================================================
        public MissionSelectScreen(int currentMissionIndex)
            : base("Select Mode / Map")
        {
            Alignment = MenuAlignment.Left;

            MenuEntry cancel = new MenuEntry("Cancel");
            cancel.Selected += OnCancel;
            
            // Holds the previous mission's runtime type, so a new header starts whenever the type
            // changes. Missions of one mode form one group only if they sit next to each other in
            // the list.
            var lastModeType = (Type)null;
            
            for (var i = 0; i < MissionDetails.Missions.Count; i++)
            {
                var mission = MissionDetails.Missions[i];

                var modeType = mission.GetType();
                if (modeType != lastModeType)
                {
                    // Spacers go only between groups, never before the first header.
                    if (lastModeType != null)
                        AddMenuEntry(new SpacerMenuEntry(0.5f));

                    AddMenuEntry(new MenuEntry(mission.ModeName + ":") { Enabled = false });
                    lastModeType = modeType;
                }

                var missionEntry = new MenuEntry(mission.Name);
                // Each lambda captures the loop-local mission, a fresh variable on each pass, so
                // every entry reports its own mission.
                missionEntry.Focused += (sender, e) => OnMissionFocus(mission);
                missionEntry.Selected += (sender, e) => OnMissionSelect(e.PlayerIndex, mission);
                AddMenuEntry(missionEntry);

                // MenuEntries.Count - 1 is the index of the entry just added, not i, because
                // headers and spacers also occupy slots. For example, the first mission follows
                // one header, so i = 0 maps to entry 1.
                if (i == currentMissionIndex)
                    SelectedEntry = MenuEntries.Count - 1;
            }
            
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(cancel);
        }
        //=========================================================
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);

            base.OnCancel(playerIndex);
        }
        //=========================================================
        void OnMissionFocus(MissionDetail mission)
        {
            _focusedMission = mission;
        }
        //=========================================================
        void OnMissionSelect(PlayerIndex playerIndex, MissionDetail mission)
        {
            ExitScreen();

            MissionSelected?.Invoke(this, mission);
        }
        //=========================================================
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            
            if (_focusedMission == null)
                return;

            SpriteFont titleFont = ContentProvider.MediumTitleFont;
            SpriteFont descriptionFont = ContentProvider.LargeFont;

            const float bottomMargin = 20;

            Vector2 missionTextPosition =
                EntriesStartPosition +
                new Vector2(320, -bottomMargin);

            // Measured before the transition offset is applied, so the wrap width stays fixed
            // while the text slides. It runs from the text's X to the viewport's right edge, less
            // a margin equal to EntriesStartPosition.X.
            var descriptionWidth =
                ScreenManager.GraphicsDevice.Viewport.Width -
                missionTextPosition.X -
                EntriesStartPosition.X;

            // Squaring eases the slide: a TransitionPosition of 0.5 gives 0.25, a shift of 128
            // pixels.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // While the screen transitions on, the text is shifted left of its resting place; in
            // any other state it is shifted right.
            if (ScreenState == ScreenState.TransitionOn)
                missionTextPosition.X -= transitionOffset * 512;
            else
                missionTextPosition.X += transitionOffset * 512;

            var spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin();
            {
                spriteBatch.DrawStringWithOutlineAndShadow(titleFont, _focusedMission.LongName, missionTextPosition, Color.LightGray * TransitionAlpha, outlineColor: Color.Black * TransitionAlpha, layerDepth: 2);
                
                string descText = _focusedMission.Description;

                // The demo notice is appended on every draw, after a blank line.
                descText += "\n\n* This demo version of Final Days currently only contains 1 map. The full version contains many more!";

                // Drawn one title line below the long name, wrapped to descriptionWidth.
                spriteBatch.DrawStringWithOutlineAndShadow(
                    descriptionFont, descriptionFont.WrapString(descText, descriptionWidth),
                    missionTextPosition + new Vector2(0, titleFont.LineSpacing),
                    Color.Gray * TransitionAlpha, outlineColor: Color.Black * TransitionAlpha, layerDepth: 2);
            }
            spriteBatch.End();
        }
    }
}
