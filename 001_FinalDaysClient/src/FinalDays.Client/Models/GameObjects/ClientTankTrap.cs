/*
 * Client-side tank trap, built from a server create-object packet and corrected against server
 * state after each base update. It draws a shadow and two sprites at different layer depths, so
 * parts of other objects can appear between its top and bottom. It shows an outline with a drag or
 * release prompt when the local player can drag it. Kill plays a smash effect, and Dispose
 * releases any player dragging it.
 */
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Services.PhysicsCorrector;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Text;
using Color = Microsoft.Xna.Framework.Color;

namespace FinalDays.Client.Models.GameObjects
{
    class ClientTankTrap : TankTrap, IDrawableObject, ICorrectablePhysics, IOwnableObject, IShadowCaster, IHighlightable, IDraggable
    {
        public IPhysicsCorrector PhysicsCorrector { get; }

        public float ShadowWidth
        {
            // Wider than the barrels' shadow width of 1, to match the larger shadow scale used in
            // DrawShadow.
            get { return 1.375f; }
        }

        public float Height
        {
            get { return 1f; }
        }

        public FarseerPhysics.Dynamics.Fixture HighlightSensor
        {
            // Uses the body's first fixture as the highlight sensor, so the body must hold at
            // least one fixture.
            get { return Body.FixtureList[0]; }
        }

        public LocalPlayer Dragger { get; set; }

        private readonly GameWorld _gameWorld;
        private readonly StringBuilder _stringBuilder = new StringBuilder();

        public ClientTankTrap(CreateObjectSubpacket createObjectSubpacket, GameWorld gameWorld)
            : base(gameWorld.PhysicsWorld, createObjectSubpacket.PhysicsDetail.Position, createObjectSubpacket.PhysicsDetail.Rotation)
        {
            _gameWorld = gameWorld;
            Id = createObjectSubpacket.ObjectId;
            PhysicsCorrector = new StandardPhysicsCorrector(this, gameWorld.TickManager);
        }
        
        public void DrawShadow(SpriteBatch spriteBatch)
        {
            SpriteRender.Draw(spriteBatch, ContentProvider.ShadowSprite, ConvertUnits.ToDisplayUnits(Body.Position), null, 0, new Vector2(1.75f), ClientConstants.ShadowColor, SpriteEffects.None, 0);
        }

        public void BatchDraw(SpriteBatcher spriteBatcher)
        {
            Vector2 position = ConvertUnits.ToDisplayUnits(Body.Position);
            // Tints the trap blue only while the network-info option is on and the local player is
            // touching it.
            Color color = GameOptions.ShowObjectNetworkInfo && _gameWorld.LocalPlayer.IsContacting(this) ? Color.Blue : Color.White;

            // The upper and lower halves share one position and rotation, and differ only in layer
            // depth, 0.3 and 0.6.
            spriteBatcher.Add(ContentProvider.SpriteSheet["Objects/tanktrap_upper"], position, null, Body.Rotation, null, color, SpriteEffects.None, 0.3f);
            spriteBatcher.Add(ContentProvider.SpriteSheet["Objects/tanktrap_lower"], position, null, Body.Rotation, null, color, SpriteEffects.None, 0.6f);
        }

        public bool IsWithinHighlightRange(LocalPlayer owner)
        {
            return owner.CanDrag(this);
        }

        public void DrawHighlight(SpriteBatch spriteBatch, float alpha)
        {
            SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Objects/tanktrap_outline"], ConvertUnits.ToDisplayUnits(Body.Position), null, Body.Rotation, null, Color.White * alpha, SpriteEffects.None, 0);
            
            IControllerActionHandler actionHandler = _gameWorld.PlayerInputState.ActionHandler;

            // Unlike the barrels, the trap keeps one prompt for both states and only swaps the
            // verb, " Drag" or " Release", depending on whether a player holds it.
            _stringBuilder
                .Clear()
                .Append(actionHandler.GetActionOriginShortName(ActionInputType.InGameUse, true))
                .Append(Dragger == null ? " Drag" : " Release");
            
            _gameWorld.Renderer.DrawHoverText(this, _stringBuilder);
        }

        public override void Update()
        {
            base.Update();
            // Server correction is applied after the local base update.
            PhysicsCorrector.ApplyCorrection();
        }

        public override void Kill()
        {
            _gameWorld.PlayDoorSmashEffect(Body.Position);
            base.Kill();
        }

        public override void Dispose()
        {
            // Lets go of the trap before base disposal, so no player keeps holding a disposed
            // object.
            Dragger?.ReleaseObject(false, true);
            base.Dispose();
        }
    }
}
