/*
 * Produces a bot player's movement forces: following a tile path, taking cover near a leader,
 * fleeing visible threats and keeping apart from other players. SetPath or SetPathIfChanged fills
 * the tile path through the map's path finder. TryFollowPath then walks that path one node at a
 * time, returning a unit seek velocity and updating TargetRotation for the caller to apply.
 * TryCover builds on the same path state: it picks a random reachable spot near the leader, paths
 * there and, once arrived, returns the threat-evasion force instead. The collision, threat and
 * sight filters are stored once as delegates in the constructor and passed to physics world
 * queries.
 */
using System;
using System.Collections.Generic;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.GameObjects.Behaviours
{
    class BotSteerer
    {
        /// <summary>
        /// Players closer than this push the bot away in GetPlayerSeparation.
        /// </summary>
        private const float SeparationRadius = 1.25f;

        private readonly GameServer _server;
        private readonly BotPlayer _bot;
        /// <summary>
        /// Tile coordinates filled by the path finder; following skips index 0, and the list is
        /// cleared on arrival, on failure or when there is no path.
        /// </summary>
        private readonly List<Point> _path = new List<Point>();

        private int _nextPathIndex;
        /// <summary>
        /// Number of TryFollowPath calls spent heading for the current node; after 120 the path is
        /// abandoned.
        /// </summary>
        private int _pathNodeDuration;

        // Cover state.
        private GameObject _coverObject;
        private Vector2 _coverOrigin;
        private Vector2 _coverTarget;
        private bool _hasReachedCoverArea;
        private int _coverPathingFailCount;
        /// <summary>
        /// How far the bot or the leader may move from the cover origin before the cover spot is
        /// chosen again; it is also the distance inside which threat push starts to grow.
        /// </summary>
        private const float CoverRadius = 4.0f;
        private const float MaxCoverTargetRadius = 3;
        private const float MinCoverTargetRadius = 2;
        /// <summary>
        /// Distance at which a path node or cover target counts as reached, and the gap kept
        /// between a cover target and a blocking fixture.
        /// </summary>
        private const float CoverTargetThreshold = 0.5f;

        public const float MaxEvadeDistance = 5f;
        
        private readonly Func<Fixture, bool> _willEvadeObjectFunc;
        private readonly Func<Fixture, bool> _doesBlockSightFunc;
        private readonly Func<Fixture, bool> _canCollideWithFunc;

        public List<Point> Path => _path;
        public int NextPathIndex => _nextPathIndex;
        public float TargetRotation { get; private set; }
        public float RotationSpeed { get; private set; }

        private bool HasPath => _path.Count > 0;
        private Maps.Map Map => _server.MapManager.Map;
        
        public BotSteerer(GameServer server, BotPlayer bot)
        {
            _server = server;
            _bot = bot;

            _canCollideWithFunc = CanCollideWith;
            _willEvadeObjectFunc = WillEvadeObject;
            _doesBlockSightFunc = DoesBlockSight;
        }

        public void ClearPath()
        {
            _path.Clear();
        }

        public bool SetPathIfChanged(Vector2 targetPosition)
        {
            // Keeps the current path when it already ends on the target's tile, which avoids a new
            // search, and returns true as if pathing succeeded.
            if (HasPath && _path[_path.Count - 1] == Maps.MapPathFinder.GetTilePosition(targetPosition))
            {
                return true;
            }

            return SetPath(targetPosition);
        }

        public bool SetPath(Vector2 targetPosition, int maxGridAge = -1)
        {
            var timestamp = TimerHelper.GetTimestamp();
            // The path finder writes into _path directly, so contents left after a failed search
            // are cleared below, and an empty path then means failure.
            var foundPath = _server.MapManager.PathFinder.TryFindPath(_bot.Body.Position, targetPosition, _path, maxGridAge);
            var pathfindTime = TimerHelper.GetSecondsElapsedSince(timestamp);

            if (!foundPath)
            {
                _path.Clear();
            }

            if (_path.IsEmpty())
            {
                DebugChat($"Path find failed! ({targetPosition})");
                return false;
            }

            // A one-node path means the start and the goal share a tile; clearing it reports
            // success with nothing to follow, so TryFollowPath returns NoPath.
            if (_path.Count == 1)
            {
                _path.Clear();
                DebugChat($"Already at path target ({targetPosition})");
                return true;
            }

            DebugChat($"Pathing to: {targetPosition} (length={_path.Count}, took {pathfindTime * 1000000:#,##0}µs)");
            // Node 0 is the start of the path, so following begins at node 1 with a fresh node
            // timer.
            _nextPathIndex = 1;
            _pathNodeDuration = 0;

            return true;
        }

        public bool SetPath(List<Vector2> targetPositions, int maxGridAge = -1)
        {
            var timestamp = TimerHelper.GetTimestamp();
            // Same flow as the single-target overload, but the path finder chooses among several
            // goals; the goal it reached is the last node.
            var foundPath = _server.MapManager.PathFinder.TryFindPath(_bot.Body.Position, targetPositions, _path, maxGridAge);
            var pathfindTime = TimerHelper.GetSecondsElapsedSince(timestamp);

            if (!foundPath)
            {
                _path.Clear();
            }

            if (_path.IsEmpty())
            {
                DebugChat("Multi-target path find failed!");
                return false;
            }

            if (_path.Count == 1)
            {
                DebugChat($"Already at a path target ({_path[0]})");
                _path.Clear();
                return true;
            }

            DebugChat($"Pathing to: {_path[_path.Count - 1]} (length={_path.Count}, took {pathfindTime * 1000000:#,##0}µs)");
            _nextPathIndex = 1;
            _pathNodeDuration = 0;

            return true;
        }

        public FollowPathResult TryFollowPath(out Vector2 seekVelocity)
        {
            seekVelocity = Vector2.Zero;

            if (_path.IsEmpty())
            {
                // We have no path. Callers should use this to try and make a new one.
                return FollowPathResult.NoPath;
            }

            _pathNodeDuration++;

            if (_pathNodeDuration > 120)
            {
                DebugChat($"Took too long to get to next node");
                _path.Clear();
                return FollowPathResult.Failed;
            }

            // Path points are tile coordinates and are compared directly with world positions.
            var distance = _bot.DistanceTo(new Vector2(_path[_nextPathIndex].X, _path[_nextPathIndex].Y));

            // Stop if bot strays too far from its path.
            if (distance > 3f)
            {
                DebugChat($"Strayed too far from path");
                _path.Clear();
                return FollowPathResult.Failed;
            }

            var lastPoint = _path[_nextPathIndex];

            // Within 0.5 of the node the bot moves on to the next one; for example, a 4-node path
            // finishes once node 3 is reached, because the index becomes 4, which equals Count.
            if (distance < CoverTargetThreshold)
            {
                _nextPathIndex++;
                _pathNodeDuration = 0;

                if (_nextPathIndex >= _path.Count)
                {
                    DebugChat($"Reached path end");
                    _path.Clear();

                    return FollowPathResult.Finished;
                }

                lastPoint = _path[_nextPathIndex];
            }

            // The seek velocity has unit length; callers scale it.
            seekVelocity = (new Vector2(lastPoint.X, lastPoint.Y) - _bot.Body.Position).Normalized();

            // Facing looks up to three nodes ahead so turning starts before corners; with 6 nodes
            // and next index 4, it aims at node 5.
            var rotationIndex = Math.Min(_nextPathIndex + 3, _path.Count - 1);
            var rotationPoint = _path[rotationIndex];
            var rotationVelocity = new Vector2(rotationPoint.X, rotationPoint.Y) - _bot.Body.Position;

            SetRotation(MyMath.VectorToAngle(rotationVelocity));

            return FollowPathResult.Following;
        }

        private void DebugChat(string message)
        {
        }

        /// <summary>
        /// Returns true while the bot counts as in cover near the leader. The force is the path
        /// seek vector while travelling, the evasion force once in cover, and zero otherwise.
        /// </summary>
        public bool TryCover(GameObject leader, out Vector2 force)
        {
            // The leader moving away invalidates our area.
            // And if we cannot reach our destination, also reset state.
            // This means we retry pathing again.
            force = Vector2.Zero;
            
            // Moving more than CoverRadius from the origin after arriving drops the cover state
            // and clears _coverObject, so a new spot is picked below.
            if (_hasReachedCoverArea && _bot.DistanceTo(_coverOrigin) > CoverRadius)
            {
                _hasReachedCoverArea = false;
                _coverObject = null;
            }

            // Picks a new origin when the leader changes or moves more than CoverRadius from the
            // old origin.
            if (_coverObject != leader || leader.DistanceTo(_coverOrigin) > CoverRadius)
            {
                _coverObject = leader;
                _coverOrigin = leader.Body.Position;

                // If we have previously reached the cover area when the whole area moves we still satisfy cover conditions.
                if (_hasReachedCoverArea && _bot.DistanceTo(_coverOrigin) <= CoverRadius && !DoesRayCastCollide(_bot.Body.Position, _coverOrigin))
                {
                    return true;
                }

                // Random distance between 2 and 3, a random offset sized by it, and the result
                // snapped to a clamped tile position.
                var coverDistance = MyRandom.Instance.NextSingleInclusive(MinCoverTargetRadius, MaxCoverTargetRadius);
                var maxOffset = MyRandom.Instance.NextVector(coverDistance);

                _coverTarget = Map.GetClampedTilePosition(_coverOrigin + maxOffset).ToVector2();

                var rayVector = _coverTarget - _coverOrigin;
                var rayLength = rayVector.Length();
                var rayExtendedLength = rayLength + CoverTargetThreshold;
                // The ray is extended by CoverTargetThreshold past the target, so a target sitting
                // right against a wall is also caught.
                var rayCast = _server.PhysicsWorld.RayCastToClosest(_coverOrigin, _coverOrigin + rayVector * (rayExtendedLength / rayLength), _canCollideWithFunc);

                // If target got blocked then adjust it closer.
                if (rayCast != null)
                {
                    // Pulls the target back to the hit point minus the threshold, never below
                    // zero. For example, length 2 extended to 2.5 with hit fraction 0.6 gives 1.5
                    // − 0.5 = 1.0, which is halfway to the original target.
                    var newCoverLength = Math.Max(rayCast.Value.Fraction * rayExtendedLength - CoverTargetThreshold, 0);
                    _coverTarget = Map.GetClampedTilePosition(_coverOrigin + rayVector * (newCoverLength / rayLength)).ToVector2();
                }

                _hasReachedCoverArea = false;
                _coverPathingFailCount = 0;
                ClearPath();
            }

            // Once arrived, the only force is evasion, and the result is true even when no threat
            // is found.
            if (_hasReachedCoverArea)
            {
                TryEvadeThreats(out force);
                return true;
            }

            if (_bot.DistanceTo(_coverTarget) <= CoverTargetThreshold)
            {
                _hasReachedCoverArea = true;
                return true;
            }

            // If SetPath succeeds because the bot already shares the target's tile, the path stays
            // empty and TryFollowPath returns NoPath, which the default case handles.
            if (!HasPath)
            {
                if (!SetPath(_coverTarget))
                {
                    _coverPathingFailCount++;

                    if (_coverPathingFailCount >= 3)
                    {
                        // Too many failed pathings, fail safe and assume we've arrived already.
                        _hasReachedCoverArea = true;
                    }

                    return _hasReachedCoverArea;
                }
            }

            // Finished and NoPath return the current flag, normally false, so the next call checks
            // the distance to the target again.
            switch (TryFollowPath(out force))
            {
                case FollowPathResult.Following:
                    return false;
                case FollowPathResult.Failed:
                    // Each failed follow counts toward the same limit of 3 as failed searches; the
                    // failure cleared the path, so the next call searches again.
                    _coverPathingFailCount++;

                    if (_coverPathingFailCount >= 3)
                    {
                        // Too many failed pathings, fail safe and assume we've arrived already.
                        _hasReachedCoverArea = true;
                    }

                    return _hasReachedCoverArea;
                default:
                    return _hasReachedCoverArea;
            }
        }

        private bool DoesRayCastCollide(Vector2 startPosition, Vector2 endPosition)
        {
            return _server.PhysicsWorld.DoesRayCastCollide(startPosition, endPosition, _canCollideWithFunc);
        }

        public Vector2 EvadeThreats() => TryEvadeThreats(out var force) ? force : Vector2.Zero;
        
        public bool TryEvadeThreats(out Vector2 force)
        {
            // Look for all enemies nearby, calculate their total force.
            var aabb = new AABB(_bot.Body.Position - new Vector2(MaxEvadeDistance, MaxEvadeDistance), _bot.Body.Position + new Vector2(MaxEvadeDistance, MaxEvadeDistance));
            var threats = _server.PhysicsWorld.FindAll(ref aabb, _willEvadeObjectFunc);

            force = Vector2.Zero;
            var count = 0;

            foreach (var threat in threats)
            {
                if (!_server.PhysicsWorld.DoesRayCastCollide(_bot.Body.Position, threat.Body.Position, _doesBlockSightFunc))
                {
                    var threatVector = threat.Body.Position - _bot.Body.Position;
                    // The scale is 1 for threats at CoverRadius or farther and grows linearly
                    // inside it as 1 − min(d − 4, 0) / 1, so a threat 2 away pushes with 3.
                    var threatScale = 1 - Math.Min(threatVector.Length() - CoverRadius, 0) / (MaxEvadeDistance - CoverRadius);

                    // Subtracting turns the push away from the threat.
                    force -= threatVector.Resized(threatScale);
                    count++;
                }
            }

            // The force is averaged over visible threats; the method returns false with zero force
            // when no threat is near or all of them are hidden.
            if (count > 1)
            {
                force /= count;
            }
            
            return count > 0;
        }

        /// <summary>
        /// The box query covers a square; the squared-distance check trims it to a circle of
        /// MaxEvadeDistance without a square root.
        /// </summary>
        private bool WillEvadeObject(Fixture fixture) => IsThreat(fixture) && _bot.SquaredDistanceTo(fixture.Body.Position) <= MaxEvadeDistance * MaxEvadeDistance;

        private bool IsThreat(Fixture fixture)
        {
            // Threats are enabled enemies, enabled barrels that are about to explode and enabled
            // grenades that have landed; anything else is ignored.
            switch (fixture.Body.UserData)
            {
                case ServerEnemy enemy when enemy.IsEnabled:
                case ServerBarrel barrel when barrel.IsEnabled && barrel.IsGoingToExplode:
                case ServerGrenade grenade when grenade.IsEnabled && grenade.HasLanded:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Light occluders block sight, except MaskTile instances.
        /// </summary>
        private bool DoesBlockSight(Fixture fixture) => fixture.Body.UserData is ILightOccluder && !(fixture.Body.UserData is MaskTile);

        private bool CanCollideWith(Fixture fixture)
        {
            // Only fixtures in these categories whose body belongs to an enabled IPhysicsObject
            // block cover rays; any other fixture is passed through.
            if ((fixture.CollisionCategories & (Category.Cat3 | Category.Cat4 | Category.Cat6 | Category.Cat30 | Category.Cat31)) != 0)
            {
                if (fixture.Body.UserData is IPhysicsObject physicsObject)
                {
                    return physicsObject.IsEnabled;
                }
            }

            return false;
        }

        public Vector2 GetPlayerSeparation()
        {
            var force = Vector2.Zero;
            var count = 0;

            foreach (var player in _server.EnabledPlayers)
            {
                if (player == _bot)
                {
                    continue;
                }

                // A leading bot ignores non-leading bots, so only the followers move out of its
                // way.
                if (_bot.IsLeading && player is BotPlayer bot && !bot.IsLeading)
                {
                    continue;
                }

                var distance = player.DistanceTo(_bot);

                if (distance >= SeparationRadius)
                {
                    continue;
                }

                // The push points away from the other player and grows linearly with overlap: at
                // distance 0.5 it is (1.25 − 0.5) / 1.25 = 0.6.
                force += (_bot.Body.Position - player.Body.Position).Resized((SeparationRadius - distance) / SeparationRadius);
                count++;
            }

            // 2/3rds of the max player speed.
            if (count > 0)
            {
                force *= 0.667f / count;
            }

            return force;
        }

        /// <summary>
        /// Only stores the target and turn speed in the public properties for the caller to apply.
        /// </summary>
        private void SetRotation(float target, float speed = 0.2617994f)
        {
            // Turning is just visual, but we should ensure changes aren't too fast.
            TargetRotation = target;
            RotationSpeed = speed;
        }
    }
}
