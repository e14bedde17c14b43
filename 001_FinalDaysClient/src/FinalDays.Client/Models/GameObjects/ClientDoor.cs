/*
 * Client-side door built from a server create-door subpacket and hinged on the body of the
 * collidable wall tile at the subpacket's wall position. Each tick, Update runs the base door
 * logic and then the physics corrector. Drawing, the hover prompt and the light occluders all read
 * the door's joint. Occluder segments are cached and rebuilt only when the clamped door position
 * differs from the one they were last built for. A separate sensor body is the highlight target,
 * and Dispose removes it from the physics world before the base cleanup.
 */
using FarseerPhysics;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Services.PhysicsCorrector;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Text;

namespace FinalDays.Client.Models.GameObjects
{
    internal class ClientDoor : Door, IDrawableObject, ICorrectablePhysics, IHighlightable
    {
        private readonly GameWorld _gameWorld;

        /// <summary>
        /// Cached world-space occluder segments. The capacity of 3 matches the three segments
        /// CalculateLightOccluderSegments builds, and the list is cleared and refilled only on a
        /// rebuild.
        /// </summary>
        private readonly List<LineSegment> _lightOccluderSegments = new List<LineSegment>(3);
        /// <summary>
        /// Reused buffer for the hover prompt, cleared before each build.
        /// </summary>
        private readonly StringBuilder _stringBuilder = new StringBuilder();

        /// <summary>
        /// Door position the cached segments were built for. It starts at 0, so a door that has not
        /// moved reports no change and contributes no segments, which is also what a rebuild at 0
        /// would produce.
        /// </summary>
        private float _lightOccluderLastPosition;
        private readonly Body _sensor;
        /// <summary>
        /// One static square shape shared by every door's sensor fixture, with half extents of 0.75
        /// (1.5 by 1.5) and zero density.
        /// </summary>
        private static readonly Shape SensorShape  = new PolygonShape(PolygonTools.CreateRectangle(0.75f, 0.75f), 0);

        /// <summary>
        /// Keeps the reported position inside the joint limits. For example, with limits 0 to 1 a
        /// translation of 1.02 reads as 1.
        /// </summary>
        public float DoorPosition
            => MathHelper.Clamp(Joint.JointTranslation, Joint.LowerLimit, Joint.UpperLimit);

        /// <summary>
        /// Exact float comparison, so any movement at all forces a rebuild on the next occluder
        /// request.
        /// </summary>
        public bool HasLightOccluderChanged => DoorPosition != _lightOccluderLastPosition;

        public IPhysicsCorrector PhysicsCorrector { get; }

        public Fixture HighlightSensor => _sensor.FixtureList[0];

        /// <summary>
        /// The base call needs the tile at WallPosition to be a CollidableTile; any other tile type
        /// makes the cast throw.
        /// </summary>
        public ClientDoor(CreateDoorSubpacket subpacket, GameWorld gameWorld)

            : base(gameWorld.PhysicsWorld, ((CollidableTile)gameWorld.Map.GetTile(subpacket.WallPosition)).Body,
                subpacket.PhysicsDetail.Position, subpacket.JointAxis)
        {
            _gameWorld = gameWorld;

            Id = subpacket.ObjectId;

            PhysicsCorrector = new StandardPhysicsCorrector(this, gameWorld.TickManager);

            // The sensor sits at the wall position offset by the joint axis. As a sensor it
            // reports overlaps without pushing anything, and only against Cat5 fixtures.
            _sensor = new Body(gameWorld.PhysicsWorld, subpacket.WallPosition + subpacket.JointAxis, 0, BodyType.Dynamic, this);
            _sensor.CreateFixture(SensorShape, this);
            _sensor.IsSensor = true;
            _sensor.CollidesWith = Category.Cat5;
        }

        public void DrawShadow(SpriteBatch spriteBatch)
        {
            // Shadow overlaps other objects, so it is hard to see the door shadow
            // Just let the tile's map edge shadow suffice
        }

        public void BatchDraw(SpriteBatcher spriteBatcher)
        {
            spriteBatcher.Add(ContentProvider.SpriteSheet["Objects/door"], ConvertUnits.ToDisplayUnits(Body.Position), null, Body.Rotation, layerDepth: 0.2f);
        }

        public bool IsWithinHighlightRange(LocalPlayer owner)
        {
            // Measures from the player's second fixture, so the player body needs at least two
            // fixtures. The door is in range within 1.25 physics units of the sensor.
            return owner.Body.FixtureList[1].DistanceBetween(HighlightSensor) <= 1.25f;
        }

        public void DrawHighlight(SpriteBatch spriteBatch, float alpha)
        {
            SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Objects/door_outline"], ConvertUnits.ToDisplayUnits(Body.Position), null, Body.Rotation, color: Color.White * alpha);

            var inputState = _gameWorld.PlayerInputState;

            // Builds "<use action name> Close Door" when the motor speed is negative, and "Open"
            // otherwise, including at speed 0.
            _stringBuilder.Clear().Append(inputState.ActionHandler.GetActionOriginShortName(ActionInputType.InGameUse))
                .Append(" ").Append(Joint.MotorSpeed < 0 ? "Close" : "Open").Append(" Door");
            _gameWorld.Renderer.DrawHoverText(this, _stringBuilder);
        }

        public override void Update()
        {
            base.Update();

            PhysicsCorrector.ApplyCorrection();
        }

        public void AddLightOccluderSegmentsTo(List<LineSegment> segments)
        {
            if (HasLightOccluderChanged)
                CalculateLightOccluderSegments();

            // Appends to the caller's list without clearing it, so the caller can gather segments
            // from many objects.
            segments.AddRange(_lightOccluderSegments);
        }

        private void CalculateLightOccluderSegments()
        {
            _lightOccluderSegments.Clear();

            // Recorded before the early return, so a closed door is not recomputed on every
            // request.
            _lightOccluderLastPosition = DoorPosition;

            // Door will interrupt light when opened
            if (_lightOccluderLastPosition <= 0) return;

            // Rectangles defining the possible gap formed when the door opens. Define 3 rectangles instead of 1 to create smaller gaps so that we can approximate light that travels as a cone shape
            var lastDoorYPosition = -0.5f + _lightOccluderLastPosition;
            // Local-space vertex pairs: the top edge at y = -0.5 and two side edges running down
            // to the door's current depth. For example, position 0.4 gives lastDoorYPosition -0.1.
            var vertices = new[]
            {
                new Vector2(-0.3f, -0.5f), new Vector2(0.3f, -0.5f),
                new Vector2(-0.3f, -0.5f), new Vector2(-0.3f, lastDoorYPosition),
                new Vector2(0.3f, -0.5f), new Vector2(0.3f, lastDoorYPosition),
            };

            // Transform to world space
            Body.GetTransform(out Transform transform);
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = MathUtils.Mul(ref transform, vertices[i]);

            // Each consecutive pair of vertices forms one segment, giving three in total.
            for (var i = 0; i < vertices.Length; i += 2)
                _lightOccluderSegments.Add(new LineSegment(vertices[i], vertices[i + 1]));
        }

        public override void Interact(GameObject interacter)
        {
            // Only plays the door sound; the base Interact is not called here.
            _gameWorld.SoundEffectManager.Play(SoundEffectType.Door);
        }

        public override void Kill()
        {
            // The smash effect uses the body position before base Kill runs.
            _gameWorld.PlayDoorSmashEffect(Body.Position);

            base.Kill();
        }

        public override void Dispose()
        {
            PhysicsWorld.RemoveBody(_sensor);

            base.Dispose();
        }
    }
}
