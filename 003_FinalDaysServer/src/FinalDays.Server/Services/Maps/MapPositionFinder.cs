/*
 * Picks spawn, respawn and flee points on the current map. It draws candidates from the map's
 * placeholder lists or from random cells, and rejects any candidate where a 0.65 by 0.65 box
 * centred on it overlaps a non-sensor, enabled physics fixture in the chosen collision categories.
 * Every obstruction test goes through IsPositionObstructed, which stores the mask and a result
 * flag in fields that a physics-world callback reads, so an instance must not be used by two
 * searches at once. Furthest-position searches score each free candidate by its squared distance
 * to the nearest object to avoid, and keep the highest score.
 */
using System;
using System.Collections.Generic;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Services.Server;
using FinalDays.Server.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps
{
    internal class MapPositionFinder
    {
        private readonly GameServer _server;
        private readonly MapManager _mapManager;

        /// <summary>
        /// Scratch list of candidate positions. TryGetRandomPosition and GetFleePositions both
        /// refill it and remove picked entries, so its contents mean nothing between calls.
        /// </summary>
        private readonly List<Vector2> _positions = new List<Vector2>();
        /// <summary>
        /// Scratch list of objects to keep away from, either players or enabled enemies, refilled
        /// at the start of each search.
        /// </summary>
        private readonly List<GameObject> _tempObjects = new List<GameObject>();
        /// <summary>
        /// The list that GetFleePositions returns. A caller holding it will see it cleared and
        /// refilled by the next call.
        /// </summary>
        private readonly List<Vector2> _results = new List<Vector2>();

        /// <summary>
        /// Created once from the callback method so each physics query reuses the same delegate
        /// instead of allocating a new one.
        /// </summary>
        private readonly Func<Fixture, bool> _isPositionObstructedCallbackFunc;
        
        /// <summary>
        /// Set by IsPositionObstructed just before the query and read by the callback; together
        /// with _isObstructed these fields carry state between the two.
        /// </summary>
        private Category _collisionMask;
        private bool _isObstructed;
        
        public MapPositionFinder(GameServer server, MapManager mapManager)
        {
            _server = server;
            _mapManager = mapManager;
            _isPositionObstructedCallbackFunc = IsPositionObstructedCallback;
        }

        public Vector2 GetRandomPlayerPosition()
        {
            return GetRandomPositionWithinPlaceholders(MapPlaceholderType.Player);
        }

        public Vector2 GetRandomEnemyPosition()
        {
            return GetRandomPositionWithinPlaceholders(MapPlaceholderType.Enemy);
        }

        /// <summary>
        /// Draws uniform random points one unit inside each edge (x from 1 to Width-2, y from 1 to
        /// Height-2) and tests them against every category. The loop ends only when an unobstructed
        /// point is found.
        /// </summary>
        public Vector2 GetRandomPosition()
        {
            Vector2 position;

            do
            {
                position = new Vector2(
                    MyRandom.Instance.NextSingleInclusive(1.0f, _mapManager.Map.Width - 2.0f),
                    MyRandom.Instance.NextSingleInclusive(1.0f, _mapManager.Map.Height - 2.0f));
            }
            while (IsPositionObstructed(position));

            return position;
        }

        /// <summary>
        /// Uses the placeholder list for the type, and falls back to a map-wide random point only
        /// when that list is empty. When every placeholder is obstructed, it still returns a
        /// placeholder, nudged as below, instead of searching the whole map.
        /// </summary>
        public Vector2 GetRandomPositionWithinPlaceholders(
            MapPlaceholderType placeholderType,
            Category? collisionMaskOverride = null)
        {
            var placeholders = _mapManager.Map.Placeholders[placeholderType];

            if (placeholders.IsEmpty())
                return GetRandomPosition();

            if (!TryGetRandomPosition(placeholderType, out var position, collisionMaskOverride))
            {
                // At this point position holds the last placeholder tested, because
                // TryGetRandomPosition assigns it before each obstruction check.
                Logger.Instance.Warn($"Ran out of unobstructed positions for {placeholderType}!");

                // Fallback to slightly shift the last tried placeholder position
                position.X += MyRandom.Instance.NextSingleInclusive(-0.1f, 0.1f);
                position.Y += MyRandom.Instance.NextSingleInclusive(-0.1f, 0.1f);
            }

            return position;
        }

        /// <summary>
        /// Unlike GetRandomPositionWithinPlaceholders, this always uses the type's default mask.
        /// Any failure, including all placeholders being blocked, yields a fresh map-wide random
        /// point.
        /// </summary>
        public Vector2 GetRandomPosition(MapPlaceholderType placeholderType)
        {
            return TryGetRandomPosition(placeholderType, out var position) ? position : GetRandomPosition();
        }

        /// <summary>
        /// Samples placeholders without replacement: it picks a random index, returns that entry if
        /// it is free, and otherwise removes it and tries again, so each placeholder is tested at
        /// most once. On failure, position is the last entry tried, or zero when the list was
        /// empty.
        /// </summary>
        public bool TryGetRandomPosition(MapPlaceholderType placeholderType, out Vector2 position, Category? collisionMaskOverride = null)
        {
            var placeholders = _mapManager.Map.Placeholders[placeholderType];
            if (placeholders.IsEmpty())
            {
                position = Vector2.Zero;
                return false;
            }

            // Works on a copy so that rejected entries can be removed without touching the map's
            // own list.
            _positions.RepopulateWith(placeholders);

            // An explicit mask wins, even Category.All; otherwise GetCollisionMask chooses one
            // from the type.
            var collisionMask = collisionMaskOverride ?? GetCollisionMask(placeholderType);

            do
            {
                var index = MyRandom.Instance.Next(_positions.Count);
                position = _positions[index];

                if (!IsPositionObstructed(position, collisionMask))
                    return true;

                _positions.RemoveAt(index);
            }
            while (_positions.Count > 0);

            return false;
        }

        public Vector2 GetFurthestEnemyPosition()
        {
            if (TryGetFurthestEnemyPosition(out var position))
                return position;

            // The fallback below returns a random enemy placeholder without any obstruction check.
            Logger.Instance.Warn("GetFurthestEnemyPosition: Ran out of unobstructed positions!");

            // Could not find unobstructed position: get any position and hope for the best
            var enemyPositions = _mapManager.Map.Placeholders[MapPlaceholderType.Enemy];
            return enemyPositions[MyRandom.Instance.Next(enemyPositions.Count)];
        }

        /// <summary>
        /// With no enabled players there is nothing to measure from, so any free enemy placeholder
        /// is taken at random. Otherwise the free enemy placeholder whose nearest player is
        /// furthest away wins.
        /// </summary>
        public bool TryGetFurthestEnemyPosition(out Vector2 result)
        {
            _tempObjects.RepopulateWith(_server.EnabledPlayers);

            if (_tempObjects.IsEmpty())
                return TryGetRandomPosition(MapPlaceholderType.Enemy, out result);

            return TryFindFurthestPosition(MapPlaceholderType.Enemy, _tempObjects, out result);
        }

        /// <summary>
        /// Collects up to 8 flee targets whose nearest enabled enemy is at least distanceThreshold
        /// away; distances are compared squared, so the default of 10 becomes 100. The previous
        /// flee position is the first candidate if it is still free; otherwise a player placeholder
        /// is drawn. The returned list always holds at least one entry.
        /// </summary>
        public List<Vector2> GetFleePositions(Vector2? lastFleePosition, float distanceThreshold = 10)
        {
            _results.Clear();

            _tempObjects.Clear();
            foreach (var gameObject in _server.GameObjects)
            {
                if (gameObject is ServerEnemy && gameObject.IsEnabled)
                    _tempObjects.Add(gameObject);
            }

            // With no enemies to flee from, a single free player placeholder is returned and no
            // threshold applies.
            if (_tempObjects.IsEmpty())
            {
                _results.Add(GetRandomPositionWithinPlaceholders(
                    MapPlaceholderType.Player, ~(Category.Cat2 | Category.Cat4 | Category.Cat5)));
                return _results;
            }

            var distanceThresholdSqr = MyMath.Sqr(distanceThreshold);

            var furthestPosition = lastFleePosition.HasValue &&
                                   !IsPositionObstructed(lastFleePosition.Value, ~(Category.Cat2 | Category.Cat4 | Category.Cat5))
                ? lastFleePosition.Value
                : GetRandomPositionWithinPlaceholders(MapPlaceholderType.Player,
                    ~(Category.Cat2 | Category.Cat4 | Category.Cat5));
            // furthestDistance starts as this first candidate's score, so a later sample replaces
            // it only if it is strictly further.
            var furthestDistance = GetSquaredDistanceToNearestObject(furthestPosition, _tempObjects);
            
            if (furthestDistance >= distanceThresholdSqr)
                _results.Add(furthestPosition);

            var i = 1;
            
            _positions.Clear();
            // Every cell the pathfinder marks with 1 becomes a candidate. The grid is rescanned on
            // each call.
            for (var y = 0; y < _mapManager.Map.Height; y++)
            {
                for (var x = 0; x < _mapManager.Map.Width; x++)
                {
                    if (_mapManager.PathFinder.GetCell(x, y) == 1)
                        _positions.Add(new Vector2(x, y));
                }
            }

            if (_positions.Count == 0)
                Logger.Instance.Warn("GetFleePositions: No unobstructed positions!");

            // i starts at 1 and is incremented before each sample, so at most 31 cells are scored.
            // Each pick is removed, so no cell is scored twice; the loop also stops once 8 results
            // exist.
            while (_positions.Count > 0 && i < 32 && _results.Count < 8)
            {
                i++;

                var index = MyRandom.Instance.Next(_positions.Count);
                var position = _positions[index];
                _positions.RemoveAt(index);
                var distance = GetSquaredDistanceToNearestObject(position, _tempObjects);

                if (distance >= distanceThresholdSqr)
                    _results.Add(position);

                if (distance > furthestDistance)
                {
                    furthestDistance = distance;
                    furthestPosition = position;
                }
            }

            // When nothing met the threshold, the best candidate seen is used even though it is
            // closer than asked.
            if (_results.Count == 0)
                _results.Add(furthestPosition);

            Logger.Instance.Debug($"GetFleePositions: {_results.Count} results" +
                                  $", {i} attempts, furthestDistance={Math.Sqrt(furthestDistance):0.0}, threshold={distanceThreshold}");

            return _results;
        }

        /// <summary>
        /// The fallback below returns a random player placeholder without any obstruction check.
        /// </summary>
        public Vector2 GetFurthestPlayerPosition()
        {
            if (TryGetFurthestPlayerPosition(out var position))
                return position;

            Logger.Instance.Warn("GetFurthestPlayerPosition: Ran out of unobstructed positions!");

            // Could not find unobstructed position: get any position and hope for the best
            var playerPositions = _mapManager.Map.Placeholders[MapPlaceholderType.Player];
            return playerPositions[MyRandom.Instance.Next(playerPositions.Count)];
        }

        /// <summary>
        /// Distance here is measured to enabled enemies. Both the Player and PlayerBackup lists are
        /// searched, and the backup winner replaces the main one only if its nearest enemy is
        /// strictly further. With no enemies, a random free Player placeholder is chosen using the
        /// default mask.
        /// </summary>
        private bool TryGetFurthestPlayerPosition(out Vector2 result, Category collisionMask = Category.All)
        {
            _tempObjects.Clear();
            foreach (var gameObject in _server.GameObjects)
            {
                if (gameObject is ServerEnemy && gameObject.IsEnabled)
                    _tempObjects.Add(gameObject);
            }

            if (_tempObjects.IsEmpty())
                return TryGetRandomPosition(MapPlaceholderType.Player, out result);

            result = Vector2.Zero;
            var found = false;
            var furthestDistance = float.MinValue;

            if (TryFindFurthestPosition(MapPlaceholderType.Player, collisionMask, _tempObjects,
                out var position, out var distance))
            {
                found = true;
                result = position;
                furthestDistance = distance;
            }

            if (TryFindFurthestPosition(MapPlaceholderType.PlayerBackup, collisionMask, _tempObjects,
                out position, out distance))
            {
                if (!found || distance > furthestDistance)
                {
                    found = true;
                    result = position;
                }
            }
            return found;
        }

        /// <summary>
        /// Applies the type's default mask and discards the winning distance.
        /// </summary>
        private bool TryFindFurthestPosition(
            MapPlaceholderType type,
            List<GameObject> objectsToAvoid,
            out Vector2 result)
        {
            return TryFindFurthestPosition(
                type,
                GetCollisionMask(type),
                objectsToAvoid,
                out result,
                out _);
        }

        /// <summary>
        /// Scans every placeholder of the type and scores the free ones. Only a strictly larger
        /// score replaces the current best, so on a tie the earlier entry in list order stays.
        /// Returns false when the list is empty or all of its entries are obstructed.
        /// </summary>
        private bool TryFindFurthestPosition(
            MapPlaceholderType type,
            Category collisionMask,
            List<GameObject> objectsToAvoid,
            out Vector2 result,
            out float furthestDistance)
        {
            result = Vector2.Zero;
            var found = false;
            furthestDistance = float.MinValue;

            foreach (var position in _mapManager.Map.Placeholders[type])
            {
                if (IsPositionObstructed(position, collisionMask))
                    continue;

                var distance = GetSquaredDistanceToNearestObject(position, objectsToAvoid);
                if (distance <= furthestDistance)
                    continue;

                result = position;
                furthestDistance = distance;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Returns float.MaxValue for an empty list, which makes such a position beat any other in
        /// a furthest-position comparison.
        /// </summary>
        private float GetSquaredDistanceToNearestObject(Vector2 position, List<GameObject> gameObjects)
        {
            var nearestSquaredDistance = float.MaxValue;
            foreach (var gameObject in gameObjects)
            {
                var squaredDistance = gameObject.SquaredDistanceTo(ref position);
                if (squaredDistance < nearestSquaredDistance)
                    nearestSquaredDistance = squaredDistance;
            }
            return nearestSquaredDistance;
        }

        /// <summary>
        /// Enemy placeholders, and any type whose numeric value is 512 or more, ignore fixtures in
        /// categories 2 and 30. All other types test against every category.
        /// </summary>
        private static Category GetCollisionMask(MapPlaceholderType type)
        {
            return type == MapPlaceholderType.Enemy || (int)type >= 512
                ? ~(Category.Cat2 | Category.Cat30)
                : Category.All;
        }

        private bool IsPositionObstructed(Vector2 position, Category collisionMask = Category.All)
        {
            // Both fields are reset before the query because the callback reports only through
            // them.
            _isObstructed = false;
            _collisionMask = collisionMask;

            var aabb = new AABB(position, 0.65f, 0.65f);

            _server.PhysicsWorld.QueryAABB(_isPositionObstructedCallbackFunc, ref aabb);

            return _isObstructed;
        }

        /// <summary>
        /// The physics query keeps going while this returns true. Sensors, fixtures outside the
        /// mask and bodies whose IPhysicsObject is disabled are skipped; the first other fixture
        /// marks the spot obstructed and stops the query.
        /// </summary>
        private bool IsPositionObstructedCallback(Fixture fixture)
        {
            if (fixture.IsSensor)
                return true;

            if ((fixture.CollisionCategories & _collisionMask) == 0)
                return true;

            if (fixture.Body.UserData is IPhysicsObject obj && !obj.IsEnabled)
                return true;

            _isObstructed = true;
            return false;
        }
    }
}
