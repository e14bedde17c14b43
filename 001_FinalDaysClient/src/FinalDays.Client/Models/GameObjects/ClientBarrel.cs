/*
 * Client-side explosive barrel, built from a server create-object packet and kept in step with the
 * server by a standard physics corrector run after each base update. It draws the barrel sprite
 * and shadow, and shows an outline plus a drag or release prompt when the local player can drag
 * it. A ClientExplode event starts a fire splat. Update then grows that splat's radius from 0.25
 * to 0.85 over the ignition countdown. Kill plays an explosion effect, and Dispose releases the
 * barrel from any player still dragging it.
 */
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.Lighting;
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
    class ClientBarrel : Barrel, IDrawableObject, ICorrectablePhysics, IOwnableObject, IShadowCaster, IHighlightable, IDraggable, IProcessableEvents
    {
        public IPhysicsCorrector PhysicsCorrector { get; }

        public float ShadowWidth
        {
            get { return 1.0f; }
        }

        public float Height
        {
            get { return 1f; }
        }

        public FarseerPhysics.Dynamics.Fixture HighlightSensor
        {
            // Uses the body's first fixture as the highlight sensor, so the base body must hold at
            // least one fixture by the time this is read.
            get { return Body.FixtureList[0]; }
        }

        public LocalPlayer Dragger { get; set; }

        private readonly GameWorld _gameWorld;
        private readonly SpriteFrame _sprite;
        private readonly StringBuilder _stringBuilder = new StringBuilder();

        /// <summary>
        /// Stays null until the first ClientExplode event, and ProcessEvent checks it to tell
        /// whether the fire has already started.
        /// </summary>
        private FireSplat _fireSplat;

        private const float StartingFireRadius = 0.25f;
        private const float EndingFireRadius = 0.85f;

        /// <summary>
        /// Counts ticks down from IgnitedCountdown to zero while the fire grows, and stays at zero
        /// afterwards so the radius stops changing.
        /// </summary>
        private int _explosionCountdown;
        
        public ClientBarrel(CreateObjectSubpacket createObjectSubpacket, GameWorld gameWorld)
            : base(gameWorld.PhysicsWorld, createObjectSubpacket.PhysicsDetail.Position, createObjectSubpacket.PhysicsDetail.Rotation)
        {
            _gameWorld = gameWorld;
            Id = createObjectSubpacket.ObjectId;
            PhysicsCorrector = new StandardPhysicsCorrector(this, gameWorld.TickManager);
            _sprite = ContentProvider.SpriteSheet["Objects/barrel"];
        }

        public void DrawShadow(SpriteBatch spriteBatch)
        {
            SpriteRender.Draw(spriteBatch, ContentProvider.ShadowSprite, ConvertUnits.ToDisplayUnits(Body.Position), null, 0, new Vector2(1.5f), ClientConstants.ShadowColor, SpriteEffects.None, 0);
        }

        public void BatchDraw(SpriteBatcher spriteBatcher)
        {
            Vector2 position = ConvertUnits.ToDisplayUnits(Body.Position);
            // Tints the barrel blue only when the network-info option is on and the local player
            // is touching it, as a debug cue; otherwise it draws untinted.
            Color color = GameOptions.ShowObjectNetworkInfo && _gameWorld.LocalPlayer.IsContacting(this) ? Color.Blue : Color.White;
            spriteBatcher.Add(_sprite, position, null, Body.Rotation, null, color, SpriteEffects.None, 0.45f);
        }

        public bool IsWithinHighlightRange(LocalPlayer owner)
        {
            return owner.CanDrag(this);
        }

        public void DrawHighlight(SpriteBatch spriteBatch, float alpha)
        {
            SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Objects/barrel_outline"], ConvertUnits.ToDisplayUnits(Body.Position), null, Body.Rotation, null, Color.White * alpha, SpriteEffects.None, 0);
            
            // While a player drags the barrel, the renderer's own release text replaces the drag
            // prompt, and the early return skips building the prompt.
            if (Dragger != null)
            {
                _gameWorld.Renderer.DrawDragReleaseHoverText(this);
                return;
            }
            
            IControllerActionHandler actionHandler = _gameWorld.PlayerInputState.ActionHandler;

            // Reuses one StringBuilder for every frame, clearing it first, to build the button
            // name followed by " Drag".
            _stringBuilder
                .Clear()
                .Append(actionHandler.GetActionOriginShortName(ActionInputType.InGameUse, true))
                .Append(" Drag");
            
            _gameWorld.Renderer.DrawHoverText(this, _stringBuilder);
        }

        public override void Update()
        {
            base.Update();
            // Correction runs after base.Update, so the server-driven adjustment is applied on top
            // of this tick's local step.
            PhysicsCorrector.ApplyCorrection();

            if (_fireSplat != null && _explosionCountdown > 0)
            {
                _explosionCountdown--;

                // The fraction of the countdown already used drives a linear step between the two
                // radii. With IgnitedCountdown 60 and 30 ticks left, alpha is 0.5 and radius is
                // 0.25 + 0.6 × 0.5 = 0.55. If IgnitedCountdown is 0, the countdown starts at 0, so
                // this block never runs and the division is never reached.
                float alpha = (IgnitedCountdown - _explosionCountdown) / (float)IgnitedCountdown;
                float radius = StartingFireRadius + (EndingFireRadius - StartingFireRadius) * alpha;
                _fireSplat.UpdateRadius(radius);
            }
        }

        public override void Kill()
        {
            _gameWorld.PlayExplosionEffect(Body.Position, 1.25f);
            base.Kill();
        }

        public override void Dispose()
        {
            // Lets go of the barrel first, so no player keeps holding a disposed object.
            Dragger?.ReleaseObject(false, true);
            base.Dispose();
        }
        
        public void ProcessEvent(ReliableObjectEventType eventType)
        {
            switch (eventType)
            {
                case ReliableObjectEventType.ClientExplode:
                    // A repeated ClientExplode is ignored once a fire exists, so the splat is not
                    // created twice and the countdown is not reset. Other event types fall through
                    // the switch with no effect.
                    if (_fireSplat != null)
                        return;

                    _explosionCountdown = IgnitedCountdown;
                    _fireSplat = _gameWorld.Map.SplatPool.CreateFire(this, 0, StartingFireRadius);
                    _gameWorld.Map.AirSplats.Add(_fireSplat);
                    break;
            }
        }
    }
}
