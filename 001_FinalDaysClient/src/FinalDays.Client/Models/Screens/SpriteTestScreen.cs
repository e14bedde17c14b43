/*
 * Draws a fixed test scene on a magenta background: a zombie NPC in its "attack2" frame and the
 * player in the idle pistol pose with a muzzle flare. Each body part is drawn as sprite layers,
 * with one tint per layer taken from a colour array. The NPC's arrays come from its NpcDetail and
 * are built once in the constructor. Each figure uses its own SpriteBatch Begin/End pair, and
 * Escape leaves through a loading screen to the main menu.
 */
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Services.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Models.Screens
{
    internal class SpriteTestScreen : GameScreen
    {
        private static readonly Color SuitColor1 = new Color(47, 52, 67);
        private static readonly Color SuitColor2 = new Color(30, 42, 64);
        private static readonly Color GunColor = new Color(109, 109, 106);
        private static readonly Color EyeColor = new Color(91, 244, 24);

        /// <summary>
        /// Per-layer tints for the player's legs and helmet, in layer order.
        /// </summary>
        private static readonly Color[] LegColors = { SuitColor1, SuitColor2 };
        private static readonly Color[] HeadColors = { SuitColor1, EyeColor };

        private readonly NpcDetail _npcDetail;
        private readonly Color[] _npcTorsoColors;
        private readonly Color[] _npcLegsColors;
        private readonly Color[] _npcHeadColors;

        /// <summary>
        /// Per-layer torso tints; index 0 is overwritten with Player.Colors[0] in the constructor.
        /// </summary>
        private readonly Color[] _torsoColors = {
            SuitColor2,
            SuitColor1,
            SuitColor2,
            GunColor,
        };

        public SpriteTestScreen()
        {
            _npcDetail = NpcDetails.Get(NpcType.Zombie);
            // Torso colours are fetched first because the legs and head instances are derived from
            // them.
            _npcTorsoColors = _npcDetail.GetTorsoColorsInstance();
            _npcLegsColors = _npcDetail.GetLegsColorsInstance(_npcTorsoColors);
            _npcHeadColors = _npcDetail.GetHeadColorsInstance(_npcTorsoColors);
            _torsoColors[0] = Player.Colors[0];
        }

        public override void HandleInput(MenuInputState input)
        {
            bool escapePressed = InputHandler.WasKeyPressed(Keys.Escape);
            if (escapePressed)
            {
                // Replaces this screen with a background screen and the main menu, loaded through
                // LoadingScreen.
                LoadingScreen.Load(ScreenManager, false, null, new BackgroundScreen(), new MainMenuScreen());
            }
        }

        public override void Draw(GameTime gameTime)
        {
            // Clears the frame before both figures are drawn on top.
            ScreenManager.GraphicsDevice.Clear(Color.Magenta);

            DrawNpc();
            DrawPlayer();
        }

        private void DrawNpc()
        {
            var position = new Vector2(100.5f, 100.5f);
            float rotation = 0;

            string frameName = "attack2";

            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin();

            // Legs
            SpriteLayers layers = GetLayersFor(_npcDetail.LegsSpriteName, frameName);
            // Only the legs lookup is checked for null; the torso and head layers are passed to
            // SpriteRender as returned.
            if (layers != null)
            {
                SpriteRender.Draw(spriteBatch, layers, position, null, rotation, null, _npcLegsColors);
            }

            // Torso
            SpriteRender.Draw(spriteBatch, GetLayersFor(_npcDetail.TorsoSpriteName, frameName), position, null, rotation, null, _npcTorsoColors);

            // Head
            SpriteRender.Draw(spriteBatch, GetLayersFor(_npcDetail.HeadSpriteName, frameName), position, null, rotation, null, _npcHeadColors);

            spriteBatch.End();
        }

        private SpriteLayers GetLayersFor(string prefix, string frame = "idle")
        {
            // Builds "<SpriteName>/<prefix>/<frame>", so DrawNpc looks up each NPC part under its
            // "attack2" frame.
            return ContentProvider.SpriteSheet.FindLayersFor($"{_npcDetail.SpriteName}/{prefix}/{frame}");
        }

        private void DrawPlayer()
        {
            var position = new Vector2(200.5f, 100.5f);
            float rotation = 0;

            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin();

            // Legs
            SpriteLayers layers = GetPlayerLayersFor("Legs");
            SpriteRender.Draw(spriteBatch, layers, position, null, rotation, null, LegColors);

            // Torso
            SpriteRender.Draw(spriteBatch, GetPlayerLayersFor("Torso_Pistol"), position, null, rotation, null, _torsoColors);

            // Head
            SpriteRender.Draw(spriteBatch, GetPlayerLayersFor("Torso_Pistol", "helmet"), position, null, rotation, null, HeadColors);

            // Muzzle Flare
            SpriteFrame flareFrame = ContentProvider.SpriteSheet["Splats/MuzzleFlare/bigflare1"];
            SpriteFrame idleFrame = ContentProvider.SpriteSheet["Player/Torso_Pistol/idle#0"];
            // Origin x is the flare's centre; origin y is the flare's full height plus the y
            // centre of the pistol torso's first idle frame, so the flare is offset from the
            // shared position by that torso distance.
            var origin = new Vector2(flareFrame.Centre.X, flareFrame.Size.Y + idleFrame.Centre.Y);
            SpriteRender.Draw(spriteBatch, flareFrame, position, origin, rotation, null, new Color(255, 252, 191));

            spriteBatch.End();
        }

        private SpriteLayers GetPlayerLayersFor(string prefix, string frame = "idle")
        {
            // Builds "Player/<prefix>/<frame>", e.g. GetPlayerLayersFor("Legs") looks up
            // "Player/Legs/idle".
            return ContentProvider.SpriteSheet.FindLayersFor($"Player/{prefix}/{frame}");
        }
    }
}
