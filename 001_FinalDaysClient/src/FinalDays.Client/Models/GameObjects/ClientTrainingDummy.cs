/*
 * Client copy of a training dummy, placed at the server's position and rotation and corrected by a
 * standard physics corrector after each base update. It draws a fixed-size shadow and its sprite.
 * The sprite is tinted blue when object network info is enabled and the local player is touching
 * the dummy. Highlight range comes from the local player's CanDrag, and the hover text depends on
 * whether Dragger is set. Kill plays a wood burst effect, and Dispose makes any dragger release
 * the dummy first.
 */
using FarseerPhysics;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.World;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Services.PhysicsCorrector;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Text;

namespace FinalDays.Client.Models.GameObjects
{
    internal class ClientTrainingDummy : TrainingDummy, IDrawableObject, ICorrectablePhysics, IOwnableObject, IShadowCaster, IHighlightable, IDraggable, IFlammable
    {
        private readonly GameWorld _gameWorld;

        private readonly StringBuilder _stringBuilder = new StringBuilder();

        public IPhysicsCorrector PhysicsCorrector { get; }

        public float ShadowWidth => 0.7f;

        public float Height => 1.7f;

        public float FireRadius => 0.45f;

        /// <summary>
        /// The dummy's own first body fixture is the highlight target, with no separate sensor
        /// body.
        /// </summary>
        public Fixture HighlightSensor => Body.FixtureList[0];

        /// <summary>
        /// Local player currently dragging the dummy, or null. It chooses between the drag prompt
        /// and the release text, and is released on Dispose.
        /// </summary>
        public LocalPlayer Dragger { get; set; }

        public ClientTrainingDummy(CreateObjectSubpacket createObjectSubpacket, GameWorld gameWorld)

            : base(gameWorld.PhysicsWorld, createObjectSubpacket.PhysicsDetail.Position,
                createObjectSubpacket.PhysicsDetail.Rotation)
        {
            _gameWorld = gameWorld;

            Id = createObjectSubpacket.ObjectId;

            PhysicsCorrector = new StandardPhysicsCorrector(this, gameWorld.TickManager);
        }

        public void DrawShadow(SpriteBatch spriteBatch)
        {
            // The shadow is drawn at a fixed 1.2 scale with no rotation, so it ignores the dummy's
            // facing.
            SpriteRender.Draw(spriteBatch, ContentProvider.ShadowSprite, ConvertUnits.ToDisplayUnits(Body.Position),
                null, 0, new Vector2(1.2f, 1.2f), ClientConstants.ShadowColor);
        }

        public void BatchDraw(SpriteBatcher spriteBatcher)
        {
            // Blue marks contact with the local player only while the network info option is on.
            var color = GameOptions.ShowObjectNetworkInfo && _gameWorld.LocalPlayer.IsContacting(this) ? Color.Blue : Color.White;

            spriteBatcher.Add(ContentProvider.SpriteSheet["Objects/dummy"], ConvertUnits.ToDisplayUnits(Body.Position),
                null, Body.Rotation, color: color, layerDepth: 0.4f);
        }

        public bool IsWithinHighlightRange(LocalPlayer owner) => owner.CanDrag(this);

        public void DrawHighlight(SpriteBatch spriteBatch, float alpha)
        {
            SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Objects/dummy_outline"], ConvertUnits.ToDisplayUnits(Body.Position),
                null, Body.Rotation, color: Color.White * alpha);

            if (Dragger == null)
            {
                var inputState = _gameWorld.PlayerInputState;

                // Builds "<use action name> Drag" for an undragged dummy.
                _stringBuilder.Clear().Append(inputState.ActionHandler.GetActionOriginShortName(ActionInputType.InGameUse))
                    .Append(" Drag");
                _gameWorld.Renderer.DrawHoverText(this, _stringBuilder);
            }
            else
            {
                // While dragged, the renderer shows its release text in place of the drag prompt.
                _gameWorld.Renderer.DrawDragReleaseHoverText(this);
            }
        }

        public override void Update()
        {
            base.Update();

            PhysicsCorrector.ApplyCorrection();
        }

        public override void Kill()
        {
            _gameWorld.PlayWoodsplosionEffect(Body.Position);

            base.Kill();
        }

        public override void Dispose()
        {
            // The null-conditional skips the release when nothing is dragging; the release runs
            // before base Dispose.
            Dragger?.ReleaseObject();

            base.Dispose();
        }
    }
}
