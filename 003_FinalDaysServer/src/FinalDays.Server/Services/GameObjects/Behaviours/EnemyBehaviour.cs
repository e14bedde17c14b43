/*
 * Drives one server-side enemy NPC each tick. It chooses between idle wandering, hunting a visible
 * player, and investigating or chasing sounds and damage, then steers, rotates and attacks. Update
 * calls InternalUpdate, which ticks countdown timers and interest decay, stops early while
 * stunned, picks a target through Hunt or TrySetRandomIdleTarget, then runs Move and the attack
 * routines in that order. Move layers dash, charge, flanking, darting and slither on top of seek
 * and avoidance velocities before putting them on the body. Server sound events and damage push
 * the NPC into Investigating or Chasing with an interest level that decays every update, and
 * Dispose detaches the sound handler.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Server.Models.MapTiles;
using FinalDays.Server.Services.Server;
using FinalDays.Server.Services.Server.EventArgs;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.Physics;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Services.GameObjects.Behaviours
{
    /// <summary>
    /// Holds all per-NPC AI state. Each instance subscribes to the server's SoundOccurred event in
    /// its constructor and stays subscribed until Dispose is called.
    /// </summary>
    internal class EnemyBehaviour : IBehaviour, IDisposable
    {
        #region Fields

        public const float FastRotationSpeed = 0.174532924f; // 10 degrees
        public const float MaxHearingDistance = 25f;
        /// <summary>
        /// Contact attacks and charge hits only count objects whose absolute relative angle is
        /// below this, so the NPC must roughly face what it hits.
        /// </summary>
        private const float AttackRadius = 1.308997f; // 75 degrees (half of 150 degrees)
        private const float MaxViewDistance = 17.5f;
        /// <summary>
        /// Kept squared so range checks can compare against SquaredDistanceTo without a square
        /// root; 17.5 squared is 306.25.
        /// </summary>
        private const float MaxViewDistanceSquared = MaxViewDistance * MaxViewDistance;
        private const float MaxViewAngle = 1.3089969f; // 75 degrees (half of 150 degrees)
        /// <summary>
        /// An attack started by AttackObject may land only once MinAttackDelay seconds have passed;
        /// after MaxAttackDuration, IsReadyToAttack treats it as a miss.
        /// </summary>
        private const float MinAttackDelay = 0.15f;
        private const float MaxAttackDuration = 0.283f;
        /// <summary>
        /// Interest below this ends an investigation or chase, and sounds that would produce less
        /// interest are ignored.
        /// </summary>
        private const float InterestLevelFloor = 0.001f;
        /// <summary>
        /// Every countdown (hunt, charge, dash, dart, build-up) is reduced by this on each update
        /// instead of by measured time, so the timers count each update as one sixtieth of a
        /// second.
        /// </summary>
        private const float UpdateRate = 1f / 60f;

        /// <summary>
        /// This value means "very unlikely to NPC" and NOT "zero percent".
        /// Solving for t if (investigatingInterestFalloff)^t = InterestLevelFloor.
        /// </summary>
        private static readonly float InvestigatingInterestFalloff = MyMath.NthRoot(InterestLevelFloor, 480f);
        
        /// <summary>
        /// This value means "very unlikely to NPC" and NOT "zero percent".
        /// Solving for t if (chasingInterestFalloff)^t = InterestLevelFloor.
        /// </summary>
        private static readonly float ChasingInterestFalloff = MyMath.NthRoot(InterestLevelFloor, 120f);
        
        /// <summary>
        /// Solving for x if (chasingInterestFalloff)^60 = x.
        /// </summary>
        private static readonly float ChaseArrivalInterestCap = InterestLevelFloor + MathF.Pow(ChasingInterestFalloff, 60f);

        private readonly GameServer _server;
        private readonly Npc _npc;
        private readonly AudioPhysicsCalculator _audioPhysicsCalc;
        private readonly AvoidanceSteerer _avoidanceSteerer;
        /// <summary>
        /// These delegates are built once so each ray cast reuses them instead of converting the
        /// method group on every call.
        /// </summary>
        private readonly Func<Fixture, bool> _doesFixtureBlockIdleTargetFunc;
        private readonly Func<Fixture, bool> _doesFixtureObstructViewFunc;

        /// <summary>
        /// Stays true until the first update that is not stunned; OnDamage reads it to cut the
        /// initial two-second spawn stun short.
        /// </summary>
        private bool _hasSpawnStun = true;
        /// <summary>
        /// Reset at the start of each Update and set by every path that applied a velocity; if it
        /// is still false, Update zeroes the published velocities.
        /// </summary>
        private bool _hasMovedTowardsTarget;
        /// <summary>
        /// The point the NPC walks toward; Hunt, HuntPlayer, the sound and damage handlers, and
        /// SetIdleTarget overwrite it.
        /// </summary>
        private Vector2 _targetPosition;
        /// <summary>
        /// While this time is in the future, Move only performs idle rotation.
        /// </summary>
        private DateTime _startMovingAt;
        /// <summary>
        /// Captured in SetIdleTarget before the ray cast, because DoesFixtureBlockIdleTarget reads
        /// it during that cast.
        /// </summary>
        private bool _isOnMaskTile;
        /// <summary>
        /// Position and time sampled for stuck detection: after each second of movement, Move
        /// checks whether the NPC has moved at all.
        /// </summary>
        private Vector2 _lastCheckedPosition;
        private DateTime _lastCheckedTime;
        /// <summary>
        /// Sign of the last rotation step, -1 or 1; SetRandomRotationTarget flips it so idle
        /// glances alternate sides.
        /// </summary>
        private float _rotationDirection;
        private float _targetRotation;
        private DateTime _startRotatingAt;
        /// <summary>
        /// Idle rotations turn at a third of RotationSpeed; SetRotationTarget clears this flag for
        /// purposeful turns.
        /// </summary>
        private bool _isIdleRotation;
        /// <summary>
        /// Hunt does nothing before this time, which limits how often visibility ray casts run.
        /// </summary>
        private DateTime _nextHuntTime;
        /// <summary>
        /// Seconds left to keep heading for the last known position after the target leaves view;
        /// counted down by UpdateRate each update.
        /// </summary>
        private float _huntDuration;
        private ServerPlayer _targetPlayer;
        /// <summary>
        /// Set by Hunt only from a real visibility search, so it stays false when CanSeeAllPlayers
        /// supplies a target without line of sight.
        /// </summary>
        private bool _canSeeTargetPlayer;
        /// <summary>
        /// Non-null while an attack animation has started but the hit has not landed yet; see
        /// AttackObject and IsReadyToAttack.
        /// </summary>
        private DateTime? _attackStartTime;
        /// <summary>
        /// Start time of the last attack, whether it landed or missed, or the end time of a charge;
        /// every cooldown check measures from it.
        /// </summary>
        private DateTime _lastAttackTime;
        /// <summary>
        /// Objects already damaged by the current charge, so each is hit at most once per charge;
        /// CancelCharge empties it.
        /// </summary>
        private readonly HashSet<IPhysicsObject> _hitObjects = new HashSet<IPhysicsObject>();
        /// <summary>
        /// The player's exact position at the last successful hunt, without the lead and jitter
        /// added to _targetPosition.
        /// </summary>
        private Vector2 _lastKnownTargetPosition;
        /// <summary>
        /// Multiplied by a mode-dependent falloff on every update while investigating or chasing.
        /// </summary>
        private float _interestLevel;
        private DateTime _nextSoundAt;
        /// <summary>
        /// A single subpacket reused for every sound this NPC sends; SendSound swaps its sound type
        /// before each send.
        /// </summary>
        private readonly SoundSubpacket _soundSubpacket;
        private BehaviourMode _mode;
        /// <summary>
        /// Only the sounds listed here alert the NPC. AlertLevel scales the interest a sound
        /// produces, and passive entries count only when a player caused them.
        /// </summary>
        private readonly IDictionary<SoundEffectType, SoundAlertDetail> _alertingSounds = new Dictionary<SoundEffectType, SoundAlertDetail>
        {
            { SoundEffectType.Rip, new SoundAlertDetail(alertLevel: 1f) },
            { SoundEffectType.BigDoorHit, new SoundAlertDetail(alertLevel: 0.6f) },
            { SoundEffectType.DoorOpen, new SoundAlertDetail(alertLevel: 0.3f) },
            { SoundEffectType.DoorSmash, new SoundAlertDetail(alertLevel: 0.6f) },
            { SoundEffectType.Explosion, new SoundAlertDetail(alertLevel: 0.8f) },
            { SoundEffectType.WallSmash, new SoundAlertDetail(alertLevel: 0.3f, isPassive: true) },
            { SoundEffectType.PipeSmash, new SoundAlertDetail(alertLevel: 0.6f, isPassive: true) },
            { SoundEffectType.Gunshot, new SoundAlertDetail(alertLevel: 1f) },
            { SoundEffectType.BigGunshot, new SoundAlertDetail(alertLevel: 1f) },
            { SoundEffectType.RapidFireShot, new SoundAlertDetail(alertLevel: 0.8f) },
            { SoundEffectType.SpreadShot, new SoundAlertDetail(alertLevel: 0.8f) },
        };

        private bool IsAttacking { get { return _attackStartTime != null; } }
        /// <summary>
        /// Chasing counts as investigating, so interest decay and obstacle attacks apply to both
        /// modes.
        /// </summary>
        private bool IsInvestigating { get { return _mode == BehaviourMode.Investigating || _mode == BehaviourMode.Chasing; } }
        /// <summary>
        /// The running modes use RunningSpeed and the fast turn rate.
        /// </summary>
        private bool IsRunning { get { return _mode == BehaviourMode.Hunting || _mode == BehaviourMode.Chasing; } }
        /// <summary>
        /// Flanking state carries over between updates so TryFlank can add hysteresis both to
        /// entering a flank and to the chosen side.
        /// </summary>
        private bool IsFlanking { get; set; }
        private bool _isFlankingLeft;
        /// <summary>
        /// Phase of the slither sine wave, wrapped by 2π in ApplySlither.
        /// </summary>
        private float _slitherAngle;

        // Special attack fields
        private EnemyBehaviour.SpecialAttackState _chargeState;
        private float _chargeStateRemaining;
        private float _secondsUntilNextCharge;
        private Vector2 _chargeVelocity;
        private EnemyBehaviour.SpecialAttackState _dashState;
        private float _dashStateRemaining;
        private float _secondsUntilNextDash;

        #endregion

        #region Properties

        public float WalkingSpeed { get; set; }
        public float RunningSpeed { get; set; }
        public float RotationSpeed { get; set; }
        public int DamageDone { get; set; }
        public bool CanDestroyWalls { get; set; }
        public bool CanSeeAllPlayers { get; set; }
        public bool IsHurrying { get; set; }
        public Vector2 SeekVelocity { get; private set; }
        public Vector2 AvoidVelocity { get; private set; }
        public Vector2 CombinedVelocity { get; private set; }
        /// <summary>
        /// While a dash is active, the dash's own attack interval is used, and this also feeds the
        /// stuck check in Move.
        /// </summary>
        private float MinSecondsBetweenAttacks
        {
            get
            {
                if (_dashState == SpecialAttackState.Active)
                    return _npc.NpcDetail.Dash.SecondsBetweenAttacks;

                return _npc.NpcDetail.SecondsBetweenAttacks;
            }
        }
        public LineSegment? LeftObstacleRay { get { return _avoidanceSteerer.LeftObstacleRay; } }
        public LineSegment? RightObstacleRay { get { return _avoidanceSteerer.RightObstacleRay; } }
        public LineSegment? AvoidRay { get { return _avoidanceSteerer.AvoidRay; } }
        public GameObject TargetObject { get { return _targetPlayer; } }

        /// <summary>
        /// Covers both the spawn stun set in the constructor and stuns applied through ApplyStun.
        /// </summary>
        private bool IsStunned { get { return DateTime.UtcNow < _stunnedUntil; } }
        private DateTime _stunnedUntil;
        private enum BehaviourMode
        {
            Idle,
            Hunting,
            Investigating,
            Chasing
        }
        private enum SpecialAttackState
        {
            Inactive,
            BuildingUp,
            Active
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The NPC starts stunned for two seconds. If a target position is given, it waits 2 to 5
        /// seconds before walking there; otherwise it picks a random idle target, or starts hunting
        /// at once if Hunt finds a visible player.
        /// </summary>
        public EnemyBehaviour(
            GameServer server,
            Npc npc,
            Vector2? targetPosition)
        {
            _server = server;
            _npc = npc;
            _audioPhysicsCalc = new AudioPhysicsCalculator(_server.PhysicsWorld);
            // The steerer only reacts to fixtures accepted by WillAvoidFixture and looks 0.25
            // ahead.
            _avoidanceSteerer = new AvoidanceSteerer(_server, _npc, _npc.NpcDetail.Radius, WillAvoidFixture, lookAhead: 0.25f);
            _doesFixtureBlockIdleTargetFunc = DoesFixtureBlockIdleTarget;
            _doesFixtureObstructViewFunc = DoesFixtureObstructView;

            // Only Dispose removes this subscription.
            _server.SoundOccurred += OnSoundOccurred;

            WalkingSpeed = 2f;
            RunningSpeed = 4.5f;
            RotationSpeed = 0.1308997f; // 7.5 degrees
            DamageDone = 15;
            CanDestroyWalls = _npc.NpcDetail.CanDestroyWalls;
            CanSeeAllPlayers = false;
            // Spawn stun: InternalUpdate does nothing else for two seconds unless damage ends the
            // stun early.
            _stunnedUntil = DateTime.UtcNow.AddSeconds(2.0);
            // Seeds stuck detection, so the first check in Move compares against the spawn
            // position.
            UpdateLastCheckedPosition();
            _nextSoundAt = GetRandomFutureTime(5, 10);
            _soundSubpacket = new SoundSubpacket(SoundEffectType.None, _npc);

            // Random starting side; SetRandomRotationTarget flips it before its first use.
            _rotationDirection = MyRandom.Instance.NextBoolean() ? -1 : 1;
            _targetRotation = _npc.Body.Rotation;

            if (targetPosition.HasValue)
            {
                _startMovingAt = GetRandomFutureTime(2, 5);
                SetIdleTarget(targetPosition.Value);
            }
            else
            {
                TrySetRandomIdleTarget();
            }
        }

        /// <summary>
        /// Resets the mode to Idle and drops the target player. Unless forced, it first tries Hunt
        /// and stops if Hunt found a player; otherwise it schedules a delayed walk to a random
        /// point. Hunt passes isForced true when the hunt timer has expired, which skips the
        /// re-hunt attempt.
        /// </summary>
        private void TrySetRandomIdleTarget(bool isForced = false)
        {
            // Don't reset the target if we're already hunting (target is already found in that case).
            if (!isForced && _mode == BehaviourMode.Hunting && CanSeePlayer(_targetPlayer))
                return;

            // Read before the mode is reset, because IsRunning depends on the mode that is
            // overwritten on the next line.
            var isRunning = IsRunning;

            _mode = BehaviourMode.Idle;
            _targetPlayer = null;
            _canSeeTargetPlayer = false;

            // If the forced flag is set don't try to hunt.
            if (!isForced)
            {
                // Hunt may do nothing here if _nextHuntTime has not yet passed.
                Hunt();
                
                if (_mode == BehaviourMode.Hunting)
                    return;
            }

            // An NPC that was hunting or chasing pauses 3.5 to 5 seconds before wandering; one
            // that was idle or investigating waits 0 to 5 seconds.
            _startMovingAt = GetRandomFutureTime(isRunning ? 3.5 : 0, 5);
            // The offset's length is drawn by NextSingle(20f), and SetIdleTarget may then shorten
            // the target.
            SetIdleTarget(_npc.Body.Position + MyRandom.Instance.NextVector(MyRandom.Instance.NextSingle(20f)));

            // If the NPC is still part-way through a turn, a fresh random turn replaces the old
            // rotation target.
            if (!HasReachedRotationTarget())
                SetRandomRotationTarget();
        }

        /// <summary>
        /// Places the target at the given position, but pulls it back so the NPC stops in front of
        /// the nearest fixture on the straight line that DoesFixtureBlockIdleTarget accepts,
        /// keeping its own radius clear.
        /// </summary>
        private void SetIdleTarget(Vector2 position)
        {
            _targetPosition = position;
            _isOnMaskTile = _server.MapManager.Map.GetTile(_npc.Body.Position) is MaskTile;

            const float coverRequiredOffset = 0.25f;
            var rayCast = _server.PhysicsWorld.RayCastToClosest(_npc.Body.Position, _targetPosition, _doesFixtureBlockIdleTargetFunc);
            if (rayCast == null)
                return;

            // Example: a hit point 5 units away with a radius of 0.5 gives 4.5, so the target is
            // moved to 4.5 units along the original direction.
            var offsetDistance = _npc.DistanceTo(rayCast.Value.Point) - _npc.NpcDetail.Radius;
            // Less than 0.25 units of room means the NPC is already pressed against the blocker.
            if (offsetDistance >= coverRequiredOffset)
            {
                _targetPosition = _npc.Body.Position + (_targetPosition - _npc.Body.Position).Resized(offsetDistance);
            }
            else
            {
                // The target point is roughly behind the wall to the NPC,
                // set the target to their current position to force a recalculation.
                _targetPosition = _npc.Body.Position;
                _startMovingAt = DateTime.UtcNow; // The recalculation is delayed by a random target too so negate it.
            }
        }

        /// <summary>
        /// Only light occluders block an idle path. When the NPC started on a mask tile, other mask
        /// tiles are ignored so it can walk out through them.
        /// </summary>
        private bool DoesFixtureBlockIdleTarget(Fixture fixture)
        {
            var otherObject = fixture.Body.UserData;
            if (!(otherObject is ILightOccluder))
                return false;

            if (_isOnMaskTile)
                return !(otherObject is MaskTile);

            return true;
        }

        private static DateTime GetRandomFutureTime(double minSeconds, double maxSeconds)
        {
            var targetSeconds = MyRandom.Instance.NextDoubleInclusive(minSeconds, maxSeconds);
            return DateTime.UtcNow.AddSeconds(targetSeconds);
        }

        /// <summary>
        /// Picks a turn of 45 to 135 degrees from the current facing, on the opposite side from the
        /// last one, starting after a 0.5 to 2 second pause.
        /// </summary>
        private void SetRandomRotationTarget()
        {
            _rotationDirection *= -1;
            var radianAddition = MyRandom.Instance.NextSingleInclusive(MathHelper.ToRadians(45), MathHelper.ToRadians(135)) * _rotationDirection;
            _targetRotation = _npc.Body.Rotation + radianAddition;
            _startRotatingAt = GetRandomFutureTime(0.5, 2);
            _isIdleRotation = true;
        }

        #endregion

        #region Behaviour methods

        /// <summary>
        /// Public per-tick entry point. The velocity properties keep their values only on ticks
        /// where the NPC actually moved; otherwise they and the steerer's debug data are cleared.
        /// </summary>
        public void Update()
        {
            _hasMovedTowardsTarget = false;
            InternalUpdate();
            if (_hasMovedTowardsTarget)
                return;

            SeekVelocity = Vector2.Zero;
            AvoidVelocity = Vector2.Zero;
            CombinedVelocity = Vector2.Zero;
            _avoidanceSteerer.ClearDebug();
        }

        private void InternalUpdate()
        {
            // Runs before the freeze and pause check, so the steerer is updated even while the AI
            // is frozen.
            _avoidanceSteerer.Update();
            if (ServerOptions.IsAiFrozen || _server.IsPaused)
                return;

            // All three countdowns tick even while the NPC is stunned.
            if (_huntDuration > 0)
                _huntDuration -= UpdateRate;

            if (_secondsUntilNextCharge > 0)
                _secondsUntilNextCharge -= UpdateRate;

            if (_secondsUntilNextDash > 0)
                _secondsUntilNextDash -= UpdateRate;

            // Decay happens before the stun check, so a stunned NPC still loses interest.
            if (IsInvestigating)
            {
                var falloff = _mode == BehaviourMode.Chasing ? ChasingInterestFalloff : InvestigatingInterestFalloff;
                _interestLevel *= falloff;
            }

            if (IsStunned)
            {
                // A stun breaks any charge or dash in progress; CancelCharge also starts the
                // charge cooldown and resets the attack cooldown.
                if (_chargeState != SpecialAttackState.Inactive)
                    CancelCharge();
                
                if (_dashState != SpecialAttackState.Inactive)
                    CancelDash();

                return;
            }

            // From here on the spawn stun is over, so OnDamage no longer needs to end it early.
            _hasSpawnStun = false;

            // An investigation or chase whose interest fell below the floor ends here; otherwise
            // Hunt may switch the NPC to a visible player.
            if (IsInvestigating && _interestLevel < InterestLevelFloor)
            {
                TrySetRandomIdleTarget();
            }
            else
            {
                Hunt();
            }

            Move();

            // Hunting attacks the target; investigating or chasing only breaks through obstacles
            // the NPC is touching.
            if (_mode == BehaviourMode.Hunting)
            {
                TryAttackTarget();
            }
            else if (IsInvestigating)
            {
                AttackObstructingObjects();
            }

            // Snarls while hunting and plays idle sounds otherwise; each of these calls schedules
            // the next sound.
            if (DateTime.UtcNow >= _nextSoundAt)
            {
                if (_mode == BehaviourMode.Hunting)
                {
                    PlaySnarlSound();
                }
                else
                {
                    PlayIdleSound();
                }
            }
        }

        /// <summary>
        /// Searches for a visible player at most every 0.2 to 0.3 seconds while hunting and every
        /// 0.7 to 0.8 seconds otherwise. Hunt never overrides an ongoing chase.
        /// </summary>
        private void Hunt()
        {
            // Don't auto-change targets if we're already chasing a sound occurrence.
            if (_mode == BehaviourMode.Chasing)
                return;

            if (DateTime.UtcNow < _nextHuntTime)
                return;

            ServerPlayer player;
            if (_mode == BehaviourMode.Hunting
                && CanSeePlayer(_targetPlayer))
            {
                // If we're already hunting the target, try to find a player that's different AND closer (otherwise keep hunting current target).
                player = FindCloserVisiblePlayer(_targetPlayer) ?? _targetPlayer;
            }
            else
            {
                player = FindClosestVisiblePlayer();
            }

            // Recorded before the CanSeeAllPlayers fallback below, so a target found only through
            // that fallback is hunted without counting as seen.
            _canSeeTargetPlayer = player != null;

            if (CanSeeAllPlayers && player == null)
                player = FindClosestPlayer();

            if (player != null)
            {
                HuntPlayer(player);
            }
            else if (_mode == BehaviourMode.Hunting)
            {
                // While the hunt timer lasts, the NPC heads for where the player was last seen;
                // after that it is forced back to idle without an immediate re-hunt.
                if (_huntDuration > 0)
                    _targetPosition = _lastKnownTargetPosition; // if the player leaves view, go to last known position
                else
                    TrySetRandomIdleTarget(isForced: true);
            }

            // Reads the mode after any change above, so a hunt that just started gets the shorter
            // interval.
            _nextHuntTime = _mode == BehaviourMode.Hunting 
                ? GetRandomFutureTime(0.2, 0.3)
                : GetRandomFutureTime(0.7, 0.8);
        }

        /// <summary>
        /// Uses the current target's squared distance as a strict limit, so the current target and
        /// anyone equally far are excluded; null means nobody closer is visible.
        /// </summary>
        private ServerPlayer FindCloserVisiblePlayer(ServerPlayer player)
        {
            return FindClosestVisiblePlayer(_npc.SquaredDistanceTo(player));
        }

        private ServerPlayer FindClosestVisiblePlayer()
        {
            // With CanSeeAllPlayers the distance limit is lifted, but FindClosestPlayer still
            // requires a clear line of sight.
            return FindClosestVisiblePlayer(CanSeeAllPlayers ? float.MaxValue : MaxViewDistanceSquared);
        }

        private ServerPlayer FindClosestVisiblePlayer(float maxSquaredDistance)
        {
            return FindClosestPlayer(true, maxSquaredDistance);
        }
        
        /// <summary>
        /// Needs a non-null player; callers only reach it while hunting, when HuntPlayer has set
        /// _targetPlayer.
        /// </summary>
        private bool CanSeePlayer(ServerPlayer player)
        {
            // Ignore the player if they're marked invincible.
            if (!player.IsEnabled || player.IsInvincible)
                return false;

            // CanSeeAllPlayers skips the range and view-cone checks, but not the obstruction ray
            // cast.
            if (!CanSeeAllPlayers)
            {
                // Player must be close enough to see.
                if (_npc.SquaredDistanceTo(player) >= MaxViewDistanceSquared)
                    return false;

                // Player must be in sight.
                if (Math.Abs(_npc.RelativeAngleTo(player)) >= MaxViewAngle)
                    return false;
            }

            // Player must not be blocked by a wall or something.
            if (IsViewObstructed(player))
                return false;
            
            return true;
        }

        /// <summary>
        /// Linear scan that keeps the smallest squared distance strictly under the limit; on a tie,
        /// the earlier player is kept.
        /// </summary>
        private ServerPlayer FindClosestPlayer(
            bool mustBeVisible = false,
            float maxSquaredDistance = float.MaxValue)
        {
            ServerPlayer closestPlayer = null;
            var closestSquaredDistance = maxSquaredDistance;

            foreach (var otherPlayer in _server.Players)
            {
                // Ignore the player if they're dead or marked invincible.
                if (!otherPlayer.IsEnabled || otherPlayer.IsInvincible)
                    continue;

                // Find out how far away the player is.
                var squaredDistance = _npc.SquaredDistanceTo(otherPlayer);

                // Ignore the player if they're farther away than the closest player we've found so far.
                if (squaredDistance >= closestSquaredDistance)
                    continue;

                // Check if the target must be visible (within the view direction of the NPC & not blocked by an obstruction with light).
                if (mustBeVisible
                    && (!CanSeeAllPlayers && Math.Abs(_npc.RelativeAngleTo(otherPlayer)) >= MaxViewAngle // out of view
                    || IsViewObstructed(otherPlayer))) // view blocked by an obstruction
                {
                    // Reached when visibility is required and either the player is outside the
                    // view cone or a ray cast hits an occluder. Because && binds tighter than ||,
                    // the cone test is skipped under CanSeeAllPlayers, but the obstruction test
                    // still applies.
                    continue;
                }

                // If we got to here it means that the player is the new closest player.
                closestPlayer = otherPlayer;
                closestSquaredDistance = squaredDistance;
            }

            return closestPlayer;
        }

        /// <summary>
        /// Public so that collisions can start a hunt. The move target leads the player by a
        /// quarter second of their velocity plus up to 0.25 units of jitter per axis; for example,
        /// a player at (10,0) moving at (4,0) gives a target near (11,0).
        /// </summary>
        public void HuntPlayer(ServerPlayer player)
        {
            // Snarls only on entering the hunt, not on every refresh.
            if (_mode != BehaviourMode.Hunting)
                PlaySnarlSound();

            _startMovingAt = DateTime.UtcNow;
            _targetPosition = player.Body.Position
                + player.Body.LinearVelocity * 0.25f
                + new Vector2(MyRandom.Instance.NextSingleInclusive(-0.25f, 0.25f), MyRandom.Instance.NextSingleInclusive(-0.25f, 0.25f));
            _lastKnownTargetPosition = player.Body.Position;
            // Refreshed on every sighting, so the NPC keeps searching for 14 to 18 seconds after
            // it last saw the player.
            _huntDuration = MyRandom.Instance.NextSingle(14, 18);
            _mode = BehaviourMode.Hunting;
            _targetPlayer = player;
        }

        private void PlaySnarlSound()
        {
            SendSound(_npc.NpcDetail.SnarlSound);
            // Enraged NPCs snarl every 2.5 to 3.5 seconds instead of every 3 to 6.
            _nextSoundAt = _npc.HasEnraged
                ? GetRandomFutureTime(2.5, 3.5)
                : GetRandomFutureTime(3, 6);
        }

        private void PlayIdleSound()
        {
            SendSound(_npc.NpcDetail.IdleSound);
            // Hurrying NPCs make idle sounds every 3 to 5 seconds instead of every 5 to 10.
            _nextSoundAt = IsHurrying
                ? GetRandomFutureTime(3, 5)
                : GetRandomFutureTime(5, 10);
        }

        private void SendSound(SoundEffectType soundEffectType)
        {
            _soundSubpacket.ChangeSound(soundEffectType);
            _server.SendSound(_soundSubpacket, _npc.Body.Position, _npc);
        }

        private bool IsViewObstructed(GameObject otherObject)
        {
            // A straight ray from the NPC's centre to the other object's centre; any fixture
            // accepted by DoesFixtureObstructView blocks sight.
            return _server.PhysicsWorld.DoesRayCastCollide(_npc.Body.Position, otherObject.Body.Position, _doesFixtureObstructViewFunc);   
        }

        private bool DoesFixtureObstructView(Fixture fixture)
        {
            var otherObject = fixture.Body.UserData;
            // Mask tiles occlude light, yet they never block the NPC's view.
            return otherObject is ILightOccluder && (!(otherObject is MaskTile));
        }

        /// <summary>
        /// The order of steps matters. Before the start time, only idle rotation runs. After it,
        /// dash state is updated first, then a charge overrides all steering, a hunting NPC in
        /// contact only turns to face its target, a chasing NPC that has arrived caps its interest,
        /// and a reached target triggers a new one before normal movement.
        /// </summary>
        private void Move()
        {
            if (!IsTimeToMove())
            {
                if (DateTime.UtcNow >= _startRotatingAt)
                {
                    RotateTowardsRotationTarget();
                }

                // Keeps the stuck-check baseline current while waiting, so time spent waiting is
                // not counted as being stuck.
                UpdateLastCheckedPosition();

                // Once an idle turn finishes, the next one is queued in the other direction.
                if (HasReachedRotationTarget())
                {
                    SetRandomRotationTarget();
                }

                return;
            }

            ApplyDash();

            if (TryCharge())
            {
                // The charge velocity goes straight onto the body, bypassing avoidance.
                SeekVelocity = Vector2.Zero;
                AvoidVelocity = Vector2.Zero;
                _npc.Body.ApplyConstantLinearVelocity(CombinedVelocity);
                _hasMovedTowardsTarget = true;
                return;
            }

            if (_mode == BehaviourMode.Hunting && IsNpcTouchingTarget())
            {
                RotateTowardsTarget();
                return;
            }

            // Within 0.5 units of the chase target (0.25 is the squared distance).
            if (_mode == BehaviourMode.Chasing && _npc.SquaredDistanceTo(ref _targetPosition) < 0.25f)
            {
                // Capping the interest ends the chase about 61 updates after arrival.
                _interestLevel = Math.Min(_interestLevel, ChaseArrivalInterestCap);
                return;
            }
            
            // Within 0.1 units of the target.
            if (HasReachedMovementTarget())
            {
                TrySetRandomIdleTarget();
                return;
            }

            MoveTowardsTarget();

            // After each second of movement, a displacement under 0.1 units counts as stuck,
            // unless the NPC attacked within the attack interval plus half a second.
            if ((DateTime.UtcNow - _lastCheckedTime).TotalSeconds >= 1)
            {
                if (_npc.SquaredDistanceTo(ref _lastCheckedPosition) < 0.01f
                    && (DateTime.UtcNow - _lastAttackTime).TotalSeconds >= (MinSecondsBetweenAttacks + 0.5))
                {
                    TrySetRandomIdleTarget();
                }

                UpdateLastCheckedPosition();
            }
        }

        /// <summary>
        /// Returns true while the charge controls the NPC's velocity. A visible target between
        /// MinDistance and MaxDistance starts a build-up, during which the NPC faces the target and
        /// backs away at BuildUpSpeed. It then rushes at Speed for Duration seconds, along the
        /// direction fixed when the build-up ended.
        /// </summary>
        private bool TryCharge()
        {
            if (!_npc.NpcDetail.CanCharge)
                return false;

            if (_secondsUntilNextCharge > 0)
                return false;
            
            // No charge starts or continues while a normal attack animation is pending.
            if (IsAttacking)
                return false;
            
            if ((DateTime.UtcNow - _lastAttackTime).TotalSeconds < MinSecondsBetweenAttacks)
                return false;

            var properties = _npc.NpcDetail.Charge;

            if (_chargeState == EnemyBehaviour.SpecialAttackState.Inactive)
            {
                if (_mode != BehaviourMode.Hunting || !_canSeeTargetPlayer)
                    return false;

                var distanceToPlayer = _npc.DistanceTo(_targetPlayer);

                if (distanceToPlayer < properties.MinDistance)
                    return false;

                if (distanceToPlayer > properties.MaxDistance)
                    return false;
                
                _chargeState = EnemyBehaviour.SpecialAttackState.BuildingUp;
                _chargeStateRemaining = properties.SecondsToBuildUp;
            }

            if (_chargeState == EnemyBehaviour.SpecialAttackState.BuildingUp)
            {
                // Losing sight of the target during build-up cancels the charge without starting
                // its cooldown.
                if (_mode != BehaviourMode.Hunting || !_canSeeTargetPlayer)
                {
                    _chargeState = EnemyBehaviour.SpecialAttackState.Inactive;
                    return false;
                }

                if (_chargeStateRemaining > 0)
                {
                    _chargeStateRemaining -= UpdateRate;
                    RotateTowardsTarget();
                    // Position minus target points away from the player, so the NPC backs off
                    // while winding up.
                    CombinedVelocity = (_npc.Body.Position - _targetPlayer.Body.Position).Resized(properties.BuildUpSpeed);
                    return true;
                }

                _chargeState = EnemyBehaviour.SpecialAttackState.Active;
                // The direction is fixed here; the charge does not follow the player during
                // Duration.
                _chargeVelocity = (_targetPlayer.Body.Position - _npc.Body.Position).Resized(properties.Speed);
                _chargeStateRemaining = properties.Duration;

                if (properties.HasAttackAnim) {
                    // The attack animation state is sent once, at launch, and only when the charge
                    // definition asks for it.
                    _server.GameObjects.NotifyOfStateChange(_npc, ObjectState.EnemyAttacked);
                }
            }

            if (_chargeState == EnemyBehaviour.SpecialAttackState.Active && _chargeStateRemaining > 0)
            {
                _chargeStateRemaining -= UpdateRate;
                RotateTowardsAngle(MyMath.VectorToAngle(_chargeVelocity));
                CombinedVelocity = _chargeVelocity;
                return true;
            }

            // Reached only after an active charge has used up its Duration.
            CancelCharge();
            return false;
        }

        /// <summary>
        /// Starts the charge cooldown and the attack cooldown, and forgets which objects were hit
        /// so the next charge can hit them again.
        /// </summary>
        private void CancelCharge()
        {
            _secondsUntilNextCharge = _npc.NpcDetail.Charge.SecondsBetweenCharges;
            _chargeState = SpecialAttackState.Inactive;
            _hitObjects.Clear();
            _lastAttackTime = DateTime.UtcNow;
        }

        /// <summary>
        /// ApplyDash cancels any dash that TryDash no longer keeps going.
        /// </summary>
        private void ApplyDash()
        {
            var dash = TryDash();

            if (dash || _dashState == SpecialAttackState.Inactive)
                return;

            CancelDash();
        }

        /// <summary>
        /// Only a dash that actually became active starts the cooldown; an aborted build-up can be
        /// retried at once.
        /// </summary>
        private void CancelDash()
        {
            if (_dashState == SpecialAttackState.Active)
                _secondsUntilNextDash = _npc.NpcDetail.Dash.SecondsBetweenDashes;
            
            _dashState = SpecialAttackState.Inactive;
        }

        /// <summary>
        /// Unlike a charge, a dash sets no velocity itself: while active, MoveTowardsTarget uses
        /// Dash.Speed and MinSecondsBetweenAttacks uses the dash interval, and during build-up
        /// TryDart zigzags. Leaving Hunting, losing sight during build-up, or running out of
        /// Duration returns false, and ApplyDash then cancels the dash.
        /// </summary>
        private bool TryDash()
        {
            if (!_npc.NpcDetail.CanDash)
                return false;
            
            if (_secondsUntilNextDash > 0)
                return false;
            
            if (_mode != BehaviourMode.Hunting)
                return false;

            var properties = _npc.NpcDetail.Dash;

            if (_dashState == SpecialAttackState.Inactive)
            {
                if (!_canSeeTargetPlayer)
                    return false;

                var distanceToPlayer = _npc.DistanceTo(_targetPlayer);

                if (distanceToPlayer < properties.MinDistance)
                    return false;

                if (distanceToPlayer > properties.MaxDistance)
                    return false;
                
                _dashState = SpecialAttackState.BuildingUp;
                _dashStateRemaining = properties.BuildUpDuration;
            }

            if (_dashState == SpecialAttackState.BuildingUp)
            {
                if (!_canSeeTargetPlayer)
                    return false;

                if (_dashStateRemaining > 0)
                {
                    _dashStateRemaining -= UpdateRate;
                    return true;
                }

                _dashState = SpecialAttackState.Active;
                _dashStateRemaining = properties.Duration;
            }

            if (_dashState == SpecialAttackState.Active && _dashStateRemaining > 0)
            {
                _dashStateRemaining -= UpdateRate;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Requires _targetPlayer to be set; it is only called while hunting.
        /// </summary>
        private bool IsNpcTouchingTarget()
        {
            if (!_targetPlayer.IsEnabled)
                return false;

            return FindTargetContact() != null;
        }

        private bool IsTimeToMove()
        {
            return (DateTime.UtcNow >= _startMovingAt);
        }

        /// <summary>
        /// While hunting, the NPC faces the live player if it can see them and the last known
        /// position otherwise; in other modes it faces _targetPosition.
        /// </summary>
        private void RotateTowardsTarget()
        {
            Vector2 targetPosition;
            if (_mode == BehaviourMode.Hunting)
                targetPosition = _canSeeTargetPlayer ? _targetPlayer.Body.Position : _lastKnownTargetPosition;
            else
                targetPosition = _targetPosition;

            var angle = MyMath.VectorToAngle(targetPosition - _npc.Body.Position);
            RotateTowardsAngle(angle);
        }

        private void RotateTowardsAngle(float angle)
        {
            SetRotationTarget(angle);
            RotateTowardsRotationTarget();
        }

        private void SetRotationTarget(float rotation)
        {
            _targetRotation = rotation;
            _startRotatingAt = DateTime.UtcNow;
            _isIdleRotation = false;
        }

        /// <summary>
        /// WrapAngle keeps the difference in [-π, π], so the NPC turns the short way. The step is
        /// RotationSpeed / 3 for idle turns, FastRotationSpeed while running, and RotationSpeed
        /// otherwise; for example, a 20 degree turn at 7.5 degrees per step takes 7.5, 7.5, then a
        /// snap for the last 5.
        /// </summary>
        private void RotateTowardsRotationTarget()
        {
            var relativeRotation = MathHelper.WrapAngle(_targetRotation - _npc.Body.Rotation);
            var angleDiff = Math.Abs(relativeRotation);
            if (angleDiff < 0.0001f)
            {
                return;
            }

            _rotationDirection = Math.Sign(relativeRotation);
            var rotationSpeed = _isIdleRotation
                ? RotationSpeed / 3
                : IsRunning ? FastRotationSpeed : RotationSpeed;

            if (angleDiff <= rotationSpeed)
            {
                _npc.Body.Rotation = _targetRotation;
            }
            else
            {
                _npc.Body.Rotation += _rotationDirection * rotationSpeed;
            }

            // Keeps the body awake in the physics world after its rotation is changed directly.
            _npc.Body.Awake = true;
        }

        private bool HasReachedRotationTarget()
        {
            // Within 0.1 degrees.
            return (Math.Abs(MathHelper.ToDegrees(MathHelper.WrapAngle(_targetRotation - _npc.Body.Rotation))) < 0.1f);
        }

        private bool HasReachedMovementTarget()
        {
            return (_npc.SquaredDistanceTo(ref _targetPosition) < 0.01f);
        }

        /// <summary>
        /// If the target lies more than MaxViewAngle away from the NPC's facing, the NPC only turns
        /// this tick; no velocity is applied, so Update then zeroes the published velocities.
        /// </summary>
        private void MoveTowardsTarget()
        {
            RotateTowardsTarget();

            if (Math.Abs(_npc.RelativeAngleTo(_targetPosition)) > MaxViewAngle)
            {
                // Don't pursue if the target has gone behind the enemy
                return;
            }
            
            // An active dash overrides both walking and running speed.
            var speed = _dashState == SpecialAttackState.Active
                ? _npc.NpcDetail.Dash.Speed
                : IsRunning ? RunningSpeed : WalkingSpeed;
            SetSeekVelocity(speed);

            AvoidVelocity = _avoidanceSteerer.GetAvoidanceVector(speed, SeekVelocity);

            CombinedVelocity = MyMath.TruncateVector(SeekVelocity + AvoidVelocity, speed);
            ApplySlither(speed);
            _npc.Body.ApplyConstantLinearVelocity(CombinedVelocity);
            _hasMovedTowardsTarget = true;
        }

        /// <summary>
        /// Flanking takes precedence over darting, and darting takes precedence over a straight
        /// line to the target.
        /// </summary>
        private void SetSeekVelocity(float speed)
        {
            if (TryFlank(speed))
                return;

            if (TryDart(speed))
                return;

            SeekVelocity = (_targetPosition - _npc.Body.Position).Resized(speed);
        }

        private bool WillAvoidFixture(Fixture fixture)
        {
            return ((int)fixture.CollisionCategories & (int)Category.Cat31) > 0; // hasObjectToAvoid category
        }

        /// <summary>
        /// A flank starts only when _targetPlayer.RelativeAngleTo(_npc) is within 20 degrees. It
        /// then continues until that angle exceeds a tolerance that grows as the NPC closes in: at
        /// 10.5 units the modifier is 0.5, so the tolerance is halfway between 80 and 23 degrees,
        /// which is 51.5.
        /// </summary>
        private bool TryFlank(float speed)
        {
            var canFlank = _npc.NpcDetail.CanFlank;
            if (canFlank && _mode == BehaviourMode.Hunting && _canSeeTargetPlayer && !IsAttacking)
            {
                const float MinDistance = 1; // distance at which npc stops flanking the player and jumps right at them
                const float MaxDistance = 20; // distance at which npc starts flanking
                const float MinAngle = 0.40142572f; // 23 degrees
                const float MaxAngle = 1.3962634f; // 80 degrees

                var angleModifier = MathHelper.Clamp((_npc.DistanceTo(_targetPlayer) - MinDistance) / (MaxDistance - MinDistance), 0, 1);
                var angleTolerance = MathHelper.Lerp(MaxAngle, MinAngle, angleModifier);

                var relativeAngle = _targetPlayer.RelativeAngleTo(_npc);
                // Side hysteresis: during a flank, the side flips only once the angle passes 5
                // degrees toward the other side; a new flank picks its side from the sign of the
                // angle.
                _isFlankingLeft = (IsFlanking ? relativeAngle > (_isFlankingLeft ? -1 : 1) * MathHelper.Pi / 36 : relativeAngle >= 0); // 5 degrees is a minimum tolerance
                IsFlanking = Math.Abs(relativeAngle) < (IsFlanking ? angleTolerance : MathHelper.Pi / 9);

                if (IsFlanking)
                {
                    var flankingDirection = _isFlankingLeft ? 1 : -1;
                    // Example: an angle at half the tolerance on the flanking side gives 0.5, so
                    // the NPC veers 45 degrees off the direct line; at 0 it veers 60 degrees, and
                    // at the tolerance 30.
                    var lerpAmount = Math.Max(flankingDirection * relativeAngle / angleTolerance, 0); // [0.0, 1.0]
                    var newAngleDifference = MathHelper.Lerp(MathHelper.Pi / 3, MathHelper.Pi / 6, lerpAmount);
                    // The offset is subtracted on the flanking side, so left and right flanks
                    // curve in opposite directions.
                    var angle = MyMath.VectorToAngle(_targetPosition - _npc.Body.Position) - flankingDirection * newAngleDifference;

                    SeekVelocity = MyMath.AngleToVector(angle, speed);
                }
            }
            else
            {
                IsFlanking = false;
            }

            return IsFlanking;
        }

        /// <summary>
        /// Counts down by UpdateRate only while TryDart runs past its early returns.
        /// </summary>
        private float _dartDuration;
        private int _dartDirection; // 0 is forward, negative is to the right, positive is to the left

        /// <summary>
        /// Swings the seek direction 45 degrees to one side of the line to the target. Outside a
        /// dash, a side dart of 0.25 to 0.5 seconds alternates with a straight run of 0.5 to 0.75
        /// seconds; during dash build-up the NPC swaps sides every 0.2 seconds; while a dash is
        /// active it runs straight for 0.5-second spans.
        /// </summary>
        private bool TryDart(float speed)
        {
            if (!_npc.NpcDetail.CanDart || _mode != BehaviourMode.Hunting)
                return false;

            // Don't mess with charging behaviour
            if (IsAttacking)
                return false;

            // Don't bother when stationary
            if (_npc.Body.LinearVelocity.LengthSquared() < Math.Pow(0.125, 2))
                return false;

            _dartDuration -= UpdateRate;
            if (_dartDuration <= 0)
            {
                switch (_dashState)
                {
                    case SpecialAttackState.BuildingUp:
                        if (_dartDirection == 0)
                        {
                            _dartDirection = MyRandom.Instance.NextBoolean() ? -1 : 1;
                        }
                        else
                        {
                            _dartDirection = _dartDirection > 0
                                ? -1
                                : 1;
                        }

                        _dartDuration = 0.2f;
                        break;
                    case SpecialAttackState.Active:
                        _dartDirection = 0;
                        _dartDuration = 0.5f;
                        break;
                    default:
                        if (_dartDirection == 0)
                        {
                            _dartDirection = MyRandom.Instance.NextBoolean() ? -1 : 1;
                            _dartDuration = MyRandom.Instance.NextSingle(0.25f, 0.5f);
                        }
                        else
                        {
                            _dartDirection = 0;
                            _dartDuration = MyRandom.Instance.NextSingle(0.5f, 0.75f);
                        }
                        break;
                };
            }

            // The direction (-1, 0 or 1) times 45 degrees is added to the bearing to the target.
            var dartAngle = _dartDirection * MathHelper.PiOver4;
            var relativeAngle = MyMath.VectorToAngle(_targetPosition - _npc.Body.Position) + dartAngle;
            SeekVelocity = MyMath.FastAngleToVector(relativeAngle, speed);
            return true;
        }

        /// <summary>
        /// Turns CombinedVelocity by -SlitherAmount, 0 or +SlitherAmount, depending on the sine
        /// phase, while keeping the given speed.
        /// </summary>
        private void ApplySlither(float speed)
        {
            if (_npc.NpcDetail.SlitherAmount <= 0)
                return;

            // Don't slither when we're standing still because that's weird.
            if (_npc.Body.LinearVelocity.LengthSquared() < Math.Pow(0.125, 2))
                return;

            // Rounding the sine gives 1 above 0.5, -1 below -0.5 and 0 in between, so the NPC
            // moves straight for part of each cycle.
            var angle = MyMath.VectorToAngle(CombinedVelocity);

            // Convert the sine into an integer (-1, 0, or 1).
            var slitherDirection = MathF.Round(MyMath.FastSin(_slitherAngle));

            // Slightly change the final velocity.
            CombinedVelocity = MyMath.FastAngleToVector(angle + (slitherDirection * _npc.NpcDetail.SlitherAmount), speed);
            
            // One slither cycle is 2 PI radians.
            var addition = MathHelper.TwoPi / ((_npc.NpcDetail.AnimationSpeed * 8) / (speed * UpdateRate));
            // The phase advances by 2π·speed·UpdateRate / (AnimationSpeed·8); with speed 4.5 and
            // an AnimationSpeed of 1 that is about 0.059 radians, or about 107 updates per cycle,
            // so faster movement wiggles faster.
            _slitherAngle = (_slitherAngle + addition) % MathHelper.TwoPi;
        }

        /// <summary>
        /// Bumping into another NPC while this one carries a knockback force shoves that NPC;
        /// touching a player starts or refreshes a hunt on that player.
        /// </summary>
        public void OnCollision(GameObject collidedWith)
        {
            if (collidedWith is Npc)
            {
                if (_npc.KnockbackForce != null)
                {
                    var mass = _npc.Body.Mass;
                    var momentum = _npc.KnockbackForce.Value.Length();
                    // Example: mass 3 and a knockback length of 2 give 0.2, which deals 2 shove
                    // damage with a stun length of 0.2; below 0.1 nothing happens.
                    var magnitude = ((mass * momentum) / 15f) * 0.5f;

                    if (magnitude >= 0.1f) {
                        var damageDetail = new DamageDetail(DamageType.Shove, Convert.ToInt32(magnitude * 10))
                        {
                            StunLength = magnitude * 1,
                            ContactPoint = collidedWith.Body.Position
                        };
                        ((IDamageable)collidedWith).Damage(damageDetail);
                    }
                }
            } 
            else if (collidedWith is ServerPlayer)
            {
                HuntPlayer((ServerPlayer)collidedWith);
            } 
        }

        /// <summary>
        /// During an active charge, contact damage replaces the normal attack. Otherwise, once the
        /// NPC is ready, a touching target inside the attack cone is attacked; if the target is not
        /// being touched, the NPC attacks whatever obstacle it is pressed against.
        /// </summary>
        private void TryAttackTarget()
        {
            if (_chargeState == SpecialAttackState.Active)
            {
                ApplyChargeDamage();
                return;
            }

            if (!IsReadyToAttack())
                return;

            if (!_targetPlayer.IsEnabled || _targetPlayer.IsInvincible)
                return;

            var contact = FindTargetContact();
            if (contact == null) // contact not yet made
            {
                // We can't see the player, check if we can damage objects that obstruct view
                AttackObstructingObjects();
                return;
            }

            var angleDiff = Math.Abs(_npc.RelativeAngleTo(_targetPlayer));
            if (angleDiff >= AttackRadius)
                return;

            AttackObject(_targetPlayer, contact);
        }

        /// <summary>
        /// Damages every touching physics object inside the attack cone, each one once per charge.
        /// </summary>
        private void ApplyChargeDamage()
        {
            foreach (var contactEdge in _npc.Body.ContactList.GetEnumerator())
            {
                var contact = contactEdge.Contact;

                if (!contact.IsTouching)
                    continue;

                var otherObject = contactEdge.Other.UserData as IPhysicsObject;

                // Already harmed target, or not damageable
                if (otherObject == null || _hitObjects.Contains(otherObject))
                    continue;

                var angleDiff = Math.Abs(_npc.RelativeAngleTo(otherObject));
                if (angleDiff >= AttackRadius)
                    continue;

                DamageObject(otherObject, contact);
                _hitObjects.Add(otherObject);
            }
        }

        /// <summary>
        /// Returns the first touching contact that involves the target body's fixture 0 or 1; index
        /// 1 is read whenever fixture 0 is not part of the contact.
        /// </summary>
        private Contact FindTargetContact()
        {
            foreach (var contactEdge in _npc.Body.ContactList.GetEnumerator())
            {
                var contact = contactEdge.Contact;

                if (!contact.IsTouching)
                    continue;

                if (contact.Contains(_targetPlayer.Body.FixtureList[0]) || contact.Contains(_targetPlayer.Body.FixtureList[1]))
                    return contact;
            }

            return null;
        }

        /// <summary>
        /// Shared by hunting and investigating, and bound by the same cooldown and animation timing
        /// as attacks on players.
        /// </summary>
        private void AttackObstructingObjects()
        {
            if (!IsReadyToAttack())
                return;

            var contactToAttack = FindClosestAttackableContactEdge();
            if (contactToAttack == null)
                return;

            AttackObject(contactToAttack.Other.UserData as IPhysicsObject, contactToAttack.Contact);
        }

        /// <summary>
        /// Picks the touching attackable object closest to straight ahead; the search starts at
        /// AttackRadius, so anything outside the cone is never chosen.
        /// </summary>
        private ContactEdge FindClosestAttackableContactEdge()
        {
            ContactEdge foundContactEdge = null;
            var foundAngleDiff = AttackRadius;

            foreach (var contactEdge in _npc.Body.ContactList.GetEnumerator())
            {
                var contact = contactEdge.Contact;
                if (!contact.IsTouching)
                    continue;

                var otherObject = contactEdge.Other.UserData as IPhysicsObject;
                if (otherObject == null || !otherObject.IsEnabled || !CanAttackObject(otherObject))
                    continue;

                var angleDiff = Math.Abs(_npc.RelativeAngleTo(otherObject));
                if (angleDiff >= foundAngleDiff)
                    continue;
                
                foundContactEdge = contactEdge;
                foundAngleDiff = angleDiff;
            }

            return foundContactEdge;
        }

        /// <summary>
        /// Players and enemies are excluded, and destructible tiles count only when the NPC can
        /// destroy walls or is hunting.
        /// </summary>
        private bool CanAttackObject(IPhysicsObject otherObject)
        {
            return otherObject is IDamageable
                && !(otherObject is ServerEnemy)
                && !(otherObject is Player)
                && (!(otherObject is DestructibleTile) || CanDestroyWalls || _mode == BehaviourMode.Hunting);
        }

        /// <summary>
        /// An attack takes two calls. The first starts the animation and records its start time; a
        /// later call, once IsReadyToAttack allows it between 0.15 and 0.283 seconds in, lands the
        /// damage and starts the cooldown from the animation's start.
        /// </summary>
        private void AttackObject(IPhysicsObject targetObject, Contact contact)
        {
            if (_attackStartTime == null)
            {
                _server.GameObjects.NotifyOfStateChange(_npc, ObjectState.EnemyAttacked);
                _attackStartTime = DateTime.UtcNow;
            }
            else
            {
                _lastAttackTime = _attackStartTime ?? DateTime.UtcNow;
                _attackStartTime = null;

                DamageObject(targetObject, contact);
            }
        }

        /// <summary>
        /// Knockback is applied even to objects that cannot take damage.
        /// </summary>
        private void DamageObject(IPhysicsObject targetObject, Contact contact)
        {
            var knockbackForce = _npc.NpcDetail.KnockbackForce;
            if (_chargeState == SpecialAttackState.Active) {
                knockbackForce = _npc.NpcDetail.Charge.KnockbackForce;
            }

            if (knockbackForce > 0f)
            {
                targetObject.ApplyKnockback((targetObject.Body.Position - _npc.Body.Position).Resized(knockbackForce));
            }

            var target = targetObject as IDamageable;
            if (target == null)
                return;

            // Example: a base of 15 with a charge multiplier of 2, against a player with a
            // modifier of 0.5, gives 15; Convert.ToInt32 rounds to the nearest integer, with
            // halves going to the even one.
            float damageDone = DamageDone;
            if (_chargeState == SpecialAttackState.Active)
            {
                damageDone *= _npc.NpcDetail.Charge.DamageMultiplier;
            }
            if (targetObject is Player)
            {
                damageDone *= _server.StageManager.EnemyPlayerDamageModifier;
            }
            else if (!(targetObject is ServerEnemy))
            {
                damageDone *= _npc.NpcDetail.ObjectDamageMultiplier;
            }

            // ContactAngle points opposite the NPC's facing.
            var damageDetail = new DamageDetail(DamageType.Hit, Convert.ToInt32(damageDone))
            {
                DamagedBy = _npc,
                ContactPoint = contact.GetContactPoint(),
                ContactAngle = _npc.Body.Rotation + MathHelper.Pi
            };

            target.Damage(damageDetail);
        }

        /// <summary>
        /// The cooldown uses the current MinSecondsBetweenAttacks, so starting or ending a dash
        /// changes it immediately.
        /// </summary>
        private bool IsReadyToAttack()
        {
            if ((DateTime.UtcNow - _lastAttackTime).TotalSeconds < MinSecondsBetweenAttacks)
                return false; // attack is on cooldown

            // True if the NPC had touched down and waited the required time.
            // False if the NPC hasn't touched down or hasn't waited the required time.
            // False if the NPC has exceeded the attack duration and they'll need to wait a bit more.
            if (_attackStartTime != null)
            {
                var animDuration = (DateTime.UtcNow - _attackStartTime.Value).TotalSeconds;
                if (animDuration >= MaxAttackDuration)
                {
                    _lastAttackTime = _attackStartTime.Value;
                    _attackStartTime = null;
                    return false; // animation took too long (missed), now the NPC will need to wait the required time before trying again
                }

                return animDuration >= MinAttackDelay;
            }

            return true;
        }

        private void UpdateLastCheckedPosition()
        {
            _lastCheckedTime = DateTime.UtcNow;
            _lastCheckedPosition = _npc.Body.Position;
        }

        /// <summary>
        /// Turns an audible sound into Chasing for high-priority sounds or Investigating otherwise,
        /// with an interest level that rises the further inside the audible range the NPC is.
        /// </summary>
        private void OnSoundOccurred(object sender, SoundOccurredEventArgs e)
        {
            if (e.Originator == _npc)
                return;

            SoundAlertDetail alertDetail;
            if (!_alertingSounds.TryGetValue(e.Type, out alertDetail))
                return;

            if (_mode == BehaviourMode.Hunting && !alertDetail.IsHighPriority)
                return;

            // Skip passive sounds (metal footsteps, accidental rubble sounds, etc.) if the source isn't a player.
            if (alertDetail.IsPassive && !(e.Originator is Player))
                return;

            var distance = _npc.DistanceTo(e.Position);
            if (distance >= MaxHearingDistance)
                return;

            // Find out how deaf of a sound is given distance and obstruction.
            var occluders = _audioPhysicsCalc.GetOccluderCount(_npc.Body.Position, e.Position);
            // Each occluder shrinks the audible range by a factor of 0.824: two occluders give 25
            // × 0.824² ≈ 16.97.
            var maxAudibleDistance = MaxHearingDistance * MathF.Pow(0.824f, occluders);

            if (distance >= maxAudibleDistance)
                return;

            // Example: 10 units away with no occluders and an AlertLevel of 1 gives (25 - 10) / 25
            // = 0.6.
            var interestLevel = ((maxAudibleDistance - distance) / maxAudibleDistance) * alertDetail.AlertLevel;
            if (interestLevel < InterestLevelFloor)
                return;

            // Already chasing or investigating? Only change focus if the current focus is lower than the newly found one.
            // Only change or stay at chasing if the current sound is a high-priority one.
            if (_mode == BehaviourMode.Chasing)
            {
                if (!alertDetail.IsHighPriority || interestLevel <= _interestLevel)
                    return;
            }
            else if (_mode == BehaviourMode.Investigating &&
                !alertDetail.IsHighPriority && interestLevel <= _interestLevel)
            {
                return;
            }

            _mode = alertDetail.IsHighPriority ? BehaviourMode.Chasing : BehaviourMode.Investigating;
            // The target lands within 0.25 units of the source, and movement starts at once.
            _targetPosition = e.Position + MyRandom.Instance.NextVector(MyRandom.Instance.NextSingle(0.25f));
            _startMovingAt = DateTime.UtcNow;
            _interestLevel = interestLevel;
        }

        #endregion

        #region IDisposable members

        /// <summary>
        /// Unsubscribes from SoundOccurred; until this is called, the server keeps invoking this
        /// handler.
        /// </summary>
        public void Dispose()
        {
            _server.SoundOccurred -= OnSoundOccurred;
        }

        #endregion

        #region IDamageable members

        /// <summary>
        /// Any damage ends the spawn stun at once, and then the hit's own stun may apply. Damage
        /// other than a shove sends an NPC that is not already hunting a visible target to
        /// investigate a point 1.5 units along ContactAngle plus π, at full interest.
        /// </summary>
        public void OnDamage(DamageDetail damageDetail)
        {
            if (_hasSpawnStun)
            {
                _stunnedUntil = DateTime.UtcNow;
                _hasSpawnStun = false;
            }

            ApplyStun(damageDetail);

            if (damageDetail.Type == DamageType.Shove)
                return;

            // Don't reset the target if we're already hunting it (target is already found in that case)
            // If we're not hunting, go after the person who hurt us anyway.
            if (_mode == BehaviourMode.Hunting && CanSeePlayer(_targetPlayer))
                return;

            _mode = BehaviourMode.Investigating;
            _targetPosition = _npc.Body.Position + MyMath.AngleToVector(damageDetail.ContactAngle + MathHelper.Pi, 1.5f);

            _startMovingAt = DateTime.UtcNow;
            _interestLevel = 1;
        }

        /// <summary>
        /// A stun can only extend the current stun, never shorten it, and an active charge ignores
        /// every stun except explosions. Example: a StunLength of 0.5 with a StunFactor of 2 stuns
        /// for one second.
        /// </summary>
        private void ApplyStun(DamageDetail damageDetail)
        {
            if (damageDetail.StunLength <= 0f)
                return;

            if (_chargeState == SpecialAttackState.Active && !damageDetail.IsExplosion)
                return;

            var stunnedUntil = DateTime.UtcNow.AddSeconds(damageDetail.StunLength * _npc.NpcDetail.StunFactor);
            if (_stunnedUntil < stunnedUntil)
                _stunnedUntil = stunnedUntil;
        }

        #endregion
    }
}
