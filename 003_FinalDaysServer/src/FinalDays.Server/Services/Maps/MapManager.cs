/*
 * Drives map loading and the live map's upkeep from the server's per-tick Update call.
 * BeginLoadingMap starts a background load. While IsLoading is set, each tick runs one loading
 * step: it polls the task until it finishes, then runs SetMap on the calling thread to rebuild the
 * world, and then creates up to 500 tile physics bodies per tick. Once the queue is empty, it runs
 * the finish callback, broadcasts the map and handles players waiting to spawn. After loading,
 * each tick sends the map to players that lack it, prunes removed map objects and processes walls
 * flagged through WallWasRemoved. Reset tears the current map down before the next one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FinalDays.Server.Services.Server;
using FinalDays.Server.Models;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Models.MapTiles;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using FinalDays.Common.Models.Packets;
using Debug = FinalDays.Common.Helpers.Debug;

namespace FinalDays.Server.Services.Maps
{
    /// <summary>
    /// Loads and stores the Map that players play in.
    /// </summary>
    partial class MapManager
    {
        private readonly GameServer _server;
        private readonly TileFactory _tileFactory;
        private readonly MapObjectFactory _mapObjectFactory;
        private readonly WallJoiner _wallJoiner;
        private readonly MapBoundaryManager _mapBoundaryManager;
        private readonly PipeCollapser _pipeCollapser;
        /// <summary>
        /// Filled by SetMap, drained 500 per tick by ContinueLoadingMap and emptied by Reset.
        /// </summary>
        private readonly Queue<PhysicsTile> _tilesWaitingForBodies = new Queue<PhysicsTile>(1024);

        /// <summary>
        /// Set to 1 when loading begins and incremented on every loading step; it is only used for
        /// the finish log line.
        /// </summary>
        private int _mapLoadTickCount;
        private Action _onFinishAction;
        private Task<MapDetail> _loadTask;
        /// <summary>
        /// Object id recorded before the new map's objects and doors are created; it is passed to
        /// each player's NetworkUpdateManager and to the broadcast MapPacket.
        /// </summary>
        private int _startingObjectId;
        
        public const string ProceduralMapPrefix = "ProcGen_";

        /// <summary>
        /// Gets the PositionFinder instance for this MapManager.
        /// </summary>
        public MapPositionFinder PositionFinder { get; }
        
        /// <summary>
        /// Gets the PathFinder instance for this MapManager.
        /// </summary>
        public MapPathFinder PathFinder { get; }
        
        /// <summary>
        /// Gets a value indicating whether the Map is currently loading.
        /// </summary>
        public bool IsLoading { get; private set; }

        /// <summary>
        /// Gets the Map currently being played.
        /// </summary>
        public Map Map { get; private set; }

        public string CurrentMapName { get; private set; }
        public int MapId { get; private set; }

        public MapManager(GameServer server)
        {
            _server = server;
            _tileFactory = new ServerTileFactory(_server);
            _mapObjectFactory = new MapObjectFactory(_server);
            _wallJoiner = new WallJoiner();
            _mapBoundaryManager = new MapBoundaryManager(_server.PhysicsWorld);
            PositionFinder = new MapPositionFinder(_server, this);
            PathFinder = new MapPathFinder(_server, this);
            _pipeCollapser = new PipeCollapser(_server);
            // The lambda reads MapId when the pipe collapses, not when the subscription is made,
            // so each event carries the current map's id.
            _pipeCollapser.PipeCollapsed += (sender, detail) => PipeDestroyed?.Invoke(this, new PipeCollapsedEventArgs(MapId, detail));
        }

        /// <summary>
        /// Loads the specified Map resource.
        /// </summary>
        public void BeginLoadingMap(MapLoader loader, Action onFinishAction)
        {
            // HasSentMap is cleared for every player, so players not covered by the final
            // broadcast still receive the map from Update once loading ends.
            CurrentMapName = loader.MapName;
            Logger.Instance.Debug("Begin loading map: " + CurrentMapName);
            IsLoading = true;
            _mapLoadTickCount = 1;
            _onFinishAction = onFinishAction;
            foreach (ServerPlayer player in _server.Players)
            {
                player.HasSentMap = false;
            }
            // LoadMap runs on a pool thread; its result is only read back on the calling thread in
            // ContinueLoadingMap.
            _loadTask = Task.Run(() => loader.LoadMap());
        }

        private void ContinueLoadingMap()
        {
            // On the first call after BeginLoadingMap the count becomes 2.
            _mapLoadTickCount++;
            if (_loadTask != null)
            {
                if (_loadTask.IsCompleted)
                {
                    if (_loadTask.IsFaulted)
                    {
                        // Rethrows the load's inner exception wrapped as a ContentLoadException.
                        throw new Microsoft.Xna.Framework.Content.ContentLoadException($"Failed to load map '{CurrentMapName}'!", _loadTask.Exception.InnerException);
                    }
                    SetMap(_loadTask.Result);
                    _loadTask = null;
                }
                // Returns even after SetMap, so body creation starts on the next tick.
                return;
            }

            if (_tilesWaitingForBodies.Count > 0)
            {
                Debug.StartStopwatch();
                // With 1800 queued tiles, the steps create 500, 500, 500 and 300 bodies, and the
                // fifth step finishes the load.
                int dequeueCount = Math.Min(_tilesWaitingForBodies.Count, 500);
                for (int i = 0; i < dequeueCount; i++)
                {
                    PhysicsTile tile = _tilesWaitingForBodies.Dequeue();
                    tile.CreatePhysicsBody();
                }
                Debug.DumpStopwatch($"Load tile bodies ({dequeueCount})");
                return;
            }

            // The finish callback runs before the map is broadcast, and IsLoading stays true until
            // the end of this block.
            _onFinishAction();
            _server.MapManager.SendMapToAllJoined(_startingObjectId);
            foreach (ServerPlayer player in _server.JoinedPlayers)
            {
                if (player.IsWaitingToSpawn)
                {
                    // Players in RespawnDelay are readied first; every player still waiting to
                    // spawn then gets a spectator position chosen at random.
                    if (player.PlayerState == PlayerState.RespawnDelay)
                    {
                        player.ReadyToRespawn();
                    }
                    player.SendPacket(new SpectatorJoinPacket(_server.MapManager.PositionFinder.GetRandomPlayerPosition(), 0f));
                }
            }
            IsLoading = false;
            Logger.Instance.Debug($"Finished loading map in {_mapLoadTickCount} ticks");
        }
        
        private void SetMap(MapDetail mapDetail)
        {
            Debug.StartStopwatch();
            // The world is reset before MapId is incremented and the starting id is read, so the
            // new map's objects are counted after any cleared state.
            _server.ResetWorld();
            MapId++;
            _startingObjectId = _server.GameObjects.PeekNextId();

            Map = new Map(mapDetail, _server.PhysicsWorld, _tileFactory, _mapObjectFactory);
            _mapBoundaryManager.CreateBoundaries(Map);

            // Walls are joined before doors are created, and PathFinder is initialised only after
            // both.
            _wallJoiner.JoinWalls(Map);
            CreateDoors();

            PathFinder.Initialise();
            Map.HasFogOfWar = mapDetail.HasFogOfWar;

            // Create tile bodies
            for (int tileIndex = 0; tileIndex < Map.Tiles.Length; tileIndex++)
            {
                MapTile tile = Map.Tiles[tileIndex];
                // Tiles that already have a body are skipped; the rest wait in the queue for
                // ContinueLoadingMap.
                if (tile is PhysicsTile physicsTile && !physicsTile.HasBody)
                {
                    _tilesWaitingForBodies.Enqueue(physicsTile);
                }
            }
            Logger.Instance.Debug($"{_tilesWaitingForBodies.Count} tile bodies waiting to be created");

            foreach (var player in _server.NetPlayers)
            {
                // Each NetPlayer is told the new id and starting object id before
                // MapChangingPacket is sent to joined players.
                player.NetworkUpdateManager.MapChanged(MapId, _startingObjectId);
            }

            _server.PacketSender.SendToAllJoined(new MapChangingPacket());

            double totalSeconds = Debug.GetStopwatchDuration();
            Logger.Instance.Debug($"Set map {CurrentMapName} ({Map.Width}x{Map.Height}, ID#{MapId}) in {totalSeconds * 1000:0.0}ms");
        }

        /// <summary>
        /// Closed-door placeholders are processed before open ones. Each door created is added as a
        /// GameObject straight away, so a later placeholder on an occupied tile is rejected.
        /// </summary>
        private void CreateDoors()
        {
            // Closed doors
            foreach (Vector2 position in Map.Placeholders[MapPlaceholderType.ClosedDoor])
            {
                CreateDoor(position, false);
            }
            
            // Open doors
            foreach (Vector2 position in Map.Placeholders[MapPlaceholderType.OpenDoor])
            {
                CreateDoor(position, true);
            }
        }

        private void CreateDoor(Vector2 position, bool isOpen)
        {
            // If no wall pair is found, the placeholder is logged and skipped, and no door is
            // created.
            if (!TryGetWallPair(position, out var wall1, out var wall2))
            {
                Logger.Instance.Warn($"Door placement at {position} is invalid or blocked!");
                return;
            }
            foreach (var door in ServerDoor.CreatePair(_server, wall1, wall2, isOpen))
            {
                AddMapObject(door);
            }
        }

        private bool TryGetWallPair(Vector2 position, out FarseerPhysics.Dynamics.Body wall1, out FarseerPhysics.Dynamics.Body wall2)
        {
            wall1 = null;
            wall2 = null;
            
            // The placeholder position is truncated here rather than rounded, unlike
            // GetTile(Vector2).
            int x = (int)position.X;
            int y = (int)position.Y;
            // First check the Door is not blocked
            if (IsDoorPlacementBlocked(x, y))
            {
                // Anything from a physics tile to a Door could be in the way, so fail
                return false;
            }

            // Then check for a wall pair
            bool success = false;
            // A door spans two free tiles between two walls. For a door at (5, 3), this branch
            // needs (6, 3) free and walls at (4, 3) and (7, 3); the branches run in order right,
            // left, down, up, and the first match wins.
            if (!IsDoorPlacementBlocked(x + 1, y)
                && TryGetWallPair(x - 1, y, x + 2, y, out wall1, out wall2))
            { // Horizontal corridor, wall to the left and right of door
                success = true;
            }
            else if (!IsDoorPlacementBlocked(x - 1, y)
                && TryGetWallPair(x + 1, y, x - 2, y, out wall1, out wall2))
            { // Horizontal corridor, wall to the right and left of door
                success = true;
            }
            else if (!IsDoorPlacementBlocked(x, y + 1)
                && TryGetWallPair(x, y - 1, x, y + 2, out wall1, out wall2))
            { // Vertical corridor, wall above and below of door
                success = true;
            }
            else if (!IsDoorPlacementBlocked(x, y - 1)
                && TryGetWallPair(x, y + 1, x, y - 2, out wall1, out wall2))
            { // Vertical corridor, wall below and above of door
                success = true;
            }
            return success;
        }

        private bool IsDoorPlacementBlocked(int x, int y)
        {
            // A tile counts as blocked when it is a CollidableTile or when a Door's MapPosition is
            // exactly (x, y), found by scanning every game object.
            if (Map.GetTile(x, y) is CollidableTile) return true;
            foreach (GameObject gameObject in _server.GameObjects)
            {
                if (gameObject is Door door && door.MapPosition.X == x && door.MapPosition.Y == y)
                {
                    return true;
                }
            }
            return false;
        }

        private bool TryGetWallPair(int x1, int y1, int x2, int y2, out FarseerPhysics.Dynamics.Body wall1,
            out FarseerPhysics.Dynamics.Body wall2)
        {
            wall1 = null;
            wall2 = null;
            // Both tiles must be CollidableTile for the pair to succeed; on failure both outs stay
            // null.
            if (!(Map.GetTile(x1, y1) is CollidableTile tile1)) return false;
            if (!(Map.GetTile(x2, y2) is CollidableTile tile2)) return false;
            wall1 = tile1.Body;
            wall2 = tile2.Body;
            return true;
        }

        /// <summary>
        /// Adds the given MapObject to LinkedObjects in the Map and as a normal GameObject.
        /// </summary>
        /// <param name="gameObject"></param>
        private void AddMapObject(GameObject gameObject)
        {
            // Objects live both in the server's GameObjects and in Map.LinkedObjects;
            // DestroyRemovedMapObjects drops them from the map list once they are flagged as
            // removed.
            gameObject.IsMapObject = true;
            Map.LinkedObjects.Add(gameObject);
            _server.GameObjects.Add(gameObject);
        }

        public void SendMapTo(NetPlayer player)
        {
            // A single-player send uses the default starting object id of 0, matching the
            // MapChanged(MapId, 0) call in Update.
            SendMap(sendToPlayer: player);
        }

        private void SendMapToAllJoined(int startingObjectId)
        {
            SendMap(startingObjectId: startingObjectId);
        }

        private void SendMap(NetPlayer sendToPlayer = null, int startingObjectId = 0)
        {
            Logger.Instance.Debug($"Send map (ID #{MapId}) to {(sendToPlayer == null ? "all joined" : $"player #{sendToPlayer.Id}")}");
            var mapPacket = new MapPacket(Map, MapId, startingObjectId, _server.PacketCompressor);
            
            // A null target broadcasts to all joined players and marks each joined NetPlayer as
            // having the map; otherwise only that player's connection is used.
            if (sendToPlayer == null)
            {
                _server.PacketSender.SendToAllJoined(mapPacket);
                foreach (var player in _server.JoinedNetPlayers)
                {
                    player.HasSentMap = true;
                }
            }
            else
            {
                _server.PacketSender.Send(mapPacket, sendToPlayer.Connection);
                sendToPlayer.HasSentMap = true;
            }
        }

        public void UpdateAndSendAmbientLightLevel(float level)
        {
            // The level is stored on the Map first, and the packet carries the stored value.
            Map.AmbientLightLevel = level;
            _server.PacketSender.SendToAllJoined(new SetAmbientLightLevelPacket(Map.AmbientLightLevel));
        }

        /// <summary>
        /// Gets the number of placeholders of the given type in the Map.
        /// </summary>
        /// <param name="placeholderType"></param>
        /// <returns></returns>
        public int GetPlaceholderCount(MapPlaceholderType placeholderType)
        {
            // Counts positions in the loaded map's placeholder dictionary for the given type.
            return Map.Placeholders[placeholderType].Count;
        }

        /// <summary>
        /// Gets a value indicating whether the given Vector2 lies on an open tile or not.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public bool IsOpenTileAt(Vector2 position)
        {
            // Rounds to the nearest tile, so (3.5, 2.4) checks tile (4, 2); positions outside the
            // map count as not open.
            int x = (int)(position.X + 0.5f);
            int y = (int)(position.Y + 0.5f);
            if (x < 0 || x >= Map.Width || y < 0 || y >= Map.Height)
            {
                return false;
            }
            return !(Map.GetTile(x, y) is PhysicsTile);
        }

        public Point FindNearestOpenTileTo(Vector2 position)
        {
            // The start tile is clamped into the map; if it is already open, it is returned
            // without searching.
            var startPoint = new Point(
                MyMath.Clamp((int)(position.X + 0.5f), 0, Map.Width - 1),
                MyMath.Clamp((int)(position.Y + 0.5f), 0, Map.Height - 1));

            if (!(Map.GetTile(startPoint.X, startPoint.Y) is PhysicsTile))
            {
                return startPoint;
            }

            var pointQueue = new Queue<Point>();
            pointQueue.Enqueue(startPoint);
            var visitedPositions = new HashSet<Point>();
            // This is a breadth-first search over the four edge neighbours, so the result is
            // nearest by step count, with ties broken in the order left, up, right, down.
            Point[] offsets = { new Point(-1, 0), new Point(0, -1), new Point(1, 0), new Point(0, 1) };
            while (pointQueue.Count > 0)
            {
                Point point = pointQueue.Dequeue();
                foreach (Point offset in offsets)
                {
                    Point nextPoint = point + offset;
                    // Points are marked visited when first examined, including out-of-bounds ones,
                    // so each is enqueued at most once.
                    if (visitedPositions.Contains(nextPoint)) continue;
                    visitedPositions.Add(nextPoint);
                    if (nextPoint.X < 0 || nextPoint.X >= Map.Width || nextPoint.Y < 0 || nextPoint.Y >= Map.Height) continue;
                    if (!(Map.GetTile(nextPoint.X, nextPoint.Y) is PhysicsTile))
                    {
                        return nextPoint;
                    }
                    pointQueue.Enqueue(nextPoint);
                }
            }
            Logger.Instance.Error("FindNearestOpenPositionTo could not find an open tile!");
            // When no open tile is reachable, the error is logged and the clamped start, itself a
            // PhysicsTile, is returned.
            return startPoint; // Fail
        }

        /// <summary>
        /// Disposes the current Map's tiles, sensors and boundaries and sets the Map to null, so new maps can be set.
        /// </summary>
        public void Reset()
        {
            // Map may be null if server crashes/closes at the start because Map is set on the main thread once
            // the already-complete resulting task has been dealt with (rather than on the task thread itself).
            if (Map == null) return;
            
            // Disposes disposable tiles and sensors, removes the boundaries and drops any unbuilt
            // bodies, so nothing from this map reaches the next one.
            foreach (IDisposable tile in Map.Tiles.OfType<IDisposable>())
            {
                tile.Dispose();
            }
            foreach (MapSensor sensor in Map.Sensors)
            {
                sensor.Dispose();
            }
            _mapBoundaryManager.DestroyBoundaries();
            _tilesWaitingForBodies.Clear();
            Map = null;
        }

        public void Update()
        {
            if (IsLoading)
            {
                // While loading, a tick only advances the load; the steps below need a finished
                // Map.
                ContinueLoadingMap();
                return;
            }
            
            // Send the map to any newly adopted players
            foreach (var player in _server.NetPlayers)
            {
                if (!player.HasSentMap)
                {
                    // Players that joined after the broadcast get a starting object id of 0 and
                    // their own copy of the map.
                    player.NetworkUpdateManager.MapChanged(MapId, 0);
                    SendMapTo(player);
                }
            }

            // Remove MapObjects that have been removed as GameObjects 
            DestroyRemovedMapObjects();

            HandleDestroyedWalls();
        }

        private void DestroyRemovedMapObjects()
        {
            Map.DestroyRemovedMapObjects();
        }

        private void HandleDestroyedWalls()
        {
            // The full tile scan only runs on ticks after WallWasRemoved has been called.
            if (!_wasWallRemoved)
            {
                return;
            }

            for (int tileIndex = 0; tileIndex < Map.Tiles.Length; tileIndex++)
            {
                MapTile tile = Map.Tiles[tileIndex];
                // A destroyed wall is a CollidableTile whose IsEnabled is false.
                if (!(tile is CollidableTile collidableTile) || collidableTile.IsEnabled)
                {
                    // Not a wall, or the wall has not been destroyed
                    continue;
                }

                // Wall has been destroyed
                collidableTile.Dispose();
                // The wall is replaced by a plain MapTile with id 19 that keeps its layer ids;
                // since this tile is not a CollidableTile, later scans skip it.
                Map.Tiles[tileIndex] = new MapTile(19, collidableTile.LayerTileIds);

                // Fix the wall joints in one pass...
                int x = tileIndex % Map.Width;
                // The index is converted back to coordinates: with Width 10, index 23 gives x = 3
                // and y = 2.
                int y = tileIndex / Map.Width;
                _wallJoiner.JoinAdjacentWalls(Map, x, y);

                // Neighbouring joints are fixed first, then listeners are notified, attached pipes
                // may collapse, and the path cell is cleared.
                WallDestroyed?.Invoke(this, new WallDestroyedEventArgs(MapId, tileIndex));
                _pipeCollapser.TryCollapseAttachedPipes(Map, x, y);
                
                // Update path finding
                PathFinder.ClearCell(x, y);
            }

            // The flag is cleared only after the whole scan, so every disabled wall found in this
            // pass is handled together.
            _wasWallRemoved = false;
        }

        /// <summary>
        /// Set by WallWasRemoved and read and cleared by HandleDestroyedWalls.
        /// </summary>
        private bool _wasWallRemoved;
        public void WallWasRemoved()
        {
            _wasWallRemoved = true;
        }
        
        public void CollapsePipe(int x, int y)
        {
            // Runs the collapse on the current Map; listeners hear of it through PipeDestroyed.
            _pipeCollapser.CollapsePipe(Map, x, y);
        }
    }
}
