/*
 * A server-side computer-controlled player that picks a behaviour mode each tick: idle, covering a
 * leader, engaging, fleeing, or detouring to a power-up. Update calls InternalUpdate, which
 * decrements the cooldown timers, updates the reload and avoidance helpers, moves the bot for its
 * current mode, and then turns it toward _targetRotation. Movement methods find enemies and
 * power-ups through physics AABB queries into the shared _queryResults buffer and check line of
 * sight with ray casts. Steering forces come from BotSteerer and AvoidanceSteerer and reach the
 * body through ApplyVelocity. Collision, damage, shove, death and ammo events can switch the mode,
 * shove, or change weapons between ticks.
 */
using System;
using System.Collections.Generic;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Damage;
using FinalDays.Server.Services;
using FinalDays.Server.Services.GameObjects;
using FinalDays.Server.Services.GameObjects.Behaviours;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Models.GameObjects {
    /// <summary>
    /// Several methods write the aim state (_targetRotation, _maxRotationSpeed), and
    /// RotateTowardsTarget reads it once per tick; whichever method writes it last in a tick
    /// decides where the bot turns.
    /// </summary>
    internal class BotPlayer : ServerPlayer {
        /// <summary>
        /// Keeps its default unless the Steam helper was initialised at construction; Dispose
        /// disconnects only when it differs from ulong.MinValue.
        /// </summary>
        private ulong _steamId;
        /// <summary>
        /// Ticks left before TrySpawn may spawn the bot; set from MyRandom.Next(60, 120) in the
        /// constructor and zeroed by SpawnWithoutOthers.
        /// </summary>
        private int _spawnCountdown;
        private bool _willSpawnWithoutOthers;
        private readonly AvoidanceSteerer _avoidanceSteerer;
        private readonly BotSteerer _steerer;
        private readonly FixtureDistanceComparer _distanceComparer;
        /// <summary>
        /// Counts ticks since the last shot and stops at int.MaxValue so it cannot overflow;
        /// IsTimeToFire compares against it.
        /// </summary>
        private int _firingDelayCounter;
        private readonly ReloadManager _reloadManager;
        private readonly AimingAccuracyManager _aimingAccuracyManager;
        private float _targetRotation;
        /// <summary>
        /// Current turn rate in radians per tick, eased toward the wanted rate by
        /// RotateTowardsTarget.
        /// </summary>
        private float _rotationVelocity;
        private float _maxRotationSpeed;
        /// <summary>
        /// Flee destination: the last point of the current flee path, or null when a new path must
        /// be planned.
        /// </summary>
        private Vector2? _targetPosition;
        private GameObject _attackTarget;
        /// <summary>
        /// Ticks until TryEngageEnemy searches again for a target; InternalUpdate decrements it
        /// every unpaused tick.
        /// </summary>
        private int _attackTimeout;
        /// <summary>
        /// Ticks since line of fire to _attackTarget was last confirmed; set to -1 on acquisition
        /// so the same tick's increment brings it to 0.
        /// </summary>
        private int _attackTargetLastSeen;
        private GameObject _itemTarget;
        private int _itemTimeout;
        /// <summary>
        /// Radius squared of the current fixture query, stored before the query runs so the
        /// callbacks can cut the square AABB down to a circle.
        /// </summary>
        private float _queryDistanceThresholdSquared;
        /// <summary>
        /// Shared countdown for path replanning in Engage and Flee; its meaning depends on the
        /// mode.
        /// </summary>
        private int _seekTimeout;
        private int _idleRotationCountdown;
        /// <summary>
        /// Shoves inside the current window; it resets to zero once _shoveTimeout runs out.
        /// </summary>
        private int _shoveCounter;
        private int _shoveTimeout;
        /// <summary>
        /// Set by ApplyVelocity; Update clears the debug vectors when it is still false after
        /// InternalUpdate.
        /// </summary>
        private bool _didApplyVelocity;
        private BehaviourMode _mode;

        /// <summary>
        /// Player followed in Cover mode; TryCover stops the bot once this player is disabled.
        /// </summary>
        public ServerPlayer Leader { get; private set; }

        /// <summary>
        /// Seek, avoidance and final velocity from the last tick that applied movement, kept for
        /// inspection; zero on ticks without movement.
        /// </summary>
        public Vector2 SeekVelocity { get; private set; }

        public Vector2 AvoidVelocity { get; private set; }

        public Vector2 CombinedVelocity { get; private set; }

        public LineSegment? LeftObstacleRay {
            get => _avoidanceSteerer.LeftObstacleRay;
        }

        public LineSegment? RightObstacleRay {
            get => _avoidanceSteerer.RightObstacleRay;
        }

        public LineSegment? AvoidRay {
            get => _avoidanceSteerer.AvoidRay;
        }
        
        public List<Point> Path {
            get => _steerer.Path;
        }

        public int NextPathIndex {
            get => _steerer.NextPathIndex;
        }

        public bool IsLeading { get; private set; }

        /// <summary>
        /// Threat search radius. CanStopFleeing uses this minus 5, and the flee distance threshold
        /// is kept between this minus 10 and this minus 5.
        /// </summary>
        private const float MaxEnemyDistance = 15f;

        /// <summary>
        /// Flee distance passed to the position finder; TryFlee moves it in 2.5 steps between 5 and
        /// 10.
        /// </summary>
        private float _fleeDistanceThreshold = 7.5f;

        /// <summary>
        /// The query and ray-cast callbacks are stored as delegate fields once, so the frequent
        /// queries reuse them instead of converting a method group on every call.
        /// </summary>
        private readonly Func<Fixture, bool> _doesBlockEvadeFunc;

        private readonly Func<Fixture, bool> _threatQueryCallbackFunc;

        private readonly Func<Fixture, bool> _itemQueryCallbackFunc;

        private readonly Func<Fixture, bool> _doesBlockShotFunc;

        private readonly Func<Fixture, bool> _doesBlockSightToEnemyFunc;

        private readonly Func<Fixture, bool> _doesBlockSightFunc;

        /// <summary>
        /// Reusable result buffer. Each PopulateNearbyFixtures call clears and refills it, so any
        /// new query overwrites the previous results.
        /// </summary>
        private readonly List<Fixture> _queryResults = new List<Fixture>();

        /// <summary>
        /// Creates the steering and combat helpers, subscribes to the body and player events,
        /// caches the callbacks, limits which power-ups count as worth taking, and then marks the
        /// bot ready to join.
        /// </summary>
        public BotPlayer(Services.Server.GameServer server, string name) : base(server, name) {
            _spawnCountdown = MyRandom.Instance.Next(60, 120);
            _mode = BehaviourMode.Idle;
            _avoidanceSteerer = new AvoidanceSteerer(server, this, 0.46875f, WillAvoidFixture, 0.5f);
            _steerer = new BotSteerer(server, this);
            _distanceComparer = new FixtureDistanceComparer(this);
            _reloadManager = new ReloadManager(this);
            _aimingAccuracyManager = new AimingAccuracyManager(this);

            Body.OnCollision += OnCollision;
            ShoveFinished += OnShoveFinished;
            Damaged += OnDamaged;
            Killed += OnKilled;
            AmmoAcquired += OnAmmoAcquired;

            _threatQueryCallbackFunc = ThreatQueryCallback;
            _itemQueryCallbackFunc = ItemQueryCallback;
            _doesBlockShotFunc = DoesBlockShot;
            _doesBlockSightToEnemyFunc = DoesBlockSightToEnemy;
            _doesBlockSightFunc = DoesBlockSight;
            _doesBlockEvadeFunc = DoesBlockEvade;

            // Health is worth taking only if at least 20 below the maximum (e.g. at most 80 with a
            // maximum of 100). Armour needs 10 below its maximum. Both require a power-up Age of
            // at least 3, and pipe bombs are never taken.
            CanPickUpPowerUpStrategy[PowerUpType.Health] = p => Health <= PerkDetail.MaxHealth - 20 && IsHealthOldEnough(p);
            CanPickUpPowerUpStrategy[PowerUpType.Armour] = p => Armour <= PerkDetail.MaxArmour - 10 && IsHealthOldEnough(p);
            CanPickUpPowerUpStrategy[PowerUpType.PipeBomb] = p => false;

            ReadyToJoin();
            if (SteamServerHelper.IsInitialised) {
                _steamId = SteamServerHelper.ConnectUnauthenticatedUser(name);
            }
        }

        /// <summary>
        /// Shared age check for health and armour; the cast assumes the power-up passed in is a
        /// ServerPowerUp.
        /// </summary>
        private static bool IsHealthOldEnough(PowerUp p) {
            return ((ServerPowerUp)p).Age >= 3f;
        }

        /// <summary>
        /// Skips the countdown and the wait for other players, for the next spawn only: TrySpawn
        /// clears the flag after spawning.
        /// </summary>
        public void SpawnWithoutOthers() {
            _willSpawnWithoutOthers = true;
            _spawnCountdown = 0;
        }

        /// <summary>
        /// Called repeatedly. It acts only for a disabled, joined bot in ReadyToRespawn and takes
        /// one countdown step per call, so a countdown of 2 spawns on the third eligible call. It
        /// then still waits until some player is enabled, unless SpawnWithoutOthers was used.
        /// </summary>
        public void TrySpawn() {
            if (IsEnabled || PlayerState != PlayerState.ReadyToRespawn || !HasJoined) {
                return;
            }

            if (_spawnCountdown >= 1) {
                _spawnCountdown--;
                return;
            }

            if (!_willSpawnWithoutOthers && Server.EnabledPlayers.Count == 0) {
                return;
            }

            Spawn();
            _willSpawnWithoutOthers = false;
        }

        public void Cover(ServerPlayer player) {
            ResetBehaviour();
            _mode = BehaviourMode.Cover;
            Leader = player;
        }

        /// <summary>
        /// IsLeading makes FinishSeekingItem return to Engage, not Cover, and makes OnKilled reset
        /// the bot.
        /// </summary>
        public void Lead() {
            ResetBehaviour();
            _mode = BehaviourMode.Engage;
            IsLeading = true;
        }

        public void Stop() {
            ResetBehaviour();
        }

        /// <summary>
        /// Clears the mode, path and attack state, but not the item target or _itemTimeout.
        /// </summary>
        private void ResetBehaviour() {
            _mode = BehaviourMode.Idle;
            _steerer.ClearPath();
            _targetPosition = null;
            Leader = null;
            _attackTarget = null;
            _attackTimeout = 0;
            _seekTimeout = 0;
            IsLeading = false;
        }

        /// <summary>
        /// The benchmark covers only the bot logic; it is paused before base.Update.
        /// </summary>
        public override void Update() {
            ServerBenchmarks.Bots.Start();
            _didApplyVelocity = false;
            InternalUpdate();

            if (!_didApplyVelocity) {
                SeekVelocity = Vector2.Zero;
                AvoidVelocity = Vector2.Zero;
                CombinedVelocity = Vector2.Zero;
                _avoidanceSteerer.ClearDebug();
            }

            ServerBenchmarks.Bots.Pause();
            base.Update();
        }

        /// <summary>
        /// Nothing advances while the server is paused, so the timers freeze. RotateTowardsTarget
        /// runs after TryMoveBot so that it uses the aim chosen this tick.
        /// </summary>
        private void InternalUpdate() {
            if (Server.IsPaused) {
                return;
            }
            _aimingAccuracyManager.Update();
            if (_firingDelayCounter < int.MaxValue) {
                _firingDelayCounter++;
            }

            if (_attackTimeout > 0) {
                _attackTimeout--;
            }

            if (_itemTimeout > 0) {
                _itemTimeout--;
            }

            // The shove counter clears only when the timeout reaches zero, so shoves less than 60
            // ticks apart add up.
            if (_shoveTimeout > 0) {
                _shoveTimeout--;
                if (_shoveTimeout == 0) {
                    _shoveCounter = 0;
                }
            }

            _reloadManager.Update();
            _avoidanceSteerer.Update();
            TryMoveBot();
            RotateTowardsTarget();
        }

        /// <summary>
        /// Dispatches on _mode. A disabled bot drops its path and flee target. InternalUpdate does
        /// not read the return value.
        /// </summary>
        private bool TryMoveBot() {
            if (!IsEnabled) {
                _steerer.ClearPath();
                if (_targetPosition.HasValue) {
                    _targetPosition = null;
                }
                return false;
            }

            switch (_mode) {
                case BehaviourMode.Idle:
                    return false;
                case BehaviourMode.Cover:
                    return TryCover();
                case BehaviourMode.Engage:
                    return TryEngage();
                case BehaviourMode.Flee:
                    return TryFlee();
                case BehaviourMode.SeekItem:
                    return TrySeekItem();
                default:
                    return false;
            }
        }

        /// <summary>
        /// A power-up detour comes first. While walking to the leader the bot faces its travel
        /// direction and shoots only when not reloading. Once beside the leader it faces an enemy,
        /// or else looks around at random.
        /// </summary>
        private bool TryCover() {
            if (!Leader.IsEnabled) {
                Stop();
                return false;
            }

            if (TryStartSeekingItem()) {
                return true;
            }

            var hasReachedLeader = _steerer.TryCover(Leader, out Vector2 force);
            // Rotation follows the steering only while the bot is still travelling, so at the
            // leader it keeps the aim from TryEngageEnemy or the idle turn.
            ApplyVelocity(force, !hasReachedLeader);

            if (hasReachedLeader) {
                if (TryEngageEnemy()) {
                    ResetIdleRotation();
                }
                else {
                    UpdateIdleRotation();
                }
            }
            else {
                ResetIdleRotation();
                if (!_reloadManager.IsReloading) {
                    TryEngageEnemy();
                }
            }

            return true;
        }

        /// <summary>
        /// Each idle call counts down. At zero the bot picks a random turn of 45 to 180 degrees
        /// either way at up to 2 degrees per tick, then rerolls the countdown.
        /// </summary>
        private void UpdateIdleRotation() {
            _idleRotationCountdown--;
            if (_idleRotationCountdown > 0) {
                return;
            }

            var delta = MyRandom.Instance.NextSingle(MathHelper.PiOver4, MathHelper.Pi);
            if (MyRandom.Instance.NextBoolean()) {
                delta *= -1;
            }

            _targetRotation = MathHelper.WrapAngle(_targetRotation + delta);
            _maxRotationSpeed = MathHelper.TwoPi / 180f;

            ResetIdleRotation();
        }

        /// <summary>
        /// Rerolls to 120–239 only when the count has fallen below 120; otherwise it keeps the
        /// current count. Any active tick therefore guarantees at least 120 idle ticks before the
        /// next random turn.
        /// </summary>
        private void ResetIdleRotation() {
            if (_idleRotationCountdown < 120) {
                _idleRotationCountdown = MyRandom.Instance.Next(120, 240);
            }
        }

        /// <summary>
        /// A detour starts only for a visible item when there is no attack target or the target is
        /// within 7.5 units.
        /// </summary>
        private bool TryStartSeekingItem() {
            if (!TryFindItem()) {
                return false;
            }

            if (!CanStartSeekingItem()) {
                return false;
            }

            _mode = BehaviourMode.SeekItem;
            return TrySeekItem();
        }

        /// <summary>
        /// Any failure drops the item and sets _itemTimeout. Because FinishSeekingItem nulls the
        /// target, TryFindItem finds nothing until that timeout runs out: 90 ticks after fleeing
        /// threats, 180 after a pathing failure.
        /// </summary>
        private bool TrySeekItem() {
            if (!TryFindItem()) {
                FinishSeekingItem();
                return false;
            }

            if (_steerer.TryEvadeThreats(out var threatAvoidance)) {
                _itemTimeout = 90;
                FinishSeekingItem();
                return false;
            }

            if (!_steerer.SetPathIfChanged(_itemTarget.Body.Position)) {
                _itemTimeout = 180;
                FinishSeekingItem();
                return false;
            }

            var followResult = _steerer.TryFollowPath(out Vector2 force);
            if (followResult is FollowPathResult.Failed or FollowPathResult.NoPath) {
                _itemTimeout = 180;
                FinishSeekingItem();
                return false;
            }

            ApplyVelocity(force);
            // Called after ApplyVelocity so that aiming at an enemy overrides facing the direction
            // of travel.
            TryEngageEnemy();

            return true;
        }

        /// <summary>
        /// Leader is not cleared, so a covering bot resumes following the same player.
        /// </summary>
        private void FinishSeekingItem() {
            _itemTarget = null;
            _steerer.ClearPath();
            _mode = IsLeading ? BehaviourMode.Engage : BehaviourMode.Cover;
            _seekTimeout = 0;
        }

        /// <summary>
        /// Item detours take priority. Idle looking-around runs only when the bot neither engaged
        /// nor moved along a path.
        /// </summary>
        private bool TryEngage() {
            if (TryStartSeekingItem()) {
                return true;
            }

            var hasEngaged = TryEngage(out Vector2 force, out var setRotation);
            ApplyVelocity(force, setRotation);

            if (hasEngaged || setRotation) {
                ResetIdleRotation();
            }
            else {
                UpdateIdleRotation();
            }

            return hasEngaged;
        }

        /// <summary>
        /// With an enemy in sight the bot stops pathing and evades. If the evasion direction is
        /// blocked within 0.5 units it switches to Flee. Otherwise _seekTimeout counts down, and on
        /// expiry the bot tops up a low clip and paths to the nearest enemy or takeable power-up.
        /// </summary>
        private bool TryEngage(out Vector2 force, out bool setRotation) {
            force = Vector2.Zero;
            setRotation = false;

            if (TryEngageEnemy()) {
                _steerer.ClearPath();
                // Holds off the next replanning for 60 ticks after contact.
                _seekTimeout = 60;
                force = _steerer.EvadeThreats();
                // Probes 0.5 units along the evasion force with DoesBlockEvade; being hemmed in
                // there counts as cornered.
                if (force.LengthSquared() > 0 && Server.PhysicsWorld.DoesRayCastCollide(Body.Position, Body.Position + force.Resized(0.5f), _doesBlockEvadeFunc)) {
                    SwitchToFlee();
                    return false;
                }
                return true;
            }

            // Decremented only on ticks with no enemy engaged. While reloading the bot returns
            // zero force and does not replan.
            _seekTimeout--;
            if (_reloadManager.IsReloading) {
                return false;
            }

            if (_seekTimeout <= 0) {
                // Reloads early when the clip is below the weapon's green level. If the reload
                // starts, this tick ends without planning a path.
                if (!_reloadManager.IsReloading && CurrentWeapon.CanReload && CurrentWeapon.ClipAmmo < CurrentWeapon.Detail.GreenClipLevel) { 
                    TryReload();
                    if (_reloadManager.IsReloading) {
                        return false;
                    }
                }
                Vector2? target = null;
                var distance = float.MaxValue;
                // Linear scan by squared distance. Candidates standing on a MaskTile are skipped.
                foreach (var gameObject in Server.GameObjects) {
                    if (!IsEngageTarget(gameObject) || Server.MapManager.Map.GetTile(gameObject.Body.Position) is MaskTile) {
                        continue;
                    }

                    var testDistance = SquaredDistanceTo(gameObject);
                    if (testDistance >= distance) {
                        continue;
                    }

                    target = gameObject.Body.Position;
                    distance = testDistance;
                }

                if (!target.HasValue) {
                    // With nothing to chase during a stage, the first map sensor becomes the
                    // destination. Otherwise the bot retries in 60 ticks and reloads meanwhile.
                    if (Server.StageManager.IsStageInProgress && Server.MapManager.Map.Sensors.Count > 0) {
                        target = Server.MapManager.Map.Sensors[0].Body.Position;
                    }
                    else {
                        _seekTimeout = 60;
                        if (!_reloadManager.IsReloading && CurrentWeapon.CanReload) {
                            TryReload();
                        }
                        return false;
                    }
                }
                // The path is re-planned every 180 ticks while following it.
                _seekTimeout = 180;
                if (!_steerer.SetPath(target.Value)) {
                    return false;
                }
            }

            var followPathResult = _steerer.TryFollowPath(out force);
            if (followPathResult != FollowPathResult.Following) {
                // Arriving early shortens the wait, e.g. arriving with 150 ticks left triggers a
                // replan after 30.
                if (followPathResult == FollowPathResult.Finished && _seekTimeout > 30) {
                    _seekTimeout = 30;
                }
                return false;
            }

            // Rotation follows the path only while the bot is actually following one.
            setRotation = true;
            return true;
        }

        /// <summary>
        /// Enabled enemies always count. Power-ups count only when they have landed and pass the
        /// pick-up rules.
        /// </summary>
        private bool IsEngageTarget(GameObject gameObject) {
            if (!gameObject.IsEnabled) {
                return false;
            }

            if (gameObject is ServerEnemy) {
                return true;
            }

            if (gameObject is PowerUp { IsFlying: false } powerUp && CanPickUpPowerUp(powerUp)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts an enabled physics object in collision category 4, 6, 30 or 31 as a wall for the
        /// evasion probe.
        /// </summary>
        private bool DoesBlockEvade(Fixture fixture) {
            if ((fixture.CollisionCategories & (Category.Cat4 | Category.Cat6 | Category.Cat30 | Category.Cat31)) != 0) {
                if (fixture.Body.UserData is IPhysicsObject physicsObject) {
                    return physicsObject.IsEnabled;
                }
            }

            return false;
        }

        /// <summary>
        /// 7.5 * 7.5 = 56.25 is compared against the squared distance, so an attack target nearer
        /// than 7.5 units still allows the detour.
        /// </summary>
        private bool CanStartSeekingItem() {
            if (_itemTarget == null) {
                return false;
            }

            return _attackTarget == null || SquaredDistanceTo(_attackTarget) < 7.5f * 7.5f;
        }

        /// <summary>
        /// A vanished target forces an immediate rescan. Otherwise the bot rescans every 75–90
        /// ticks and keeps the earlier target between scans, even if it is no longer the nearest.
        /// </summary>
        private bool TryFindItem() {
            if (_itemTarget != null && !_itemTarget.IsEnabled) {
                _itemTarget = null;
                _itemTimeout = 0;
            }

            if (_itemTimeout <= 0) {
                _itemTarget = FindItemTarget();
                _itemTimeout = MyRandom.Instance.NextInclusive(75, 90);
            }

            return _itemTarget != null;
        }

        /// <summary>
        /// Nearest takeable power-up within 8 units that no light occluder hides; returns null if
        /// there is none.
        /// </summary>
        private GameObject FindItemTarget() {
            PopulateNearbyFixtures(_itemQueryCallbackFunc, 8f);
            _queryResults.Sort(_distanceComparer);
            foreach (var fixture in _queryResults) {
                if (fixture.Body.UserData is GameObject gameObject && !Server.PhysicsWorld.DoesRayCastCollide(Body.Position, fixture.Body.Position, _doesBlockSightFunc)) {
                    return gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps the attack target, aims at it and shoots when aligned. Losing the target waits
        /// 12–18 ticks before a new search; finding none retries after 9–15. A repeat of the same
        /// target is rechecked after 30 ticks, a new one after 150.
        /// </summary>
        private bool TryEngageEnemy() {
            if (_attackTarget is { IsEnabled: false }) {
                _attackTarget = null;
                _attackTimeout = MyRandom.Instance.NextInclusive(12, 18);
            }

            if (_attackTimeout <= 0) {
                var attackTarget = FindAttackTarget();

                if (attackTarget == null) {
                    _attackTarget = null;
                    _attackTimeout = MyRandom.Instance.NextInclusive(9, 15);
                    return false;
                }

                _attackTimeout = attackTarget == _attackTarget ? 30 : 150;
                _attackTarget = attackTarget;
                _attackTargetLastSeen = -1;
            }

            if (_attackTarget == null) {
                return false;
            }

            var toEnemy = _attackTarget.Body.Position - Body.Position;
            // Aim has up to ±10 degrees of random jitter each tick, and the turn rate is capped at
            // 15 degrees per tick.
            _targetRotation = MyMath.VectorToAngle(toEnemy) + MyRandom.Instance.NextSingle(-MathHelper.Pi / 18.0f, MathHelper.Pi / 18.0f);
            _maxRotationSpeed = MathHelper.Pi / 12f;
            _attackTargetLastSeen++;
            // The line of fire is re-tested only when _attackTimeout + _attackTargetLastSeen
            // exceeds 30. After a repeat acquisition (timeout 30) the sum stays at 30 on ticks
            // where both counters move, so that window relies on FindAttackTarget's own check.
            if (_attackTargetLastSeen > 0 && _attackTimeout + _attackTargetLastSeen > 30 && !Server.PhysicsWorld.DoesRayCastCollide(Body.Position, _attackTarget.Body.Position, _doesBlockShotFunc)) {
                _attackTargetLastSeen = 0;
            }

            // After more than 30 ticks without a clear line the bot stops shooting, and the
            // timeout drops to at most 90 so it searches again sooner.
            if (_attackTargetLastSeen > 30) {
                if (_attackTimeout > 90) {
                    _attackTimeout = 90;
                }
                return true;
            }

            // Firing cone half-angle is atan((radius + 1.5) / distance), with radius 0.5 for
            // non-enemies. For example radius 0.5 at distance 10 gives atan(0.2), about 11.3
            // degrees. The cone is measured from the jittered target rotation.
            var attackAngle = MathF.Atan((((_attackTarget as ServerEnemy)?.NpcDetail.Radius ?? 0.5f) + 1.5f) / toEnemy.Length());
            if (Math.Abs(MathHelper.WrapAngle(_targetRotation - Body.Rotation)) < attackAngle) {
                TryShoot();
            }

            return true;
        }

        /// <summary>
        /// Nearest enabled enemy within 15 units with a clear line of fire; returns null when none
        /// qualifies.
        /// </summary>
        private GameObject FindAttackTarget() {
            PopulateNearbyThreats(MaxEnemyDistance);
            _queryResults.Sort(_distanceComparer);
            foreach (var fixture in _queryResults) {
                if (Server.PhysicsWorld.DoesRayCastCollide(Body.Position, fixture.Body.Position, _doesBlockShotFunc)) {
                    continue;
                }

                if (fixture.Body.UserData is GameObject gameObject) {
                    return gameObject;
                }
            }

            return null;
        }
        
        private void PopulateNearbyThreats(float distance) {
            PopulateNearbyFixtures(_threatQueryCallbackFunc, distance);
        }

        /// <summary>
        /// Queries a square box around the bot; the callbacks apply the circular distance test.
        /// Each callback returns true so the query continues over every overlapping fixture.
        /// </summary>
        private void PopulateNearbyFixtures(Func<Fixture, bool> queryFunc, float distance) {
            var aabb = new AABB(Body.Position - new Vector2(distance), Body.Position + new Vector2(distance));
            _queryDistanceThresholdSquared = distance * distance;
            _queryResults.Clear();
            Server.PhysicsWorld.QueryAABB(queryFunc, ref aabb);
        }

        private bool ThreatQueryCallback(Fixture fixture) {
            if (fixture.Body.UserData is ServerEnemy { IsEnabled: true } && SquaredDistanceTo(fixture.Body.Position) <= _queryDistanceThresholdSquared) {
                _queryResults.Add(fixture);
            }
            return true;
        }

        private bool ItemQueryCallback(Fixture fixture) {
            if (fixture.Body.UserData is PowerUp { IsEnabled: true, IsFlying: false } powerUp && CanPickUpPowerUp(powerUp) && SquaredDistanceTo(fixture.Body.Position) <= _queryDistanceThresholdSquared) {
                _queryResults.Add(fixture);
            }
            return true;
        }

        /// <summary>
        /// Mask tiles and enabled shootable objects other than enemies block a shot, so one enemy
        /// never shields another.
        /// </summary>
        private bool DoesBlockShot(Fixture fixture) {
            var userData = fixture.Body.UserData;
            if (userData is MaskTile) {
                return true;
            }

            if (userData is IPhysicsObject physicsObject && physicsObject is IShootable && physicsObject is not ServerEnemy && physicsObject.IsEnabled) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A reload is abandoned if the clip still holds ammo. An empty clip triggers a reload
        /// instead of a shot.
        /// </summary>
        private void TryShoot() {
            _reloadManager.CancelIfAmmoInClip();
            if (_reloadManager.IsReloading || IsShoving) {
                return;
            }

            if (!CurrentWeapon.Detail.IsTimeToFire(false, true, _firingDelayCounter)) {
                return;
            }

            if (CurrentWeapon.IsClipEmpty) {
                TryReload();
                return;
            }

            FireCurrentWeapon();
            // Semi-automatic weapons restart the counter anywhere from -2 to 2, so the fire rate
            // jitters slightly.
            _firingDelayCounter = CurrentWeapon.Detail.IsAutomatic ? 0 : MyRandom.Instance.NextInclusive(-2, 2);
            ObjectDamager.ApplyDamage(CurrentWeapon.Detail, _aimingAccuracyManager.AimingAngleVariation);
            _aimingAccuracyManager.ApplyFiringPenalty();
        }

        /// <summary>
        /// Picks the highest-index occupied slot, so later slots are preferred.
        /// </summary>
        private void SelectBestWeapon() {
            for (var i = AmmoInventory.TotalSlots - 1; i >= 0; i--) {
                if (AmmoInventory[i] == null) {
                    continue;
                }

                SelectWeapon(i);
                break;
            }
        }

        /// <summary>
        /// Reselecting the current slot does nothing. Leaving an empty weapon clears its slot. A
        /// switch resets the reload and firing state, adds an accuracy penalty and notifies
        /// clients.
        /// </summary>
        private void SelectWeapon(int index) {
            if (index == WeaponIndex) {
                return;
            }

            if (CurrentWeapon?.IsOutOfAmmo == true) {
                AmmoInventory.ClearSlot(WeaponIndex);
            }

            WeaponIndex = index;
            _firingDelayCounter = 0;
            _reloadManager.Reset();
            _aimingAccuracyManager.ApplyAmmoSwitchPenalty();
            Server.GameObjects.NotifyOfStateChange(this, ObjectState.PlayerSwitchedGun);
        }

        /// <summary>
        /// During a shove the reload is only paused; OnShoveFinished retries it. A weapon that is
        /// out of ammo is discarded and the best remaining one selected.
        /// </summary>
        private void TryReload() {
            if (_reloadManager.IsReloading) {
                return;
            }

            if (IsShoving) {
                _reloadManager.Pause();
                return;
            }

            if (CurrentWeapon.IsOutOfAmmo) {
                AmmoInventory.ClearSlot(WeaponIndex);
                SelectBestWeapon();
                return;
            }

            if (!CurrentWeapon.CanReload) {
                return;
            }

            _reloadManager.Start();
            Server.NotifyOfSound(SoundEffectType.PistolReload, this);
            Server.GameObjects.NotifyOfStateChange(this, _reloadManager.GetObjectState());
        }

        /// <summary>
        /// Flees until no threat within 10 units has clear sight of the bot, then returns to Engage
        /// with an immediate replan.
        /// </summary>
        private bool TryFlee() {
            if (CanStopFleeing()) {
                _mode = BehaviourMode.Engage;
                _seekTimeout = 0;
                return false;
            }

            _seekTimeout--;
            // Replans when there is no destination, the path is empty, or 180 ticks have passed.
            if (!_targetPosition.HasValue || _steerer.Path.IsEmpty() || _seekTimeout <= 0) {
                var availableTargetPositions = Server.MapManager.PositionFinder.GetFleePositions(_targetPosition, _fleeDistanceThreshold);

                // Eight candidates widen the flee distance and fewer than four narrow it, within 5
                // to 10. For example 7.5 becomes 10, and then drops back to 7.5 when three are
                // returned.
                if (availableTargetPositions.Count == 8) {
                    _fleeDistanceThreshold = Math.Min(_fleeDistanceThreshold + 2.5f, MaxEnemyDistance - 5f);
                }
                else if (availableTargetPositions.Count < 4) {
                    _fleeDistanceThreshold = Math.Max(_fleeDistanceThreshold - 2.5f, MaxEnemyDistance - 10f);
                }

                if (!_steerer.SetPath(availableTargetPositions, 0) || _steerer.Path.IsEmpty()) {
                    _targetPosition = null;
                    return false;
                }

                _targetPosition = _steerer.Path[_steerer.Path.Count - 1].ToVector2();
                _seekTimeout = 180;
            }

            var result = _steerer.TryFollowPath(out Vector2 force);
            switch (result) {
                case FollowPathResult.Following:
                    ApplyVelocity(force);
                    if (!_reloadManager.IsReloading) {
                        TryEngageEnemy();
                    }
                    return true;
                // Arrival or a missing path clears the destination so the next tick replans. A
                // failed follow keeps it until the timeout.
                case FollowPathResult.Finished:
                case FollowPathResult.NoPath:
                    _targetPosition = null;
                    break;
            }

            return false;
        }

        /// <summary>
        /// Unlike DoesBlockSight, mask tiles do not hide an enemy here. With no threats nearby the
        /// loop never runs and fleeing stops.
        /// </summary>
        private bool CanStopFleeing() {
            PopulateNearbyThreats(MaxEnemyDistance - 5f);

            foreach (var queryResult in _queryResults) {
                if (!Server.PhysicsWorld.DoesRayCastCollide(Body.Position, queryResult.Body.Position, _doesBlockSightToEnemyFunc)) {
                    return false;
                }
            }
            
            return true;
        }
        
        private bool DoesBlockSightToEnemy(Fixture fixture) {
            return fixture.Body.UserData is ILightOccluder && fixture.Body.UserData is not MaskTile;
        }

        private bool DoesBlockSight(Fixture fixture) {
            return fixture.Body.UserData is ILightOccluder;
        }
        
        /// <summary>
        /// Adds player separation and truncates the sum to length 1; the length before normalising
        /// chooses between run (above 0.9) and walk. For example seek (0.6, 0) plus separation (0,
        /// 0.3) has length about 0.67, so the bot walks. With setRotation the steerer's rotation is
        /// copied even when no force applied.
        /// </summary>
        private void ApplyVelocity(Vector2 seekVelocity, bool setRotation = true) {
            seekVelocity = (seekVelocity + _steerer.GetPlayerSeparation()).Truncated(1f);

            var seekDistance = seekVelocity.Length();
            if (seekDistance > 0f) {
                seekVelocity.Normalize();
                var avoidanceVector = _avoidanceSteerer.GetAvoidanceVector(1f, seekVelocity);
                var combinedVelocity = seekVelocity + avoidanceVector;
                var inputs = seekDistance > 0.9f ? PlayerInputs.Run : PlayerInputs.None;
                var speed = GetSpeedFromInputs(inputs, combinedVelocity);
                var resizedVelocity = combinedVelocity.Resized(speed);
                Body.ApplyConstantLinearVelocity(resizedVelocity);
                SeekVelocity = seekVelocity;
                AvoidVelocity = avoidanceVector;
                CombinedVelocity = resizedVelocity;
                _didApplyVelocity = true;
            }

            if (setRotation) {
                _targetRotation = _steerer.TargetRotation;
                _maxRotationSpeed = _steerer.RotationSpeed;
            }
        }

        /// <summary>
        /// Avoidance steers around categories 6, 30 and 31; category 4, which the evasion probe
        /// checks, is left out here.
        /// </summary>
        private bool WillAvoidFixture(Fixture fixture) {
            return (fixture.CollisionCategories & (Category.Cat6 | Category.Cat30 | Category.Cat31)) != 0;
        }

        /// <summary>
        /// Eases toward _targetRotation and snaps once within 0.01 radians. The wanted rate is
        /// capped at _maxRotationSpeed and, within 45 degrees, scaled down proportionally, but
        /// never below 0.5 degrees. For example 22.5 degrees at a 15-degree cap gives 7.5.
        /// </summary>
        private void RotateTowardsTarget() {
            if (!IsEnabled) {
                return;
            }

            var angleDelta = MathHelper.WrapAngle(_targetRotation - Body.Rotation);
            var absDelta = Math.Abs(angleDelta);
            if (absDelta < 0.01f) {
                TargetRotation = _targetRotation;
                _rotationVelocity = 0f;
                return;
            }

            var clampedDelta = MathHelper.Clamp(angleDelta, -_maxRotationSpeed, _maxRotationSpeed);

            if (absDelta < MathHelper.Pi / 4f) {
                clampedDelta *= absDelta / (MathHelper.Pi / 4f);
                if (Math.Abs(clampedDelta) < MathHelper.Pi / 180f / 2f) {
                    clampedDelta = MathHelper.Clamp(angleDelta, -MathHelper.Pi / 180f / 2f, MathHelper.Pi / 180f / 2f);
                }
            }

            // The turn rate changes by at most 1 degree per tick when speeding up, but 2 degrees
            // when it must slow down because it already exceeds the wanted rate in that direction.
            var maxDelta = (_rotationVelocity < 0f && _rotationVelocity < clampedDelta) || (_rotationVelocity > 0f && _rotationVelocity > clampedDelta) ? MathHelper.Pi / 90f : MathHelper.Pi / 180f;

            var roundedDelta = MathHelper.Clamp(clampedDelta - _rotationVelocity, -maxDelta, maxDelta);
            _rotationVelocity += roundedDelta;
            // Writes the inherited TargetRotation, not Body.Rotation, although the error above is
            // measured from Body.Rotation.
            TargetRotation += _rotationVelocity;
        }

        /// <summary>
        /// Opens a door that is not already opening when it lies within 75 degrees of the facing.
        /// Shoves an enemy that touches the sensor fixture. Returns true in every case so the
        /// contact is kept.
        /// </summary>
        private bool OnCollision(Fixture localFixture, Fixture otherFixture, FarseerPhysics.Dynamics.Contacts.Contact contact) {
            switch (otherFixture.Body.UserData) {
                case ServerDoor { IsOpening: false } door:
                    if (Math.Abs(RelativeAngleTo(door.Body.Position)) < MathHelper.Pi / 2.4f) {
                        door.Interact(this);
                    }
                    break;
                case ServerEnemy serverEnemy:
                    if (localFixture.IsSensor && contact.IsTouching) {
                        TryShove();
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Any reload is paused for the shove. Each shove restarts a 60-tick window, so three
        /// shoves each less than 60 ticks after the last, while engaging, send the bot fleeing.
        /// </summary>
        private void TryShove() {
            if (IsShoving) {
                return;
            }

            StartShove();

            if (_reloadManager.IsReloading) {
                _reloadManager.Pause();
            }

            _shoveCounter++;
            _shoveTimeout = 60;

            if (_mode == BehaviourMode.Engage && _shoveCounter >= 3) {
                SwitchToFlee();
            }
        }

        /// <summary>
        /// Resumes a reload that was paused by the shove.
        /// </summary>
        private void OnShoveFinished(object sender, EventArgs e) {
            _aimingAccuracyManager.ApplyShovePenalty();
            if (_reloadManager.IsPaused) {
                TryReload();
            }
        }

        /// <summary>
        /// Only engaging bots flee when hurt; covering bots stay with their leader.
        /// </summary>
        private void OnDamaged(object sender, EventArgs e) {
            if (_mode == BehaviourMode.Engage) {
                SwitchToFlee();
            }
        }

        /// <summary>
        /// Only leading bots reset on death. A covering bot keeps its mode, and TryCover stops it
        /// once its leader is disabled.
        /// </summary>
        private void OnKilled(object sender, EventArgs e) {
            if (IsLeading) {
                ResetBehaviour();
            }
        }

        private void OnAmmoAcquired(object sender, EventArgs e) {
            SelectBestWeapon();
        }

        private void SwitchToFlee() {
            _mode = BehaviourMode.Flee;
            _targetPosition = null;
        }

        /// <summary>
        /// Clears any reload state left over from the old weapons before choosing the highest slot.
        /// </summary>
        public override void ResetWeapons(IEnumerable<WeaponType> weapons) {
            base.ResetWeapons(weapons);
            _reloadManager.Reset();
            SelectBestWeapon();
        }

        /// <summary>
        /// Blocks a new item search for 120 ticks after a pickup.
        /// </summary>
        public override void PickUpPowerUp(ServerPowerUp powerUp, string owner) {
            _itemTarget = null;
            _itemTimeout = 120;
            base.PickUpPowerUp(powerUp, owner);
        }

        public override void Dispose() {
            base.Dispose();
            if (_steamId != ulong.MinValue) {
                SteamServerHelper.DisconnectUser(_steamId);
            }
        }

        /// <summary>
        /// Idle makes no movement. Cover follows Leader. Engage hunts. Flee runs to distant
        /// positions. SeekItem is a temporary detour that returns to Cover or Engage.
        /// </summary>
        private enum BehaviourMode {
            Idle,
            Cover,
            Engage,
            Flee,
            SeekItem
        }
    }
}
