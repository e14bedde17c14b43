/*
 * Client-side NPC built from a server create-npc subpacket; it animates a layered body of legs,
 * torso and head from how far the body moves between ticks. Update measures speed, applies the
 * remote physics correction, advances the walk or attack animation, turns the torso toward the
 * legs and steps the enrage colour transition. Enraged NPCs also emit a sound-wave splat about
 * every 0.666 seconds. A server Attack state restarts the attack animation. An Enrage event starts
 * a flicker of roughly 1.665 seconds toward red flesh and eyes, after which the colours stay
 * fixed. Kill spawns a blood effect and a random set of limb and chunk gibs, or all of them when
 * health is 250 or more.
 */
namespace FinalDays.Client.Models.GameObjects
{
    using FarseerPhysics;
    using FarseerPhysics.Dynamics;
    using FarseerPhysics.Factories;
    using FinalDays.Client.Graphics;
    using FinalDays.Client.Models.Splats;
    using FinalDays.Client.Services.Audio;
    using FinalDays.Client.Services.World;
    using FinalDays.Common;
    using FinalDays.Common.Definitions;
    using FinalDays.Common.Extensions;
    using FinalDays.Common.Helpers;
    using FinalDays.Common.Models.GameObjects;
    using FinalDays.Common.Models.Packets.Server;
    using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
    using FinalDays.Common.Services.PhysicsCorrector;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System;
    using System.Linq;

    /// <summary>
    /// Client representation of a Npc.
    /// </summary>
    internal class ClientNpc : Npc, IDrawableObject, ICorrectablePhysics, IUpdateableState, IShadowCaster, IProcessableEvents, IFlammable
    {
        private readonly GameWorld _gameWorld;
        private readonly Vector2 _scale;
        private readonly Vector2 _shadowScale;
        /// <summary>
        /// The enrage transition writes in place into entry 0 (flesh) of all three arrays and into
        /// the eye entry of the head array.
        /// </summary>
        private readonly Color[] _torsoColors;
        private readonly Color[] _legsColors;
        private readonly Color[] _headColors;
        /// <summary>
        /// Captured in the constructor as the start colours of the enrage lerp.
        /// </summary>
        private readonly Color _originalFleshColor;
        private readonly Color _originalEyeColor;

        /// <summary>
        /// Body position at the previous Update; the distance from it gives the current speed.
        /// </summary>
        private Vector2 _lastPosition;
        /// <summary>
        /// Position at which the walk frame was last advanced; the distance moved since then drives
        /// the next walk frame.
        /// </summary>
        private Vector2 _lastAnimPosition;
        private float _currentSpeed;
        /// <summary>
        /// Attack progress. The integer part indexes AttackAnimFrameIds, and each tick adds 1
        /// divided by that frame's hold count.
        /// </summary>
        private float _animFrame;
        /// <summary>
        /// Position in the 8-frame walk cycle. Frames 0 and 4 are the idle poses, so 0.5 and 4.5
        /// are their centres.
        /// </summary>
        private float _walkAnimFrame;
        private float _legRotation;
        private float _torsoRotation;

        /// <summary>
        /// The torso turn per tick is clamped between these values, which are 1° and 9° in radians.
        /// </summary>
        private const float MinLegRotationSpeed = 0.017453292f;
        private const float MaxLegRotationSpeed = 0.15707964f;
        private bool _isWalking;
        private bool _wasWalking;
        private bool _isAttacking;

        private readonly SpriteLayers[] _torsoWalkAnimFrames;
        private readonly SpriteLayers[] _torsoAttackAnimFrames;
        private readonly SpriteLayers[] _legsWalkAnimFrames;
        private readonly SpriteLayers[] _legsAttackAnimFrames;
        private readonly SpriteLayers _headSprite;
        private readonly SpriteLayers[] _headAttackAnimFrames;

        /// <summary>
        /// The first four frames make one stride (a) and the last four the other (b), and each half
        /// starts on idle.
        /// </summary>
        private static readonly string[] WalkAnimFrameIds = new string[] { "idle", "walk_a1", "walk_a2", "walk_a1", "idle", "walk_b1", "walk_b2", "walk_b1" };

        /// <summary>
        /// Each entry pairs a sprite id with the number of updates it is held: 5 + 4 + 8 + 4 = 21
        /// updates per attack.
        /// </summary>
        private static readonly Tuple<string, int>[] AttackAnimFrameIds = new Tuple<string, int>[]
        {
            new Tuple<string, int>("idle", 5),
            new Tuple<string, int>("attack1", 4),
            new Tuple<string, int>("attack2", 8),
            new Tuple<string, int>("attack1", 4)
        };

        private const float EnrageDuration = 1.665f;
        private bool _isEnraging;
        private long _enrageStartTime;

        private static readonly Color EnragedFleshColor = new Color(140, 62, 60);
        private static readonly Color EnragedEyeColor = new Color(255, 0, 0);

        private static readonly SoundEffectDetail MarkerSoundEffectDetail = new SoundEffectDetail
        (
            null,
            0,
            0,
            SoundEffectManager.EnemySoundColor,
            true,
            0.333f,
            attenuationRelativeDistance: 1,
            extraVolume: 1,
            minimumVolumeLinear0To1: 0.0f
        );

        public IPhysicsCorrector PhysicsCorrector { get; }

        public float ShadowWidth
        {
            get { return NpcDetail.Radius * 2; }
        }

        public float Height
        {
            get { return NpcDetail.Height; }
        }

        public float FireRadius
        {
            get { return NpcDetail.Radius + 0.25f; }
        }

        /// <summary>
        /// Rounds to a 0.001 step before truncating, so a sum of fifths that lands at 0.99999
        /// counts as frame 1 rather than frame 0.
        /// </summary>
        private int AnimationFrame => (int) _animFrame.RoundTo(0.001f);

        public long LastSoundAt { get; set; }

        public ClientNpc(CreateNpcSubpacket createNpcSubpacket, GameWorld gameWorld)
            : base(gameWorld.PhysicsWorld, createNpcSubpacket.PhysicsDetail.Position, createNpcSubpacket.PhysicsDetail.Rotation, createNpcSubpacket.Type)
        {
            _gameWorld = gameWorld;
            Id = createNpcSubpacket.ObjectId;
            // A remote corrector, unlike the tick-manager-based corrector of the crate.
            PhysicsCorrector = new RemotePhysicsCorrector(this);
            _lastPosition = Body.Position;
            _legRotation = _torsoRotation = Body.Rotation;
            // Starts in the middle of the first idle frame.
            _walkAnimFrame = 0.5f;
            _scale = new Vector2(NpcDetail.Scale, NpcDetail.Scale);
            float shadowScale = NpcDetail.ShadowScale;
            _shadowScale = new Vector2(shadowScale, shadowScale);
            _torsoColors = NpcDetail.GetTorsoColorsInstance();
            _legsColors = NpcDetail.GetLegsColorsInstance(_torsoColors);
            _headColors = NpcDetail.GetHeadColorsInstance(_torsoColors);
            _originalFleshColor = _torsoColors[0];
            _originalEyeColor = _headColors[NpcDetail.EyeColorIndex];

            if (createNpcSubpacket.HasTeleported)
            {
                gameWorld.PlayEnteringTeleportEffect(this);
            }

            // An NPC that spawns already enraged runs the same enrage path; Enrage only needs
            // _gameWorld and Id, and both are set above.
            if (createNpcSubpacket.HasEnraged)
            {
                Enrage();
            }

            // The sprite ids are extracted from the tuples so that the same CreateSpriteLayers
            // helper serves both animations.
            var attackAnimFrameIds = AttackAnimFrameIds.Select(t => t.Item1).ToArray();
            _torsoWalkAnimFrames = CreateSpriteLayers(NpcDetail.TorsoSpriteName, WalkAnimFrameIds);
            _torsoAttackAnimFrames = CreateSpriteLayers(NpcDetail.TorsoSpriteName, attackAnimFrameIds);
            _legsWalkAnimFrames = CreateSpriteLayers(NpcDetail.LegsSpriteName, WalkAnimFrameIds);
            _legsAttackAnimFrames = CreateSpriteLayers(NpcDetail.LegsSpriteName, attackAnimFrameIds);
            // While walking, the head has a single idle sprite; only the attack has per-frame head
            // layers.
            _headSprite = ContentProvider.SpriteSheet.FindLayersFor($"{NpcDetail.SpriteName}/{NpcDetail.HeadSpriteName}/idle");
            _headAttackAnimFrames = CreateSpriteLayers(NpcDetail.HeadSpriteName, attackAnimFrameIds);
        }

        private SpriteLayers[] CreateSpriteLayers(string prefix, string[] spriteIds)
        {
            var layers = new SpriteLayers[spriteIds.Length];
            for (int i = 0; i < spriteIds.Length; i++)
            {
                // Sprite keys take the form SpriteName/prefix/frameId.
                layers[i] = ContentProvider.SpriteSheet.FindLayersFor($"{NpcDetail.SpriteName}/{prefix}/{spriteIds[i]}");
            }
            return layers;
        }

        public void DrawShadow(SpriteBatch spriteBatch)
        {
            SpriteRender.Draw
            (
                spriteBatch,
                ContentProvider.ShadowSprite,
                ConvertUnits.ToDisplayUnits(GetMainShapePosition()),
                null,
                0,
                _shadowScale,
                ClientConstants.ShadowColor,
                SpriteEffects.None,
                0
            );
        }

        public void BatchDraw(SpriteBatcher spriteBatcher)
        {
            SpriteLayers torsoLayers, legsLayers, headLayers;
            GetSpriteLayers(out torsoLayers, out legsLayers, out headLayers);

            Vector2 position = ConvertUnits.ToDisplayUnits(Body.Position);
            Vector2 torsoOffset;
            float rotationOffset;
            GetTorsoOffsets(out torsoOffset, out rotationOffset);

            spriteBatcher.Add
            (
                headLayers,
                position,
                null,
                Body.Rotation + rotationOffset * 0.75f,
                _scale,
                _headColors,
                SpriteEffects.None,
                NpcDetail.LayerDepth
            );

            spriteBatcher.Add
            (
                torsoLayers,
                position + torsoOffset,
                null,
                _torsoRotation,
                _scale,
                _torsoColors,
                SpriteEffects.None,
                NpcDetail.LayerDepth
            );

            // Legs are drawn only when a layer exists for the current frame, at a fixed depth of
            // 0.8 instead of NpcDetail.LayerDepth.
            if (legsLayers != null)
            {
                spriteBatcher.Add
                (
                    legsLayers,
                    position,
                    null,
                    _legRotation,
                    _scale,
                    _legsColors,
                    SpriteEffects.None,
                    0.8f
                );
            }
        }

        /// <summary>
        /// Computes the torso bob and sway for walk frames. For example, a walk frame of 6.3 gives
        /// int 6, and 6 % 4 = 2, so Y = 2 and the rotation factor is 1. Frame 6 is 4 or more, so
        /// the factor becomes −1. At a speed of 2.6325 or less this becomes −5° with Y = 1;
        /// otherwise it becomes −9°. Idle frames 0 and 4 return no offset.
        /// </summary>
        private void GetTorsoOffsets(out Vector2 torsoOffset, out float rotationOffset)
        {
            torsoOffset = Vector2.Zero;
            rotationOffset = 0;
            if (_isAttacking)
            {
                return;
            }

            int intAnimFrame = (int) _walkAnimFrame % 8;
            switch (intAnimFrame % 4)
            {
                default:
                    return;
                case 1:
                case 3:
                    torsoOffset.Y = 1;
                    rotationOffset = 0.4f;
                    break;
                case 2:
                    torsoOffset.Y = 2;
                    rotationOffset = 1;
                    break;
            }

            if (intAnimFrame >= 4)
            {
                rotationOffset *= -1;
            }

            if (_currentSpeed <= 2.6325f)
            {
                rotationOffset *= MathHelper.ToRadians(5);
                --torsoOffset.Y;
            }
            else
            {
                rotationOffset *= MathHelper.ToRadians(9);
            }

            float sin, cos;
            MyMath.FastSinCos(_torsoRotation, out sin, out cos);
            // Rotates the local offset by the torso angle so the bob follows the torso's facing.
            torsoOffset = new Vector2(torsoOffset.X * cos - torsoOffset.Y * sin, torsoOffset.Y * cos + torsoOffset.X * sin);
        }

        private void GetSpriteLayers(out SpriteLayers torsoLayers, out SpriteLayers legsLayers, out SpriteLayers headLayers)
        {
            int frame;
            if (_isAttacking)
            {
                // UpdateAnimation clears _isAttacking as soon as this index reaches 4, so after an
                // Update it stays within the four attack frames.
                frame = AnimationFrame;

                torsoLayers = _torsoAttackAnimFrames[frame];
                legsLayers = _legsAttackAnimFrames[frame];
                headLayers = _headAttackAnimFrames[frame];
                return;
            }

            frame = (int) _walkAnimFrame % _torsoWalkAnimFrames.Length;
            torsoLayers = _torsoWalkAnimFrames[frame];
            legsLayers = _legsWalkAnimFrames[frame];
            headLayers = _headSprite;

        }

        public override void Update()
        {
            base.Update();
            // The distance since the previous Update is multiplied by 60 and passed to
            // GetUndampedSpeed.
            _currentSpeed = Body.GetUndampedSpeed(60 * DistanceTo(ref _lastPosition));
            // Stored before the correction, so the next tick's measured distance also includes the
            // correction's displacement.
            _lastPosition = Body.Position;

            PhysicsCorrector.ApplyCorrection();
            UpdateAnimation();
            UpdateTorsoRotation();
            UpdateEnrageTransition();

            if (HasEnraged)
            {
                // Enraged NPCs re-emit the marker sound wave once at least 0.666 seconds have
                // passed since LastSoundAt.
                if (RoughTimerHelper.GetSecondsElapsedSince(LastSoundAt) >= 0.666f)
                {
                    var soundSplat = _gameWorld.Map.SplatPool.CreateSoundWave(Body.Position, this, MarkerSoundEffectDetail, 25, true);
                    _gameWorld.Map.TopMostSplats.Add(soundSplat);
                    LastSoundAt = RoughTimerHelper.GetTimestamp();
                }
            }
        }

        private void UpdateAnimation()
        {
            if (_isAttacking)
            {
                // Advances by the current frame's share. For example, attack2 is held 8 updates,
                // so it adds 0.125 per tick.
                _animFrame += 1 / (float) AttackAnimFrameIds[AnimationFrame].Item2;
                if (AnimationFrame < AttackAnimFrameIds.Length)
                {
                    return;
                }

                // After the fourth attack frame, the walk state resets and the walk frame snaps to
                // the idle frame of the half it was in. For example, 6.2 becomes 4.5.
                _isAttacking = false;
                _isWalking = false;
                _wasWalking = false;
                _walkAnimFrame = _walkAnimFrame % 8 < 4 ? 0.5f : 4.5f;
            }

            // Uses hysteresis: walking stops below 0.06 and starts above 0.48. On stopping, the
            // distance moved since the last frame change is folded into the walk frame.
            if (_isWalking && _currentSpeed < 0.06f)
            {
                _isWalking = false;
                _walkAnimFrame = (_walkAnimFrame + DistanceTo(ref _lastAnimPosition) / NpcDetail.AnimationSpeed) % _torsoWalkAnimFrames.Length;
            }
            else if (!_isWalking && _currentSpeed > 0.48f)
            {
                _isWalking = true;
                _lastAnimPosition = Body.Position;
            }

            if (!_isWalking)
            {
                // The distance past the nearest idle centre, wrapped into the range 0 to 4.
                float diff = (_walkAnimFrame - 0.5f) % 4;
                if (diff < 0)
                {
                    diff += 4;
                }

                // Within 0.1 of an idle centre the frame snaps there. Otherwise it steps 0.1
                // toward the closer idle centre. For example, 2.0 gives a diff of 1.5 and steps
                // back toward 0.5, while 3.0 gives a diff of 2.5 and steps on toward 4.5.
                if (diff <= 0.1f || diff >= 3.9f)
                {
                    _walkAnimFrame = _walkAnimFrame % 8 < 4 ? 0.5f : 4.5f;
                    _wasWalking = false;

                    // Once idle, legs more than 45° off the body facing are turned toward it with
                    // a 45° step.
                    if (Math.Abs(MathHelper.WrapAngle(_legRotation - Body.Rotation)) >= MathHelper.ToRadians(45))
                    {
                        _legRotation = _legRotation.RotateTowards(Body.Rotation, MathHelper.ToRadians(45));
                    }
                }
                else
                {
                    _walkAnimFrame += diff < 2 ? -0.1f : 0.1f;
                }

                return;
            }

            Vector2 velocity = Body.Position - _lastAnimPosition;
            float nextAnimFrame = (_walkAnimFrame + velocity.Length() / NpcDetail.AnimationSpeed) % _torsoWalkAnimFrames.Length;
            // Nothing changes, including the anchor, until the integer frame changes, so small
            // moves accumulate. For example, with an AnimationSpeed of 0.2, moving 0.15 from frame
            // 1.6 reaches 2.35 and advances the frame.
            if ((int) _walkAnimFrame == (int) nextAnimFrame)
            {
                return;
            }

            _legRotation = MyMath.VectorToAngle(velocity);
            // Legs face the direction of motion, but when that is more than 95° from the body
            // facing they are flipped by π. This keeps them facing forward while the NPC walks
            // backwards.
            if (Math.Abs(MathHelper.WrapAngle(_legRotation - Body.Rotation)) > MathHelper.ToRadians(95))
            {
                _legRotation += MathHelper.Pi;
            }

            // On the first frame change of a walk, a positive angle of the legs relative to the
            // body moves the cycle into its second half (+4), so the stride starts on side b.
            if (!_wasWalking)
            {
                if (MathHelper.WrapAngle(_legRotation - Body.Rotation) > 0)
                {
                    nextAnimFrame += 4;
                }

                _wasWalking = true;
            }

            _walkAnimFrame = nextAnimFrame;
            _lastAnimPosition = Body.Position;
        }

        private void UpdateTorsoRotation()
        {
            float targetRadian = _legRotation;
            // The turn speed is 10% of the remaining gap, clamped to between 1° and 9°. For
            // example, a 30° gap turns 3° this tick.
            float rotatingSpeed = Math.Abs(MathHelper.WrapAngle(_torsoRotation - targetRadian)) * 0.1f;
            rotatingSpeed = MathHelper.Clamp(rotatingSpeed, MinLegRotationSpeed, MaxLegRotationSpeed);

            // While attacking, or when the torso is more than 90° from the body facing, the torso
            // heads straight for the body facing at the maximum speed.
            if (Math.Abs(MathHelper.WrapAngle(_torsoRotation - Body.Rotation)) > MathHelper.PiOver2 || _isAttacking)
            {
                targetRadian = Body.Rotation;
                rotatingSpeed = MaxLegRotationSpeed;
            }

            _torsoRotation = _torsoRotation.RotateTowards(targetRadian, rotatingSpeed);
        }

        public override void Kill()
        {
            _gameWorld.PlayBloodSplashEffect(Body.Position, NpcDetail.Radius * 2);

            var bloodColorShade = GameOptions.RedBloodColor.GetShade(0.32f);
            var gibColors = new[] { _torsoColors[0], bloodColorShade };
            // At 250 health or more every gib is spawned. Otherwise each mask is drawn from 1 to
            // 7, so at least one gib is spawned per mask.
            bool gibAllLimbs = NpcDetail.Health >= 250;
            int limbsMask = gibAllLimbs ? 7 : MyRandom.Instance.NextInclusive(1, 7);

            // Bit 1 is the head, bit 2 the arm and bit 4 the hand. The arm and hand use opposite
            // side offsets.
            if ((limbsMask & 1) != 0)
            {
                CreateGib(NpcDetail.SpriteName + "/" + NpcDetail.HeadSpriteName + "/gib_head", gibColors, MyRandom.Instance.NextUnitVector() * 0.01f);
            }

            if ((limbsMask & 2) != 0)
            {
                CreateGib(NpcDetail.SpriteName + "/Gibs/arm", gibColors, GetRandomArmGibOffset(MathHelper.PiOver2));
            }

            if ((limbsMask & 4) != 0)
            {
                CreateGib(NpcDetail.SpriteName + "/Gibs/hand", gibColors, GetRandomArmGibOffset(-MathHelper.PiOver2));
            }

            int chunksMask = gibAllLimbs ? 7 : MyRandom.Instance.NextInclusive(1, 7);
            if ((chunksMask & 1) != 0)
            {
                CreateGib(NpcDetail.SpriteName + "/Gibs/chunk1", gibColors, GetRandomGibOffset());
            }

            // Bits 1 and 2 both spawn chunk1, so up to two of that chunk can appear.
            if ((chunksMask & 2) != 0)
            {
                CreateGib(NpcDetail.SpriteName + "/Gibs/chunk1", gibColors, GetRandomGibOffset());
            }

            if ((chunksMask & 4) != 0)
            {
                CreateGib(NpcDetail.SpriteName + "/Gibs/chunk2", gibColors, GetRandomGibOffset());
            }

            // Any fire splat tied to this NPC is dropped to the ground before the base kill.
            _gameWorld.Map.FindFireSplat(this)?.DropToGround();
            base.Kill();
        }

        private void CreateGib(string spriteId, Color[] colors, Vector2 offset)
        {
            // Gibs start at the body position, angle and scale and go into the air splats list.
            var gibSplat = _gameWorld.Map.SplatPool.CreateGibSplat(Body.Position, Body.Rotation, offset, spriteId, colors, NpcDetail.Scale);
            _gameWorld.Map.AirSplats.Add(gibSplat);
        }

        private Vector2 GetRandomArmGibOffset(float angleOffset)
        {
            return GibSplat.GetRandomLimbGibOffset(angleOffset, Body.Rotation, NpcDetail.Radius);
        }

        private Vector2 GetRandomGibOffset()
        {
            return GibSplat.GetRandomGibOffset(NpcDetail.Radius);
        }

        public void UpdateState(ObjectState state)
        {
            // Only the Attack state is handled; any other state is ignored.
            if (state == ObjectState.Attack)
            {
                AnimateAttack();
            }
        }

        public void ProcessEvent(ReliableObjectEventType eventType)
        {
            // Only the Enrage event is handled; any other event is ignored.
            if (eventType == ReliableObjectEventType.Enrage)
            {
                Enrage();
            }
        }

        private void Enrage()
        {
            // Guarded by HasEnraged, so repeated events and the spawn path cannot restart the
            // transition or replay the alert.
            if (HasEnraged)
            {
                return;
            }

            HasEnraged = true;

            _isEnraging = true;
            _enrageStartTime = RoughTimerHelper.GetTimestamp();

            // The alert sound is played between SharedObjectSoundBegin and SharedObjectSoundEnd,
            // keyed by the Enrage type and this object's Id.
            _gameWorld.WorldManager.SharedObjectSoundBegin(SharedSoundType.Enrage, Id);
            _gameWorld.PlaySoundWithVisual(SoundEffectType.EnemyAlert, this);
            _gameWorld.WorldManager.SharedObjectSoundEnd();
        }

        private void UpdateEnrageTransition()
        {
            if (!_isEnraging)
            {
                return;
            }

            float secondsElapsed = (float) RoughTimerHelper.GetSecondsElapsedSince(_enrageStartTime);
            if (secondsElapsed >= EnrageDuration)
            {
                // Once the duration has passed, the final enraged colours are written once and the
                // transition stops.
                _torsoColors[0] = EnragedFleshColor;
                if (_legsColors != null)
                {
                    _legsColors[0] = _torsoColors[0];
                }
                _headColors[0] = _torsoColors[0];
                _headColors[NpcDetail.EyeColorIndex] = EnragedEyeColor;
                _isEnraging = false;
                return;
            }

            float t = secondsElapsed / EnrageDuration;
            // t runs from 0 to 1, so the flesh flicker passes through 9.25 sine periods. The eyes
            // move linearly instead: at t = 0.5 they are halfway to red.
            float sin = MyMath.FastSin(t * MathHelper.Pi * 18.5f);
            _torsoColors[0] = Color.Lerp(_originalFleshColor, EnragedFleshColor, sin);
            if (_legsColors != null)
            {
                _legsColors[0] = _torsoColors[0];
            }
            _headColors[0] = _torsoColors[0];
            _headColors[NpcDetail.EyeColorIndex] = Color.Lerp(_originalEyeColor, EnragedEyeColor, t);
        }

        private void AnimateAttack()
        {
            // Restarts from frame 0 even in the middle of an attack, and aligns the legs with the
            // body facing.
            _isAttacking = true;
            _animFrame = 0;
            _legRotation = Body.Rotation;
        }
    }
}
