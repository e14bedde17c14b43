namespace FinalDays.Client.Models.GameObjects
{
    using System;
    using System.Linq;
    using System.Text;

    using FarseerPhysics;
    using FarseerPhysics.Dynamics;

    using FinalDays.Client.Graphics;
    using FinalDays.Client.Models.Splats;
    using FinalDays.Client.Services.Lighting;
    using FinalDays.Client.Services.World;
    using FinalDays.Common;
    using FinalDays.Common.Definitions;
    using FinalDays.Common.Extensions;
    using FinalDays.Common.Helpers;
    using FinalDays.Common.Models.GameObjects;
    using FinalDays.Common.Models.Packets.Server;
    using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
    using FinalDays.Common.Models.Perks;
    using FinalDays.Common.Models.Weapons;
    using FinalDays.Common.Services.Logging;
    using FinalDays.Common.Services.PhysicsCorrector;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// An abstraction of a player on the client.
    /// </summary>
    internal class ClientPlayer : Player, IDrawableObject, ICorrectablePhysics, IUpdateableState, IShadowCaster, IProcessableEvents, IFlammable, IDebugDraw
    {
        /// <summary>
        /// Distance in sim units the body must travel to advance one leg frame (11 display units).
        /// </summary>
        private static readonly float LegAnimationSpeed = ConvertUnits.ToSimUnits(11);

        /// <summary>
        /// Eight leg frames. The "idle" entries at 0 and 4 are rest positions, and the second half
        /// mirrors the first with the other leg.
        /// </summary>
        private static readonly string[] WalkAnimFrames =
        {
            "idle", "walk_a1", "walk_a2", "walk_a1", "idle", "walk_b1", "walk_b2", "walk_b1"
        };

        /// <summary>
        /// Row 0 is a lead-in played before any stage, and rows 1 to 4 are reload stages 1 to 4.
        /// Each tuple is a torso frame name and how many updates it is shown, so row 1 lasts 13 + 6
        /// + 6 = 25 updates.
        /// </summary>
        private static readonly Tuple<string, int>[][] ReloadAnimFrames =
        {
            new[] { new Tuple<string, int>("release1", 5), new Tuple<string, int>("reload1", 4) },
            new[] { new Tuple<string, int>("reload2", 13), new Tuple<string, int>("release2", 6), new Tuple<string, int>("reload1", 6) },
            new[] { new Tuple<string, int>("release2", 6), new Tuple<string, int>("reload2", 7), new Tuple<string, int>("reload2", 12) },
            new[] { new Tuple<string, int>("reload2", 25) },
            new[] { new Tuple<string, int>("release2", 5), new Tuple<string, int>("reload2", 5), new Tuple<string, int>("reload1", 10), new Tuple<string, int>("reload2", 5) }
        };

        private static readonly Tuple<string, int>[] PushAnimFrames =
        {
            new Tuple<string, int>("release1", 4),
            new Tuple<string, int>("release2", 3),
            new Tuple<string, int>("push1", 4),
            new Tuple<string, int>("push2", 8),
            new Tuple<string, int>("push1", 4)
        };

        private static readonly Tuple<string, int>[] SwitchAnimFrames =
        {
            new Tuple<string, int>("release1", 5),
            new Tuple<string, int>("reload1", 4),
            new Tuple<string, int>("reload2", 4)
        };

        private static readonly Tuple<string, int>[] LeftThrowAnimFrames =
        {
            new Tuple<string, int>("release1", 4),
            new Tuple<string, int>("throw_l1", 3),
            new Tuple<string, int>("release1", 4),
            new Tuple<string, int>("throw_l2", 8),
            new Tuple<string, int>("release1", 4)
        };

        private static readonly Tuple<string, int>[] RightThrowAnimFrames =
        {
            new Tuple<string, int>("throw_r0", 4),
            new Tuple<string, int>("throw_r1", 3),
            new Tuple<string, int>("throw_r0", 4),
            new Tuple<string, int>("throw_r2", 8),
            new Tuple<string, int>("throw_r0", 4)
        };

        private static readonly Tuple<string, int>[] FireAnimFrames = {
            new Tuple<string, int>("fire1", 2),
            new Tuple<string, int>("fire2", 1),
            new Tuple<string, int>("fire3", 1),
            new Tuple<string, int>("fire4", 1),
            new Tuple<string, int>("fire5", 1)
        };

        private static readonly Tuple<string, int>[] BigFireAnimFrames = {
            new Tuple<string, int>("fire1", 2),
            new Tuple<string, int>("fire3", 4),
            new Tuple<string, int>("fire4", 2),
            new Tuple<string, int>("fire5", 1)
        };

        private static readonly Color SuitColor1 = new Color(47, 52, 67);
        private static readonly Color SuitColor2 = new Color(30, 42, 64);
        private static readonly Color GunColor = new Color(109, 109, 106);
        private static readonly Color EyeColor = new Color(91, 244, 24);

        private static readonly Color[] LegColors = { SuitColor1, SuitColor2 };
        private static readonly Color[] HeadColors = { SuitColor1, EyeColor };

        private readonly StringBuilder _stringBuilder = new StringBuilder();

        private readonly GameWorld _gameWorld;

        private bool _isDragging;

        private Vector2 _lastPosition;
        private Vector2 _lastLegAnimPosition;
        private float _currentSpeed;

        private float _legAnimFrame;
        private float _legRotation;
        private bool _isWalking;
        private bool _wasWalking;

        private float _torsoAnimFrame;
        private float _torsoRotationOffset;
        private float _torsoRotationAmplitude;

        private AnimationType _animationType;
        private float _animationFrame;
        private int _animationSound;
        private Tuple<string, int>[] _animFrames;

        private string[] _flareFrames = BulletTrail.SmallFlareFrames;
        private Vector2 _flareOrigin;

        private float _invincibleFor;

        private bool _hasReloadStarted;

        protected const float ReloadDuration = 1.8f;
        protected const int TotalReloadStates = 4;

        private const int ReloadSound1Frame = 0;
        private const int ReloadSound2Frame = 2;
        private const int ReloadSound4Frame = 2;

        private readonly Color[] _torsoColors =
        {
            SuitColor2,
            SuitColor1,
            SuitColor2,
            GunColor
        };

        private DateTime _chatMessageTime;

        /// <summary>
        /// Gets the physics corrector.
        /// </summary>
        public IPhysicsCorrector PhysicsCorrector { get; protected set; }

        /// <summary>
        /// Gets the width of the shadow.
        /// </summary>
        public float ShadowWidth => 1f;

        /// <summary>
        /// Gets the height of the player for lighting. (height from feet to eyes)
        /// </summary>
        public float Height => 1.7f;

        /// <summary>
        /// Gets the radius of the flame produced when the player is set alight.
        /// </summary>
        public float FireRadius => 0.6f;

        /// <summary>
        /// Gets a value indicating whether this instance is dragging an object.
        /// </summary>
        public override bool IsDragging => _isDragging;

        /// <summary>
        /// Gets or sets the name of the player.
        /// </summary>
        public override string Name
        {
            get
            {
                return base.Name;
            }

            set
            {
                // Add glyphs beforehand, as dynamic fonts probably do perform a long running
                // operation to load the glyphs into the texture when hitting this line on MT platforms.
                // This operation should only take place once when another player joins the game.
                ContentProvider.MediumDynamicFont.AddGlyphsIfMissing(value);
                ContentProvider.SmallDynamicFont.AddGlyphsIfMissing(value);

                base.Name = value;
            }
        }

        /// <summary>
        /// Gets the rotation of the torso relative to the body.
        /// </summary>
        public float TorsoRotation => Body.Rotation + _torsoRotationOffset;

        /// <summary>
        /// Rounded to a thousandth before truncating so that adding 1/n steps reaches the next
        /// whole frame. For a 3-update frame, three additions of 1/3 can land just under 1.0 in
        /// float and would otherwise stay on frame 0 for an extra update.
        /// </summary>
        private int AnimationFrame => (int)MyMath.RoundTo(_animationFrame, 0.001f);

        /// <summary>
        /// Gets a value indicating whether this instance is invincible.
        /// </summary>
        public bool IsInvincible => _invincibleFor > 0f;

        /// <summary>
        /// Gets the reload state.
        /// </summary>
        protected int ReloadState { get; private set; }

        /// <summary>
        /// Gets the colour of the bullet trail left behind when this player fires.
        /// </summary>
        protected virtual Color TrailColor => new Color(255, 252, 191);

        /// <summary>
        /// Gets the chat message this player was last said to have said.
        /// </summary>
        public string ChatMessage { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the chat message should still be displayed.
        /// </summary>
        public bool IsChatMessageActive => (DateTime.UtcNow - _chatMessageTime).TotalSeconds < 4;

        /// <summary>
        /// Gets the name of this player and their class abbreviation, if applicable.
        /// </summary>
        public string NameWithClass
        {
            get
            {
                // The abbreviation is appended in brackets only when the perk has one.
                return !string.IsNullOrEmpty(PerkDetail.Abbreviation) ? $"{Name} [{PerkDetail.Abbreviation}]" : Name;
            }
        }

        /// <summary>
        /// Gets this player's sanitized name for debugging.
        /// </summary>
        protected virtual string SanitizedName => $"Player #{Id}";

        /// <summary>
        /// Gets or sets the total number of clips this player has in reserve.
        /// </summary>
        public virtual int TotalAmmoClips { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientPlayer"/> class.
        /// </summary>
        /// <param name="createPlayerSubpacket">A packet containing player details.</param>
        /// <param name="gameWorld">The game world.</param>
        public ClientPlayer(CreatePlayerSubpacket createPlayerSubpacket, GameWorld gameWorld)
            : this(createPlayerSubpacket.ObjectId, gameWorld, createPlayerSubpacket.PhysicsDetail.Position, createPlayerSubpacket.PhysicsDetail.Rotation, createPlayerSubpacket.PerkType)
        {
            // Filtered before assignment, so the Name setter loads glyphs for the filtered text.
            Name = MiscHelper.FilterPlayerName(createPlayerSubpacket.Name);
            ColorIndex = createPlayerSubpacket.ColorIndex;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientPlayer"/> class.
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <param name="gameWorld">The game world in which the object exists.</param>
        /// <param name="position">The position.</param>
        /// <param name="rotation">The rotation.</param>
        /// <param name="perkType">The perk type.</param>
        protected ClientPlayer(int id, GameWorld gameWorld, Vector2 position, float rotation, PerkType perkType)
            : base(gameWorld.PhysicsWorld, position, rotation, perkType)
        {
            _gameWorld = gameWorld;

            Id = id;

            // Id is assigned just above because this instance is passed to IsLocalPlayer.
            if (gameWorld.WorldManager.IsLocalPlayer(this))
            {
                PhysicsCorrector = new LocalPlayerPhysicsCorrector(this, gameWorld.TickManager);
            }
            else
            {
                PhysicsCorrector = new RemotePhysicsCorrector(this);
            }

            _lastPosition = Body.Position;
            // 0.5 is a rest phase, so a new player starts standing with legs settled.
            _legAnimFrame = 0.5f;
        }

        /// <summary>
        /// Draws the player's shadow.
        /// </summary>
        /// <param name="spriteBatch">The spritebatch on which to draw the object.</param>
        public void DrawShadow(SpriteBatch spriteBatch)
        {
            SpriteRender.Draw(spriteBatch, ContentProvider.ShadowSprite, ConvertUnits.ToDisplayUnits(this.GetMainShapePosition()), null, 0, new Vector2(1.625f, 1.625f), ClientConstants.ShadowColor, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Draws the player.
        /// </summary>
        /// <param name="spriteBatcher">The spritebatch on which to draw the object.</param>
        public virtual void BatchDraw(SpriteBatcher spriteBatcher)
        {
            if (_invincibleFor > 0)
            {
                // Blinks while invincible, hidden for half of each cycle: a cycle of 4 updates
                // while more than 2 s remain, then of 12. After a spawn's 5 s this gives 3 s of
                // fast blinking followed by 2 s of slow.
                var threshold = _invincibleFor > 2 ? 4 : 12;
                if (_gameWorld.UpdateCounter % threshold >= (threshold / 2))
                {
                    return;
                }
            }

            // The followed player is drawn at the camera's own copy of the position, so the sprite
            // and the view stay in step.
            var position = ReferenceEquals(_gameWorld.Camera.FollowPlayer, this) ? _gameWorld.Camera.PlayerPosition : ConvertUnits.ToDisplayUnits(Body.Position);

            DrawLegs(spriteBatcher, position);
            DrawTorso(spriteBatcher, position, Body.Rotation);
        }

        private void DrawLegs(SpriteBatcher spriteBatcher, Vector2 position)
        {
            _stringBuilder.Clear().Append("Player/Legs/").Append(WalkAnimFrames[(int)_legAnimFrame % WalkAnimFrames.Length]);
            spriteBatcher.Add(ContentProvider.SpriteSheet, _stringBuilder.ToString(), position, null, _legRotation, null, LegColors, SpriteEffects.None, 0.8f);
        }

        private void DrawTorso(SpriteBatcher spriteBatcher, Vector2 position, float rotation)
        {
            Vector2 torsoOffset;
            Vector2 headOffset;
            GetTorsoOffsets(out torsoOffset, out headOffset);

            var torsoPosition = position + torsoOffset;
            var torsoRotation = rotation + _torsoRotationOffset;

            // The helmet turns with three quarters of the torso sway, so the head lags the
            // shoulders.
            spriteBatcher.Add(ContentProvider.SpriteSheet, "Player/Torso_Pistol/helmet", position + headOffset, null, rotation + (_torsoRotationOffset * 0.75f), null, HeadColors, SpriteEffects.None, 0.5f);

            // The first slot is refreshed with the player's colour on every draw. Kill reads it
            // for gib colours, so a player killed before its first draw leaves SuitColor2 gibs.
            _torsoColors[0] = Color;
            spriteBatcher.Add(ContentProvider.SpriteSheet, GetTorsoAnimationFrame(), torsoPosition, null, torsoRotation, null, _torsoColors, SpriteEffects.None, 0.5f);

            // The flare sequence can be shorter than the fire animation; past its end only the
            // torso is drawn.
            if (_animationType == AnimationType.Firing && AnimationFrame < _flareFrames.Length)
            {
                spriteBatcher.Add(ContentProvider.SpriteSheet[_flareFrames[AnimationFrame]], torsoPosition, _flareOrigin, torsoRotation, null, TrailColor, SpriteEffects.None, 0.5f);
            }
        }

        private void SetTorsoRotationOffset()
        {
            _torsoRotationOffset = 0f;

            // Dragging with no other animation holds the torso still and drops the amplitude at
            // once rather than easing it out.
            if (_animationType == AnimationType.Default && IsDragging)
            {
                _torsoRotationAmplitude = 0f;
                return;
            }

            float targetAmplitude;

            // Sway grows with speed: none below 3, 5° below run speed, 7° within 0.375 of it, and
            // 9° above that.
            if (_currentSpeed < 3)
            {
                targetAmplitude = 0f;
            }
            else if (_currentSpeed < RunSpeed - 0.375f)
            {
                targetAmplitude = MathHelper.ToRadians(5);
            }
            else if (_currentSpeed < RunSpeed + 0.375f)
            {
                targetAmplitude = MathHelper.ToRadians(7);
            }
            else
            {
                targetAmplitude = MathHelper.ToRadians(9);
            }

            // Eases 10% toward the target each update instead of jumping when speed crosses a
            // tier.
            _torsoRotationAmplitude = MyMath.Lerp(_torsoRotationAmplitude, targetAmplitude, 0.1f, 0.001f);

            if (_torsoRotationAmplitude <= 0)
            {
                return;
            }

            // multiplierA is a triangle wave of period 8 between -1 and 1. At frame 0 it is 0.5 *
            // |5.5 - 4| - 1 = -0.25. multiplierB is the phase within each four-frame step.
            var multiplierA = 0.5f * Math.Abs((_torsoAnimFrame + 5.5f) % 8f - 4) - 1;
            var multiplierB = _torsoAnimFrame % 4;

            // In the middle of each step the sway follows a cosine curve carrying the sign of
            // multiplierA. Elsewhere it is a straight 0.8 share of the triangle wave.
            if (multiplierB > 1.5 && multiplierB < 3.5)
            {
                var f = MyMath.FastCos(_torsoAnimFrame * MathHelper.PiOver2 - 3 * MathHelper.PiOver4);
                // The base f * 0.5 + 0.5 stays within 0..1, so the power never sees a negative
                // base.
                _torsoRotationOffset = Math.Sign(multiplierA) * MathF.Pow(f * 0.5f + 0.5f, 1.32193f);
            }
            else
            {
                _torsoRotationOffset = 0.8f * multiplierA;
            }

            // The amplitude is in radians, so the offset is an angle added to Body.Rotation.
            _torsoRotationOffset *= _torsoRotationAmplitude;
        }

        private void GetTorsoOffsets(out Vector2 torsoOffset, out Vector2 headOffset)
        {
            torsoOffset = Vector2.Zero;
            headOffset = Vector2.Zero;

            if (_animationType == AnimationType.Default && IsDragging)
            {
                return;
            }

            // The torso bobs with the step: 1 unit on odd frames, 2 (head 1) mid-step, and none on
            // frames 0 and 4. Those return before the speed adjustment, so the rest pose is never
            // shifted.
            switch ((int)_legAnimFrame % 4)
            {
                case 1:
                case 3:
                    torsoOffset.Y = 1;
                    break;
                case 2:
                    torsoOffset.Y = 2;
                    headOffset.Y = 1;
                    break;
                default:
                    return;
            }

            // Slow movement flattens the bob by one unit and keeps the head still. Moving faster
            // than run speed deepens it by one.
            if (_currentSpeed < 3)
            {
                --torsoOffset.Y;
                headOffset.Y = 0;
            }
            else if (_currentSpeed >= RunSpeed + 0.375f)
            {
                ++torsoOffset.Y;
            }

            float sin, cos;
            MyMath.FastSinCos(Body.Rotation, out sin, out cos);

            // Rotates the local offsets by the body rotation, so the bob runs along the body's own
            // Y axis rather than screen down.
            torsoOffset = new Vector2(torsoOffset.X * cos - torsoOffset.Y * sin, torsoOffset.Y * cos + torsoOffset.X * sin);
            headOffset = new Vector2(headOffset.X * cos - headOffset.Y * sin, headOffset.Y * cos + headOffset.X * sin);
        }

        private string GetTorsoAnimationFrame()
        {
            if (_animationType == AnimationType.Default)
            {
                return IsDragging ? "Player/Torso_Pistol/release1" : "Player/Torso_Pistol/idle";
            }

            // The index stays in range because UpdateTorsoAnimation resets once AnimationFrame
            // passes the last entry.
            _stringBuilder.Clear().Append("Player/Torso_Pistol/").Append(_animFrames[AnimationFrame].Item1);

            return _stringBuilder.ToString();
        }

        /// <summary>
        /// Draws the debug.
        /// </summary>
        /// <param name="spriteBatch">The sprite batch.</param>
        public virtual void DrawDebug(SpriteBatch spriteBatch)
        {
            spriteBatch.DrawString(ContentProvider.SmallFontWithOutline, $"spd={_currentSpeed}\nvel={Body.LinearVelocity.Length()}", ConvertUnits.ToDisplayUnits(Body.Position), Color.Yellow);
        }

        /// <summary>
        /// Updates the player.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // Distance moved since the last update, times 60, gives speed per second.
            // _lastPosition is refreshed right after so the next update measures from here.
            _currentSpeed = Body.GetUndampedSpeed(DistanceTo(ref _lastPosition) * 60);
            _lastPosition = Body.Position;

            // Timers are paused when the game is paused, because networking
            // is buggered and you can spawn too quickly as a result.
            if (!_gameWorld.IsPaused)
            {
                CanSpawnIn = Math.Max(CanSpawnIn - ClientConstants.DeltaTime, 0);
            }

            // Correction runs before the animations, which read Body.Position. The torso offset is
            // computed last because it uses _torsoAnimFrame and _animationType as set just above.
            PhysicsCorrector.ApplyCorrection();
            UpdateLegAnimation();
            UpdateTorsoAnimation();
            SetTorsoRotationOffset();

            if (_invincibleFor > 0 && !_gameWorld.IsPaused)
            {
                // Clamped at 0, so IsInvincible turns false exactly when the time runs out.
                _invincibleFor = Math.Max(_invincibleFor - ClientConstants.DeltaTime, 0);
            }
        }

        private void UpdateLegAnimation()
        {
            // Handle transition from running to standing by finishing current leg animation
            if (_isWalking && _currentSpeed < 1 * 0.06f)
            {
                _isWalking = false;
                // Folds in the distance travelled since the last frame change, so idle settling
                // continues from the legs' real place in the cycle.
                _legAnimFrame = (_legAnimFrame + DistanceTo(ref _lastLegAnimPosition) / LegAnimationSpeed) % WalkAnimFrames.Length;
            }
            else if (!_isWalking && _currentSpeed > 8 * 0.06f)
            {
                _isWalking = true;
                _lastLegAnimPosition = Body.Position;
            }

            if (!_isWalking)
            {
                // Keep legs underneath the body and not stacked directly on top
                var frame = (_legAnimFrame - 0.5f) % 4;
                if (frame < 0)
                {
                    frame += 4;
                }

                // Within 0.1 of a rest phase, snap to 0.5 or 4.5, whichever half of the
                // eight-frame cycle the legs are in.
                if (frame <= 0.1f || frame >= (3.9f))
                {
                    _legAnimFrame = _legAnimFrame % 8 < 4 ? 0.5f : 4.5f;
                    _wasWalking = false;

                    // Legs are turned toward the body only once they lag it by at least an eighth
                    // of a turn (45°).
                    if (Math.Abs(MathHelper.WrapAngle(_legRotation - Body.Rotation)) >= 0.125 * MathHelper.TwoPi)
                    {
                        _legRotation = MyMath.RotateTowards(_legRotation, Body.Rotation, 0.125f * MathHelper.TwoPi);
                    }
                }
                else if (frame < 2f)
                {
                    // Steps 0.1 per update toward the nearer rest phase: backwards in the first
                    // half of the four-frame step, forwards in the second.
                    _legAnimFrame -= 0.1f;
                }
                else
                {
                    _legAnimFrame += 0.1f;
                }

                // The torso follows the settling leg frame, so its sway eases out with the legs.
                _torsoAnimFrame = _legAnimFrame;
                return;
            }

            var difference = Body.Position - _lastLegAnimPosition;
            // Advances one frame per LegAnimationSpeed of travel, measured from the position at
            // the last frame change, so distance accumulates across updates until a whole frame is
            // crossed.
            var walkAnimFrame = (_legAnimFrame + difference.Length() / LegAnimationSpeed) % WalkAnimFrames.Length;
            _torsoAnimFrame = walkAnimFrame;

            // Leg rotation and the stored frame change only on whole-frame steps. The fractional
            // frame drives torso sway alone.
            if ((int)_legAnimFrame == (int)walkAnimFrame)
            {
                return;
            }

            _legRotation = MyMath.VectorToAngle(difference);
            // Moving more than 95° away from the body's facing, as when walking backwards, turns
            // the legs round so they do not point behind the body.
            if (Math.Abs(MathHelper.WrapAngle(_legRotation - Body.Rotation)) > MathHelper.ToRadians(95))
            {
                _legRotation += MathHelper.Pi;
            }

            // On the first step after standing, legs pointing to the positive-angle side of the
            // body start the cycle half-way (4 frames on), so the "b" leg leads instead of the "a"
            // leg.
            if (!_wasWalking)
            {
                if (MathHelper.WrapAngle(_legRotation - Body.Rotation) > 0)
                {
                    walkAnimFrame += WalkAnimFrames.Length / 2;
                }

                _wasWalking = true;
            }

            _legAnimFrame = walkAnimFrame;
            _lastLegAnimPosition = Body.Position;
        }

        /// <summary>
        /// Begins the animation of the player's weapon discharging.
        /// </summary>
        /// <param name="state">The state (which the server sets based on the category of the weapon discharged).</param>
        protected void AnimateGunFire(ObjectState state)
        {
            // Only pistol and sniper shots use the small fire animation and flare. Every other
            // state reaching here gets the big ones.
            bool isBigFire = state != ObjectState.FiredPistol && state != ObjectState.FiredSniper;

            _animationType = AnimationType.Firing;
            _animFrames = isBigFire ? BigFireAnimFrames : FireAnimFrames;
            _animationFrame = 0;
            _flareFrames = isBigFire ? BulletTrail.BigFlareFrames : BulletTrail.SmallFlareFrames;

            var flareFrame = ContentProvider.SpriteSheet[_flareFrames[0]];
            var torsoFrame = ContentProvider.SpriteSheet["Player/Torso_Pistol/idle#0"];
            // The origin is the flare's centre X and its full height plus the torso's centre Y.
            // Drawn at the torso position, this sets the flare off from the torso centre by that
            // combined distance.
            _flareOrigin = new Vector2(flareFrame.Centre.X, flareFrame.Size.Y + torsoFrame.Centre.Y);
        }

        /// <summary>
        /// Plays the firing sound effect.
        /// </summary>
        /// <param name="state">The state (which the server sets based on the category of the weapon discharged).</param>
        protected void PlayGunshotSound(ObjectState state)
        {
            // The sound comes from 1.25 sim units ahead of the body along its facing.
            var origin = Body.Position + MyMath.AngleToVector(Body.Rotation, 1.25f);

            _gameWorld.PlaySoundWithVisual(GetSoundEffectType(state), origin);
        }

        private static SoundEffectType GetSoundEffectType(ObjectState state)
        {
            switch (state)
            {
                case ObjectState.FiredShotgun:
                    return SoundEffectType.ShotgunDischarge;
                case ObjectState.FiredAutopistol:
                    return SoundEffectType.SmgDischarge;
                case ObjectState.FiredLMG:
                    return SoundEffectType.LmgDischarge;
                case ObjectState.FiredRifle:
                    return SoundEffectType.RifleDischarge;
                case ObjectState.FiredSniper:
                    return SoundEffectType.SniperDischarge;
                case ObjectState.FiredCP1500:
                    return SoundEffectType.CP1500Discharge;
                case ObjectState.FiredSlayer:
                    return SoundEffectType.SlayerDischarge;
                default:
                    return SoundEffectType.PistolDischarge;
            }
        }

        /// <summary>
        /// Begins the animation of the user reloading their weapon.
        /// </summary>
        /// <param name="reloadState">State of the reload.</param>
        protected void AnimateReload(int reloadState)
        {
            // Out-of-range stages are clamped into 1..4 rather than rejected, so any state still
            // gives a valid stage row.
            reloadState = MathHelper.Clamp(reloadState, 1, TotalReloadStates);

            _animationType = AnimationType.Reloading;
            _animationFrame = 0;
            // 999 is above every sound step, so PlayReloadSoundIfRequired returns at once and no
            // reload sound plays for this reload while muted.
            _animationSound = _gameWorld.SoundEffectManager.IsMuted ? 999 : 0;
            ReloadState = reloadState;
            _hasReloadStarted = false;
            _animFrames = ReloadAnimFrames[0];
        }

        /// <summary>
        /// Cancels the reload animation.
        /// </summary>
        protected void CancelReloadAnimation()
        {
            // Only a running reload is cancelled; a firing, shove, switch or throw animation keeps
            // playing.
            if (_animationType == AnimationType.Reloading)
            {
                ResetAnimation();
            }
        }

        /// <summary>
        /// Gets the amount of reload time elapsed from the state provided.
        /// </summary>
        /// <param name="reloadState">The state of the 5-stage reload (starting at 1, because ugh).</param>
        /// <returns>The amount of time elapsed in seconds at this point in the reload.</returns>
        protected float GetElapsedReloadFromState(int reloadState)
        {
            if (reloadState <= 1)
            {
                return 0;
            }

            var elapsed = 0f;

            // Starts at row 1, leaving the lead-in out. For reloadState 3 this sums rows 1 and 2:
            // (25 + 25) / 60 ≈ 0.83 seconds, counting 60 updates per second.
            for (var state = 1; state < reloadState; state++)
            {
                for (var i = 0; i < ReloadAnimFrames[state].Length; i++)
                {
                    elapsed += ReloadAnimFrames[state][i].Item2 / 60f;
                }
            }

            return elapsed;
        }

        /// <summary>
        /// Begins the animation of the user shoving/pushing an object.
        /// </summary>
        protected void AnimateShove()
        {
            _animationType = AnimationType.Shoving;
            _animFrames = PushAnimFrames;
            _animationFrame = 0;
        }

        /// <summary>
        /// Begins the animation of the user switching weapons.
        /// </summary>
        protected void AnimateSwitch()
        {
            _animationType = AnimationType.Switching;
            _animFrames = SwitchAnimFrames;
            _animationFrame = 0;
        }

        /// <summary>
        /// Begins the animation of the user performing a left-handed throw.
        /// </summary>
        protected void AnimateLeftThrow()
        {
            _animationType = AnimationType.ThrowingLeft;
            _animFrames = LeftThrowAnimFrames;
            _animationFrame = 0;
        }

        /// <summary>
        /// Begins the animation of the user performing a right-handed throw.
        /// </summary>
        protected void AnimateRightThrow()
        {
            _animationType = AnimationType.ThrowingRight;
            _animFrames = RightThrowAnimFrames;
            _animationFrame = 0;
        }

        private void UpdateTorsoAnimation()
        {
            if (_animationType == AnimationType.Default)
            {
                return;
            }

            switch (_animationType)
            {
                case AnimationType.Reloading:
                    // Only reloading stops advancing while paused; the other torso animations keep
                    // running. Reload sound checks still run while paused.
                    if (!_gameWorld.IsPaused)
                    {
                        // Indexing is in range because the previous update reset _animationFrame
                        // once it passed the last entry.
                        _animationFrame += 1f / _animFrames[AnimationFrame].Item2;
                    }

                    PlayReloadSoundIfRequired();

                    if (AnimationFrame >= _animFrames.Length)
                    {
                        _animationFrame = 0;
                        // Called before ReloadState is read. The first call only marks the reload
                        // as started, so after the ReloadAnimFrames[0] lead-in the animation jumps
                        // straight to the stage given to AnimateReload. Each later call moves on
                        // one stage.
                        IncrementReloadState();

                        // The animation ends only once ReloadState reaches ReloadAnimFrames.Length
                        // (5). An override of IncrementReloadState that stops incrementing keeps
                        // replaying the same stage.
                        if (ReloadState < ReloadAnimFrames.Length)
                        {
                            _animFrames = ReloadAnimFrames[ReloadState];
                            return;
                        }

                        ResetAnimation();
                    }

                    break;

                default:
                    _animationFrame += 1f / _animFrames[AnimationFrame].Item2;

                    if (AnimationFrame >= _animFrames.Length)
                    {
                        ResetAnimation();
                    }

                    break;
            }
        }

        /// <summary>
        /// Handles how the reload state increments. Think of revolver & shotgun reload states.
        /// </summary>
        protected virtual void IncrementReloadState()
        {
            // The first call ends the lead-in and leaves ReloadState unchanged.
            if (!_hasReloadStarted)
            {
                _hasReloadStarted = true;
                return;
            }

            ReloadState++;
        }

        private void ResetAnimation()
        {
            _animationType = AnimationType.Default;
            _animationFrame = 0;
        }

        private void PlayReloadSoundIfRequired()
        {
            // _animationSound only rises, so each sound plays at most once per reload, and once a
            // later stage's sound has played, earlier ones cannot. Nothing plays before the
            // lead-in ends, and stage 3 has no sound.
            if (!_hasReloadStarted || _animationSound >= 3)
            {
                return;
            }

            if (ReloadState == 4 && AnimationFrame >= ReloadSound4Frame)
            {
                if (_animationSound < 3)
                {
                    _gameWorld.PlaySoundWithVisual(SoundEffectType.BoltActionRifleReloadEject, this);
                    _animationSound = 3;
                }

                return;
            }

            if (ReloadState == 2 && AnimationFrame >= ReloadSound2Frame)
            {
                if (_animationSound < 2)
                {
                    _gameWorld.PlaySoundWithVisual(SoundEffectType.ShotgunReloadEject, this);
                    _animationSound = 2;
                }

                return;
            }

            if (ReloadState != 1 || AnimationFrame < ReloadSound1Frame || _animationSound >= 1)
            {
                return;
            }

            _gameWorld.PlaySoundWithVisual(SoundEffectType.PistolReloadEject, this);
            _animationSound = 1;
        }

        /// <summary>
        /// Makes the player say the specified string. It will be visible on their head for a few seconds.
        /// </summary>
        /// <param name="message">a string.</param>
        public void Speak(string message)
        {
            _chatMessageTime = DateTime.UtcNow;
            ChatMessage = message.Filter().Trim();

            // Long messages are cut to 20 characters plus "..." and then quoted, so a 30-character
            // message shows as at most 25 characters.
            if (ChatMessage.Length > 20)
            {
                ChatMessage = ChatMessage.Substring(0, 20).TrimEnd() + "...";
            }

            ChatMessage = $"\"{ChatMessage}\"";
        }

        /// <summary>
        /// Spawns the player at a given spawn point.
        /// </summary>
        /// <param name="packet">The packet.</param>
        public virtual void Spawn(PlayerSpawnSubpacket packet)
        {
            Logger.Instance.Debug($"{SanitizedName} spawned at {packet.Position} (wasActive={packet.WasActive})");

            IsEnabled = true;
            Body.Position = packet.Position;
            ClearForces();

            PhysicsCorrector.Reset();

            // Null ammo slots are skipped.
            foreach (var ammoSlot in AmmoInventory.Where(w => w != null))
            {
                ammoSlot.Reload();
            }

            // Five seconds of invincibility follow every spawn.
            _invincibleFor = 5;

            // Announced only when the player was not already active.
            if (!packet.WasActive)
            {
                var str = (ReferenceEquals(this, _gameWorld.LocalPlayer) ? "You have" : $"{Name} has") + " spawned.";
                _gameWorld.AddChatMessage(str, Services.Chat.ChatMessage.TrivialMessageDuration, Color.White);
            }
        }

        /// <summary>
        /// Disables this instance of the player.
        /// </summary>
        /// <param name="wasKilled">If set to <c>true</c> the player was killed.</param>
        public virtual void Disable(bool wasKilled)
        {
            // Kill also disables the player, so the killed path skips the plain disable log.
            if (wasKilled)
            {
                Kill();
                return;
            }

            Logger.Instance.Debug($"{SanitizedName} was disabled");

            IsEnabled = false;
        }

        /// <summary>
        /// Kills and disables this player.
        /// </summary>
        public override void Kill()
        {
            Logger.Instance.Debug($"{SanitizedName} was killed");

            IsEnabled = false;

            _gameWorld.PlayBloodSplashEffect(Body.Position, 1);

            var bloodTint = GameOptions.RedBloodColor.GetShade(0.32f);

            CreateGib("Player/Gibs/helmet", new[] { SuitColor1, bloodTint }, MyRandom.Instance.NextUnitVector() * 0.01f);
            var colours = new[] { _torsoColors[0], _torsoColors[1], _torsoColors[2], bloodTint };
            CreateGib("Player/Gibs/arm", colours, GibSplat.GetRandomLimbGibOffset(MathHelper.PiOver2, Body.Rotation, 1f));
            CreateGib("Player/Gibs/hand", colours, GibSplat.GetRandomLimbGibOffset(-MathHelper.PiOver2, Body.Rotation, 1f));
            CreateGib("Player/Gibs/chunk", colours, GibSplat.GetRandomGibOffset(1f));

            colours = new[] { LegColors[0], LegColors[1], bloodTint };
            // The leg gib is thrown at a random angle within the first quarter turn from the body.
            CreateGib("Player/Gibs/leg", colours, GibSplat.GetRandomLimbGibOffset(MyRandom.Instance.NextSingle() * MathHelper.PiOver2, Body.Rotation, 1f));

            var deathLight = _gameWorld.Map.LightPool.CreateFadeLightRenderer(Body.Position, 2f, FlashlightRenderer.FlashlightColor, 3.0f, 2.0f);
            _gameWorld.Map.Lights.Add(deathLight);

            DisplayKillMessage();
        }

        /// <summary>
        /// Displays the kill message in the chat.
        /// </summary>
        protected virtual void DisplayKillMessage()
        {
            _gameWorld.AddChatMessage($"{Name} was killed!", ChatMessageType.Log);
        }

        private void CreateGib(string spriteId, Color[] colors, Vector2 offset)
        {
            var gib = _gameWorld.Map.SplatPool.CreateGibSplat(Body.Position, Body.Rotation, offset, spriteId, colors, 1f);
            _gameWorld.Map.AirSplats.Add(gib);
        }

        /// <summary>
        /// Updates the state based on what the server has said this player is currently doing.
        /// </summary>
        /// <param name="state">The state.</param>
        public virtual void UpdateState(ObjectState state)
        {
            switch (state)
            {
                case ObjectState.FiredPistol:
                case ObjectState.FiredShotgun:
                case ObjectState.FiredAutopistol:
                case ObjectState.FiredLMG:
                case ObjectState.FiredRifle:
                case ObjectState.FiredSniper:
                case ObjectState.FiredCP1500:
                case ObjectState.FiredSlayer:
                    AnimateGunFire(state);

                    // this way we don't have to port the accurate distance calculation
                    // since we just do a rough estimation here anyway.
                    if (SquaredDistanceTo(_gameWorld.Camera.PlayerSimPosition) < 25f * 25f)
                    {
                        PlayGunshotSound(state);
                    }

                    break;

                case ObjectState.ReloadingStage1:
                case ObjectState.ReloadingStage2:
                case ObjectState.ReloadingStage3:
                case ObjectState.ReloadingStage4:
                    AnimateReload(MiscHelper.GetReloadStateFromObjectState(state));
                    break;

                case ObjectState.Shoving:
                    AnimateShove();
                    break;

                case ObjectState.WeaponSwitching:
                    AnimateSwitch();
                    break;

                case ObjectState.LeftThrowing:
                    AnimateLeftThrow();
                    break;

                case ObjectState.RightThrowing:
                    AnimateRightThrow();
                    break;
            }
        }

        /// <summary>
        /// Processes a reliable object update/event.
        /// </summary>
        /// <param name="eventType">The event type.</param>
        public virtual void ProcessEvent(ReliableObjectEventType eventType)
        {
            switch (eventType)
            {
                case ReliableObjectEventType.StartedDraggingObject:
                    _isDragging = true;
                    break;

                case ReliableObjectEventType.StoppedDraggingObject:
                    _isDragging = false;
                    break;
            }
        }

        /// <summary>
        /// Gets the strength of the player's muzzle flare.
        /// </summary>
        /// <returns>A floating-point value between 0 and 1.</returns>
        public float GetMuzzleFlareStrength()
        {
            // Strength fades over the fire frames: full on frames 0 and 1, then 0.75, then 0.25,
            // and 0 from frame 4 on.
            if (_animationType == AnimationType.Firing)
            {
                switch (AnimationFrame)
                {
                    case 0:
                    case 1:
                        return 1;

                    case 2:
                        return 0.75f;

                    case 3:
                        return 0.25f;
                }
            }

            return 0;
        }

        /// <summary>
        /// Default means no torso animation; the idle or drag pose is drawn instead.
        /// </summary>
        private enum AnimationType
        {
            Default,
            Firing,
            Shoving,
            Reloading,
            Switching,
            ThrowingLeft,
            ThrowingRight
        }
    }
}
