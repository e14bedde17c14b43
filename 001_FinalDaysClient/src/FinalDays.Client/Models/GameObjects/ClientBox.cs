/*
 * Client-side crate built from a server create-box subpacket; it picks its sprite by box type and
 * draws itself each frame. Each Update runs the base update and then the standard physics
 * corrector, which is bound to the world's tick manager. When highlighted it draws an outline and
 * hover prompts: a release prompt while dragged, otherwise an optional drag prompt plus a smash
 * prompt. Kill plays the world's woodsplosion effect before the base teardown, and Dispose
 * releases any player still dragging it.
 */
namespace FinalDays.Client.Models.GameObjects
{
    using FarseerPhysics;
    using FarseerPhysics.Dynamics;
    using FarseerPhysics.Factories;
    using FinalDays.Client.Graphics;
    using FinalDays.Client.Services.Input;
    using FinalDays.Client.Services.World;
    using FinalDays.Common;
    using FinalDays.Common.Extensions;
    using FinalDays.Common.Helpers;
    using FinalDays.Common.Models.GameObjects;
    using FinalDays.Common.Models.Packets.Client;
    using FinalDays.Common.Models.Packets.Server;
    using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
    using FinalDays.Common.Services.PhysicsCorrector;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Box = FinalDays.Common.Models.GameObjects.Box;

    /// <summary>
    /// Client representation of a Box.
    /// </summary>
    internal class ClientBox : Box, IDrawableObject, ICorrectablePhysics, IOwnableObject, IHighlightable, IShadowCaster, IDraggable, IFlammable
    {
        private readonly GameWorld _gameWorld;
        /// <summary>
        /// Reused by DrawHighlight so building hover text does not allocate a new builder each
        /// frame; it is cleared before every use.
        /// </summary>
        private readonly System.Text.StringBuilder _stringBuilder = new System.Text.StringBuilder();
        private readonly SpriteFrame _sprite;
        public IPhysicsCorrector PhysicsCorrector { get; }

        public float ShadowWidth
        {
            get { return 1.1f; }
        }

        public float Height
        {
            get { return 0.75f; }
        }

        public float FireRadius
        {
            get { return 0.6f; }
        }

        public Fixture HighlightSensor
        {
            // The highlight sensor is the body's first fixture; IsWithinHighlightRange tests it
            // against a fixture of the player.
            get { return Body.FixtureList[0]; }
        }

        public LocalPlayer Dragger { get; set; }

        public ClientBox(CreateBoxSubpacket subpacket, GameWorld gameWorld)
            : base(gameWorld.PhysicsWorld, subpacket.PhysicsDetail.Position, subpacket.PhysicsDetail.Rotation, subpacket.BoxType)
        {
            _gameWorld = gameWorld;
            Id = subpacket.ObjectId;
            PhysicsCorrector = new StandardPhysicsCorrector(this, gameWorld.TickManager);

            // Only MediumCrate gets the medium crate sprite; every other box type falls back to
            // the wooden crate sprite.
            string type = BoxType == FinalDays.Common.Models.GameObjects.BoxType.MediumCrate ? "med_crate" : "woodencrate";
            _sprite = ContentProvider.SpriteSheet[$"Objects/{type}"];
        }

        public void DrawShadow(SpriteBatch spriteBatch)
        {
        }

        public void BatchDraw(SpriteBatcher spriteBatcher)
        {
            // The tint is blue only when the ShowObjectNetworkInfo option is on and the local
            // player is contacting this box; in every other case it is white.
            var color = GameOptions.ShowObjectNetworkInfo && _gameWorld.LocalPlayer.IsContacting(this)
                ? Color.Blue
                : Color.White;

            spriteBatcher.Add
            (
                _sprite,
                ConvertUnits.ToDisplayUnits(Body.Position),
                null,
                Body.Rotation,
                null,
                color,
                SpriteEffects.None,
                0.6f
            );
        }

        public bool IsWithinHighlightRange(LocalPlayer owner)
        {
            // Uses the player's third fixture (index 2), not its main body shape, to decide
            // whether the box can be highlighted.
            return owner.Body.FixtureList[2].IsTouching(HighlightSensor);
        }

        public void DrawHighlight(SpriteBatch spriteBatch, float alpha)
        {
            // The outline is always the wooden crate outline, whatever the box type.
            SpriteRender.Draw
            (
                spriteBatch,
                ContentProvider.SpriteSheet["Objects/woodencrate_outline"],
                ConvertUnits.ToDisplayUnits(Body.Position),
                null,
                Body.Rotation,
                null,
                Color.White * alpha,
                SpriteEffects.None,
                0
            );

            if (Dragger != null)
            {
                _gameWorld.Renderer.DrawDragReleaseHoverText(this);
            }
            else
            {
                var inputState = _gameWorld.PlayerInputState;
                var handler = inputState.ActionHandler;

                _stringBuilder.Clear();
                // When dragging is possible, the drag line is drawn as its own hover text, and the
                // builder is then restarted with a newline so the smash prompt is drawn on the
                // following line.
                if (_gameWorld.LocalPlayer.CanDrag(this))
                {
                    _stringBuilder.Append(handler.GetActionOriginShortName(ActionInputType.InGameUse, true)).Append(" Drag\n");
                    _gameWorld.Renderer.DrawHoverText(this, _stringBuilder);
                    _stringBuilder.Clear().Append("\n");
                }

                _stringBuilder.Append(handler.GetActionOriginShortName(ActionInputType.InGameMelee, true)).Append(" Smash Crate");
                _gameWorld.Renderer.DrawHoverText(this, _stringBuilder);
            }
        }

        public override void Update()
        {
            base.Update();
            // Runs on every tick after the base update.
            PhysicsCorrector.ApplyCorrection();
        }

        public override void Kill()
        {
            // The effect position is read from the body before base.Kill runs.
            _gameWorld.PlayWoodsplosionEffect(Body.Position);
            base.Kill();
        }

        public override void Dispose()
        {
            // Any player still dragging this box is told to release it before base disposal; when
            // there is no dragger nothing is called.
            Dragger?.ReleaseObject(false, true);
            base.Dispose();
        }
    }
}
