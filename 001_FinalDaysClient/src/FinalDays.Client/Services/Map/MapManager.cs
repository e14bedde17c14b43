/*
 * Holds the client's current tile map and what is drawn over it: tiles with their vertex data,
 * five splat lists, light renderers, the ambient light level and a minimap. A map change runs in
 * two steps: OnMapChanging fades out and drops objects, static splats and lights far from the
 * camera; LoadMap then clears the rest, rebuilds tiles from the packet, and creates objects,
 * lights and static splats before raising MapChanged. State goes from Changing to Loaded, and
 * Update moves it to Ready once the client tick has reached the load tick and a join has arrived.
 * Tile physics bodies are built later by CreateMissingTileBodies, and pipe collapses from server
 * updates are queued and applied gradually by Update. Removed splats and lights go back to their
 * pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Models;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.Lighting;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Map
{
    /// <summary>
    /// Implements IBasicMap; other map services such as the boundary manager, tile merger and wall
    /// joiner receive this instance and work on its tiles.
    /// </summary>
    class MapManager : IBasicMap
    {
        private readonly GameWorld _gameWorld;
        private readonly TileFactory _tileFactory;
        private readonly TileMerger _tileMerger;
        private readonly WallJoiner _wallJoiner;
        private readonly MapBoundaryManager _mapBoundaryManager;

        /// <summary>
        /// Set by CreateTiles and cleared by CreateMissingTileBodies, OnMapChanging and Reset, so
        /// merged tile bodies are built at most once per load and never for a map that is being
        /// replaced.
        /// </summary>
        private bool _doesNeedToCreateTileBodies;

        /// <summary>
        /// These three drawn counts come in through SetTotalDrawnSplats and are only read by
        /// CullVisibleLowerSplats.
        /// </summary>
        private int _totalDrawnStaticFloorSplats;
        private int _totalDrawnFloorSplats;
        private int _totalDrawnObjectSplats;

        /// <summary>
        /// While true, Update moves _ambientLightLevel a fixed step per call toward
        /// _targetAmbientLightLevel.
        /// </summary>
        private bool _isFadingAmbientLightLevel = false;
        private float _ambientLightLevel;
        private float _targetAmbientLightLevel;

        private readonly MiniMap _miniMap;
        public int MapId { get; private set; }
        /// <summary>
        /// Row-major, indexed y * Width + x; null before the first load and after Reset.
        /// </summary>
        public MapTile[] Tiles { get; private set; }
        /// <summary>
        /// Only ever grows: holds one entry per tile index and can keep extra entries after a
        /// smaller map, which are left unused.
        /// </summary>
        public List<TileVertices> TilesVertices { get; } = new List<TileVertices>();
        public int Width { get; private set; }
        public int Height { get; private set; }

        public MapLoadState State { get; private set; } = MapLoadState.Unloaded;
        /// <summary>
        /// Tick at which LoadMap ran; Update compares it with the client tick to decide when the
        /// client has caught up.
        /// </summary>
        private ushort MapLoadedAtTick { get; set; }
        private bool HasCaughtUp { get; set; }
        /// <summary>
        /// Set from outside the class; LoadMap clears it so each load waits for a fresh join.
        /// </summary>
        public bool HasReceivedJoin { get; set; }

        /// <summary>
        /// Filled by CreateStaticSplats or by cloning another map's statics; culled only on map
        /// change and never by CullVisibleLowerSplats.
        /// </summary>
        public List<ISplat> StaticFloorSplats { get; }
        public List<ISplat> FloorSplats { get; }
        public List<ISplat> ObjectSplats { get; }
        /// <summary>
        /// Splats that report HasLanded are moved from here into ObjectSplats instead of being
        /// recycled.
        /// </summary>
        public List<ISplat> AirSplats { get; }
        public List<ISplat> TopMostSplats { get; }

        public int TotalSplats
        {
            get
            {
                // Counts every list, including air and top-most splats, unlike
                // TotalDrawnLowerSplats which only counts the three lower drawn totals.
                return StaticFloorSplats.Count + FloorSplats.Count + ObjectSplats.Count + AirSplats.Count +
                       TopMostSplats.Count;
            }
        }

        public SplatPool SplatPool { get; }

        private int TotalDrawnLowerSplats { get { return _totalDrawnStaticFloorSplats + _totalDrawnFloorSplats + _totalDrawnObjectSplats; } }

        /// <summary>
        /// Cap on drawn lower splats by world detail: Low 500, High 2000, any other setting 1000.
        /// </summary>
        private static int MaxDrawnLowerSplats
        {
            get
            {
                switch (GameOptions.VideoOptions.WorldDetail)
                {
                    case WorldDetailType.Low:
                        return 500;
                    case WorldDetailType.High:
                        return 2000;
                    default:
                        return 1000;
                }
            }
        }

        /// <summary>
        /// All three colour channels carry the ambient level and alpha is 0.
        /// </summary>
        public Vector4 AmbientLightColor { get; private set; }

        public List<ILightRenderer> Lights { get; private set; }

        public LightRendererPool LightPool { get; }

        /// <summary>
        /// Raised by RemoveWall with the destroyed tile's grid coordinates.
        /// </summary>
        public event EventHandler<Point> WallDestroyed;

        public MiniMap MiniMap => _miniMap;

        public event EventHandler MapChanged;

        /// <summary>
        /// The three delegates are stored once in fields and reused by every RemoveAndAct call;
        /// they read SplatPool, LightPool and ObjectSplats only when invoked, so creating them
        /// before those members are assigned is harmless.
        /// </summary>
        public MapManager(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            _tileFactory = new TileFactory(_gameWorld.PhysicsWorld, false);
            _tileMerger = new TileMerger(_gameWorld.PhysicsWorld);
            _wallJoiner = new WallJoiner();
            _mapBoundaryManager = new MapBoundaryManager(_gameWorld.PhysicsWorld);

            _recycleSplatAction = splat => SplatPool.Recycle(splat);
            _recycleLightAction = light => LightPool.Recycle(light);
            _addSplatToObjects = splat => ObjectSplats.Add(splat);

            StaticFloorSplats = new List<ISplat>();
            FloorSplats = new List<ISplat>();
            ObjectSplats = new List<ISplat>();
            AirSplats = new List<ISplat>();
            TopMostSplats = new List<ISplat>();
            SplatPool = new SplatPool(_gameWorld);

            Lights = new List<ILightRenderer>();
            LightPool = new LightRendererPool(_gameWorld);

            _miniMap = new MiniMap(_gameWorld, this);
        }

        /// <summary>
        /// Reset disposes the previous map first. TilesVertices is then grown to at least the tile
        /// count: for a 100x80 map (8000 tiles) with 5000 existing entries, 3000 new ones are added
        /// and the rest are reused.
        /// </summary>
        private void InitialiseMap(int width, int height)
        {
            Reset();

            Width = width;
            Height = height;
            int area = Width*Height;
            Tiles = new MapTile[area];

            if (TilesVertices.Count < area)
            {
                // Reserves the full capacity once so the Add loop below does not reallocate
                // repeatedly.
                TilesVertices.EnsureCapacity(area);
                int newVerticesCount = area - TilesVertices.Count;
                for (int i = 0; i < newVerticesCount; i++)
                {
                    TilesVertices.Add(new TileVertices());
                }
            }
        }

        /// <summary>
        /// Clearing the body flag stops CreateMissingTileBodies from building bodies for the
        /// outgoing map during the fade.
        /// </summary>
        public void OnMapChanging()
        {
            Logger.Instance.Debug("OnMapChanging");

            _gameWorld.StartFadeOut(30);
            State = MapLoadState.Changing;
            _doesNeedToCreateTileBodies = false;

            RemoveDistantItems();
        }

        /// <summary>
        /// Uses a 25-unit radius around the camera centre in sim units. Objects beyond it are
        /// removed, static splats outside the renderer's draw distance are recycled, and lights are
        /// removed once their origin is farther than 25 minus their radius, so a light of radius 5
        /// goes when its origin is beyond 20.
        /// </summary>
        private void RemoveDistantItems()
        {
            const float priorityDistance = 25f;

            long startTimestamp = TimerHelper.GetTimestamp();
            int count = 0;
            // Iterates a copy so GameObjects.Remove can change the collection during the loop.
            foreach (GameObject gameObject in _gameWorld.GameObjects.ToList())
            {
                if (gameObject is Player)
                {
                    // Never remove the player...
                    continue;
                }

                // Compares squared distances, so the threshold is 25 * 25 = 625 and no square root
                // is needed.
                if (Vector2.DistanceSquared(_gameWorld.Camera.CentreSimPosition, gameObject.Body.Position) > priorityDistance * priorityDistance)
                {
                    _gameWorld.GameObjects.Remove(gameObject.Id);
                    count++;
                }
            }
            var duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Pre-remove distant objects ({count}): {duration*1000:0.0}ms");

            startTimestamp = TimerHelper.GetTimestamp();
            count = StaticFloorSplats.RemoveAndAct(
                    s => !_gameWorld.Renderer.IsWithinDrawDistance(s.SimPosition), _recycleSplatAction);
            duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Pre-remove distant static splats ({count}): {duration * 1000:0.0}ms");

            startTimestamp = TimerHelper.GetTimestamp();
            count = Lights.RemoveAndAct(
                    l => Vector2.DistanceSquared(_gameWorld.Camera.CentreSimPosition, l.Origin) >
                         MyMath.Sqr(priorityDistance - l.Radius), _recycleLightAction);
            duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Pre-remove distant lights ({count}): {duration * 1000:0.0}ms");
        }

        /// <summary>
        /// Order matters: old objects go before the new tiles are built, tiles exist before objects
        /// and static splats that rely on them, and MapChanged fires only after everything is in
        /// place.
        /// </summary>
        public void LoadMap(MapPacket mapPacket)
        {
            Debug.StartStopwatch();

            // Players survive the reload but are disabled; everything else is removed.
            RemoveExistingObjects();

            State = MapLoadState.Loaded;
            MapLoadedAtTick = _gameWorld.TickManager.TickId;
            Logger.Instance.Debug($@"Map loaded at tick {MapLoadedAtTick}");
            // Both flags are cleared so Update keeps the map in Loaded until the client catches up
            // and a join arrives again.
            HasCaughtUp = false;
            HasReceivedJoin = false;

            long startTimestamp = TimerHelper.GetTimestamp();
            // InitialiseMap calls Reset, which also recycles all splats and lights and clears the
            // pipe queue from the previous map.
            InitialiseMap(mapPacket.Width, mapPacket.Height);
            MapId = mapPacket.MapId;
            _miniMap.Initialise(Width, Height, mapPacket.HasFogOfWar);
            var duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Initialise map: {duration*1000:0.0}ms");

            // Runs after InitialiseMap so Width and Height already hold the new size.
            _mapBoundaryManager.CreateBoundaries(this);

            CreateTiles(mapPacket);

            startTimestamp = TimerHelper.GetTimestamp();
            foreach (CreateObjectSubpacket subpacket in mapPacket.CreateObjectSubpackets)
            {
                _gameWorld.GameObjects.Create(subpacket);
            }
            duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Create map objects ({mapPacket.CreateObjectSubpackets.Count}): {duration * 1000:0.0}ms");

            // Called only once all map objects have been created.
            _miniMap.SetDoors();

            // Forcing the level cancels any ambient fade still running from the previous map.
            ForceAmbientLightLevel(mapPacket.AmbientLightLevel);
            startTimestamp = TimerHelper.GetTimestamp();
            Lights
                .AddFrom(mapPacket.Lights.Select(light => LightPool.CreateLightSourceRenderer(light)));
            // Reset emptied Lights, flashlights included, so every player gets a fresh one.
            foreach (ClientPlayer player in _gameWorld.GameObjects.Players)
            {
                AddFlashlightForPlayer(player);
            }
            duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Create light sources ({Lights.Count}): {duration * 1000:0.0}ms");

            startTimestamp = TimerHelper.GetTimestamp();
            CreateStaticSplats();
            duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Create static splats: {duration * 1000:0.0}ms");

            Debug.DumpStopwatch($@"Load map total time ({Width}x{Height})");

            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Players are kept and disabled; every other object is removed by id and counted for the
        /// log.
        /// </summary>
        private void RemoveExistingObjects()
        {
            long startTimestamp = TimerHelper.GetTimestamp();
            int count = 0;
            foreach (GameObject gameObject in _gameWorld.GameObjects.ToList())
            {
                if (gameObject is Player player)
                {
                    player.IsEnabled = false;
                }
                else
                {
                    _gameWorld.GameObjects.Remove(gameObject.Id);
                    count++;
                }
            }
            var duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Remove existing objects ({count}): {duration * 1000:0.0}ms");
        }

        /// <summary>
        /// The flat index i advances with x inside each row, so with Width 10 the tile at (3, 2)
        /// reads packet index 23. Bodies are not created here; the flag defers them to
        /// CreateMissingTileBodies.
        /// </summary>
        private void CreateTiles(MapPacket mapPacket)
        {
            long startTimestamp = TimerHelper.GetTimestamp();

            for (int y = 0, i = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++, i++)
                {
                    byte tileId = mapPacket.Map[i];
                    MapTile newTile = _tileFactory.CreateTile(null, tileId, x, y, false);
                    // Layer 1 is the upper layer that CollapsePipes later clears.
                    newTile.LayerTileIds[1] = mapPacket.UpperLayer[i];

                    SetTile(i, newTile);
                    _miniMap.SetTile(i);
                }
            }

            _doesNeedToCreateTileBodies = true;

            var duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Create map tiles ({Tiles.Length}): {duration * 1000:0.0}ms");
        }

        /// <summary>
        /// Keeps Tiles and TilesVertices in step; every tile replacement should go through here or
        /// SetTileVertices.
        /// </summary>
        private void SetTile(int index, MapTile mapTile)
        {
            Tiles[index] = mapTile;
            SetTileVertices(index, mapTile);
        }

        /// <summary>
        /// Changes the existing tile's id in place and rebuilds its vertices; physics bodies are
        /// left as they are.
        /// </summary>
        public void ChangeTileId(int index, byte tileId)
        {
            Tiles[index].TileId = tileId;
            SetTileVertices(index, Tiles[index]);
        }

        private void SetTileVertices(int index, MapTile mapTile)
        {
            // Recovers grid coordinates from the flat index, so vertices are placed at the tile's
            // grid position.
            Vector2 position = GetTilePosition(index).ToVector2();
            TilesVertices[index].Initialise(position, mapTile);
        }

        /// <summary>
        /// Jumps straight to the level and stops any fade in progress.
        /// </summary>
        public void ForceAmbientLightLevel(float level)
        {
            _isFadingAmbientLightLevel = false;
            SetAmbientLightLevel(level);
        }

        /// <summary>
        /// Only records the target; Update does the stepping.
        /// </summary>
        public void FadeAmbientLightLevel(float level)
        {
            _targetAmbientLightLevel = level;
            _isFadingAmbientLightLevel = true;
        }

        private void SetAmbientLightLevel(float level)
        {
            _ambientLightLevel = level;
            AmbientLightColor = new Vector4(level, level, level, 0);
        }

        public void AddFlashlightForPlayer(ClientPlayer player)
        {
            Lights.Add(LightPool.CreateFlashlightRenderer(player));
        }

        /// <summary>
        /// When the world manager returns an existing MapManager for this world, its StaticSplat
        /// entries are cloned and nothing new is generated; other splat types in that list are
        /// skipped. Otherwise counts are fractions of open tiles: 5000 open tiles give 100 stains,
        /// 50 blood splats, 25 gibs and 400 debris, each count truncated toward zero.
        /// </summary>
        private void CreateStaticSplats()
        {
            MapManager existingMap = _gameWorld.WorldManager.FindExistingMap(_gameWorld);
            if (existingMap != null)
            {
                foreach (ISplat splat in existingMap.StaticFloorSplats)
                {
                    if (splat is StaticSplat staticSplat)
                    {
                        StaticFloorSplats.Add(SplatPool.CreateStaticClone(staticSplat));
                    }
                }
                return;
            }

            // Open tiles are those that are not PhysicsTile.
            int totalOpenTiles = Tiles.Count(t => !(t is PhysicsTile));

            int stainCount = (int)(totalOpenTiles * 0.02);
            for (int i = 0; i < stainCount; i++)
            {
                StaticFloorSplats.Add(SplatPool.CreateStaticStain(GetRandomFloorPosition(0.5f)));
            }

            int bloodSplatCount = (int)(totalOpenTiles * 0.01);
            for (int i = 0; i < bloodSplatCount; i++)
            {
                StaticFloorSplats.Add(SplatPool.CreateStaticBloodSplat(GetRandomFloorPosition(0.65f), 0.85f, 0.3f, 0.25f));
            }

            int gibCount = (int)(totalOpenTiles * 0.005);
            for (int i = 0; i < gibCount; i++)
            {
                StaticFloorSplats.Add(SplatPool.CreateStaticGib(GetRandomFloorPosition(0.25f)));
            }

            int debrisCount = (int)(totalOpenTiles * 0.08);
            for (int i = 0; i < debrisCount; i++)
            {
                StaticFloorSplats.Add(SplatPool.CreateStaticDebris(GetRandomFloorPosition(0.25f)));
            }
        }

        /// <summary>
        /// Picks x in 1..Width-2 and y in 1..Height-2, keeping off the outer ring of tiles, and
        /// redraws until the square of half-size `size` around the point touches no PhysicsTile.
        /// </summary>
        private Vector2 GetRandomFloorPosition(float size)
        {
            Vector2 position;
            do
            {
                position = new Vector2(MyRandom.Instance.NextSingleInclusive(1, Width - 2), MyRandom.Instance.NextSingleInclusive(1, Height - 2));
            } while (IsPositionObstructed(position, size));
            return position;
        }

        /// <summary>
        /// Checks every tile overlapped by the square from position - size to position + size. For
        /// (10.2, 7.9) with size 0.5, GetBoundedArea gives x 10..11 and y 7..8, so four tiles are
        /// tested and the first PhysicsTile returns true.
        /// </summary>
        private bool IsPositionObstructed(Vector2 position, float size)
        {
            var area = GetBoundedArea(new Vector2(position.X - size, position.Y - size), new Vector2(position.X + size, position.Y + size));
            for (int y = area.Top; y < area.Bottom; y++)
            {
                for (int x = area.Left; x < area.Right; x++)
                {
                    var tile = GetTile(x, y);
                    if (tile is PhysicsTile)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The casts truncate toward zero rather than rounding to the nearest tile.
        /// </summary>
        public MapTile GetTile(Vector2 position)
        {
            return GetTile((int)position.X, (int)position.Y);
        }

        /// <summary>
        /// Callers must keep x in 0..Width-1 and y in 0..Height-1; x is not checked against Width,
        /// so x == Width addresses tile (0, y+1).
        /// </summary>
        public MapTile GetTile(int x, int y)
        {
            return Tiles[GetTileIndex(x, y)];
        }

        public int GetTileIndex(Point position)
        {
            return GetTileIndex(position.X, position.Y);
        }

        public int GetTileIndex(int x, int y)
        {
            return y * Width + x;
        }

        /// <summary>
        /// Inverse of GetTileIndex: with Width 10, index 23 gives (3, 2).
        /// </summary>
        private Point GetTilePosition(int index)
        {
            return new Point(index % Width, index / Width);
        }

        /// <summary>
        /// The tile merger builds the merged bodies for the whole map in one pass, and the flag
        /// makes repeat calls do nothing.
        /// </summary>
        public void CreateMissingTileBodies()
        {
            if (!_doesNeedToCreateTileBodies)
            {
                return;
            }

            _tileMerger.CreateMergedTileBodies(this);
            _doesNeedToCreateTileBodies = false;
        }

        /// <summary>
        /// Runs the load-state check, the ambient light fade, light updates, pipe collapses and the
        /// minimap update, in that order.
        /// </summary>
        public void Update()
        {
            if (State == MapLoadState.Loaded)
            {
                // Caught up means the tick distance from MapLoadedAtTick to the client tick is no
                // longer negative; the logged duration converts frames at 60 per second, so 90
                // frames logs as 1500 ms.
                if (!HasCaughtUp && TickManager.GetTickDistance(MapLoadedAtTick, _gameWorld.ServerTickManager.ClientTickId) >= 0)
                {
                    int duration = TickManager.GetTickDistance(MapLoadedAtTick, _gameWorld.TickManager.TickId);
                    Logger.Instance.Debug($@"Client caught up to server after map load (duration: {duration} frames / {(duration/60d)*1000:0} ms)");
                    HasCaughtUp = true;
                }

                // Leaving Loaded means this block, and StartFadeIn, run only once per load; until
                // then the fade is reapplied through SetFade(1, 0) on every update.
                if (HasCaughtUp && HasReceivedJoin)
                {
                    Logger.Instance.Debug($@"Map is ready");
                    State = MapLoadState.Ready;
                    _gameWorld.StartFadeIn(60);
                }
                else
                {
                    _gameWorld.SetFade(1, 0);
                }
            }

            if (_isFadingAmbientLightLevel)
            {
                float difference = _targetAmbientLightLevel - _ambientLightLevel;
                // Moves by a fixed step per update and snaps to the target once within one step,
                // so it never overshoots. From 0.2 to 0.3, 127 steps leave about 0.0004, and the
                // 128th update snaps.
                if (Math.Abs(difference) > 0.0007843137f)
                {
                    SetAmbientLightLevel(_ambientLightLevel + Math.Sign(difference)*0.0007843137f);
                }
                else
                {
                    SetAmbientLightLevel(_targetAmbientLightLevel);
                    _isFadingAmbientLightLevel = false;
                }
            }

            foreach (var light in Lights)
            {
                light.Update();
            }

            CollapsePipes();

            _miniMap.Update();
        }

        /// <summary>
        /// Runs only on every fifth update count. Each run lowers every queued Order by one, and
        /// entries that drop below zero collapse, so an entry with Order 2 collapses on the third
        /// run.
        /// </summary>
        private void CollapsePipes()
        {
            if (_gameWorld.UpdateCounter % 5 != 0)
            {
                return;
            }

            bool didFindPipesToCollapse = false;
            foreach (CollapsedPipeDetail pipeDetail in _queuedCollapsedPipes)
            {
                pipeDetail.Order--;
                if (pipeDetail.Order < 0)
                {
                    didFindPipesToCollapse = true;

                    var mapTile = Tiles[pipeDetail.TileIndex];
                    // A tile whose upper layer is already 0 is skipped, but its entry still counts
                    // as finished and is removed.
                    if (mapTile.LayerTileIds[1] != 0)
                    {
                        // Collapse the pipe
                        mapTile.LayerTileIds[1] = 0;
                        SetTileVertices(pipeDetail.TileIndex, mapTile);

                        // Pipe-smashing effect
                        _gameWorld.PlayPipeSmashEffect(GetTilePosition(pipeDetail.TileIndex).ToVector2());
                    }
                }
            }

            // MapChanged is raised only when at least one entry finished on this run.
            if (!didFindPipesToCollapse)
            {
                return;
            }

            // Clear finished ones
            _queuedCollapsedPipes.RemoveAll(d => d.Order < 0);

            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the drawn counts that CullVisibleLowerSplats uses on its next call.
        /// </summary>
        public void SetTotalDrawnSplats(int totalStaticFloor, int totalFloor, int totalObject)
        {
            _totalDrawnStaticFloorSplats = totalStaticFloor;
            _totalDrawnFloorSplats = totalFloor;
            _totalDrawnObjectSplats = totalObject;
        }

        /// <summary>
        /// Inactive splats are removed before culling so the cap works on live splats, and landed
        /// air splats are moved to ObjectSplats rather than recycled.
        /// </summary>
        public void RemoveInactiveSplatsAndLights()
        {
            RemoveInactiveSplats(FloorSplats);
            RemoveInactiveSplats(ObjectSplats);
            RemoveInactiveSplats(AirSplats);
            RemoveInactiveSplats(TopMostSplats);

            CullVisibleLowerSplats();

            AirSplats
                .RemoveAndAct(s => (s as IFlyingSplat)?.HasLanded ?? false, _addSplatToObjects);

            RemoveInactiveLights();
        }

        private void RemoveInactiveSplats(List<ISplat> splats)
        {
            splats
                .RemoveAndAct(s => !s.IsActive, _recycleSplatAction);
        }

        /// <summary>
        /// Culls only when drawn lower splats exceed the cap and some floor or object splats are
        /// drawn; static floor splats are counted but never culled. It removes 50 more than the
        /// excess. On High with 300 static, 1200 floor and 800 object drawn, 350 are culled: 140
        /// object and 210 floor, split by their share of drawn floor and object splats.
        /// </summary>
        private void CullVisibleLowerSplats()
        {
            int totalDrawnObjectFloor = _totalDrawnFloorSplats + _totalDrawnObjectSplats;
            if (TotalDrawnLowerSplats <= MaxDrawnLowerSplats || totalDrawnObjectFloor <= 0)
            {
                return;
            }
            int totalToCull = TotalDrawnLowerSplats - MaxDrawnLowerSplats + 50;

            if (totalToCull < totalDrawnObjectFloor)
            {
                // Remove based on composition
                int objectCullCount = Convert.ToInt32(((float) _totalDrawnObjectSplats/totalDrawnObjectFloor)*totalToCull);
                CullVisibleSplats(ObjectSplats, objectCullCount);
                CullVisibleSplats(FloorSplats, totalToCull - objectCullCount);
            }
            else
            {
                // Remove all
                CullVisibleSplats(ObjectSplats, _totalDrawnObjectSplats);
                CullVisibleSplats(FloorSplats, _totalDrawnFloorSplats);
            }
        }

        /// <summary>
        /// Only splats within the renderer's draw distance are candidates, and cullCount is passed
        /// to RemoveAndAct as the removal count; zero or negative counts do nothing.
        /// </summary>
        private void CullVisibleSplats(List<ISplat> splats, int cullCount)
        {
            if (cullCount <= 0)
            {
                return;
            }
            splats
                .RemoveAndAct(s => _gameWorld.Renderer.IsWithinDrawDistance(s.SimPosition), _recycleSplatAction, cullCount);
        }

        /// <summary>
        /// Lights reporting IsInactive are returned to the light pool.
        /// </summary>
        private void RemoveInactiveLights()
        {
            Lights
                .RemoveAndAct(l => l.IsInactive, _recycleLightAction);
        }

        /// <summary>
        /// Does nothing before the first map. Otherwise it destroys the boundaries, disposes every
        /// disposable tile, recycles all splats and lights, drops queued pipe collapses and clears
        /// the dimensions; TilesVertices is kept for reuse.
        /// </summary>
        private void Reset()
        {
            if (Tiles == null)
            {
                return;
            }

            Logger.Instance.Debug("MapManager.Reset");
            _mapBoundaryManager.DestroyBoundaries();

            long startTimestamp = TimerHelper.GetTimestamp();

            int physicsTileCount = 0;
            for (int i = 0; i < Tiles.Length; i++)
            {
                // The body count is only used for the log line below.
                if (Tiles[i] is PhysicsTile)
                {
                    if (((PhysicsTile)Tiles[i]).HasBody)
                    {
                        physicsTileCount++;
                    }
                }
                if (Tiles[i] is IDisposable)
                {
                    ((IDisposable)Tiles[i]).Dispose();
                }
            }

            var duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Dispose existing tiles ({physicsTileCount} bodies): {duration*1000:0.0}ms");
            _doesNeedToCreateTileBodies = false;

            startTimestamp = TimerHelper.GetTimestamp();
            ClearSplats(StaticFloorSplats);
            ClearSplats(FloorSplats);
            ClearSplats(ObjectSplats);
            ClearSplats(AirSplats);
            ClearSplats(TopMostSplats);

            // The lights go back to the pool before the list is emptied.
            LightPool.Recycle(Lights);
            Lights.Clear();
            duration = TimerHelper.GetSecondsElapsedSince(startTimestamp);
            Logger.Instance.Debug($@"Recycle splats & lights: {duration * 1000:0.0}ms");

            _queuedCollapsedPipes.Clear();

            Tiles = null;
            Width = 0;
            Height = 0;
        }

        private void ClearSplats(List<ISplat> splats)
        {
            SplatPool.Recycle(splats);
            splats.Clear();
        }

        /// <summary>
        /// Shifts both corners by half a tile before rounding, so tile x covers x - 0.5 to x + 0.5,
        /// and clamps the result to the map. Right and Bottom are exclusive, as the loops in
        /// IsPositionObstructed use them.
        /// </summary>
        public Rectangle GetBoundedArea(Vector2 upperLeft, Vector2 lowerRight)
        {
            Point upperLeftI = new Point(Math.Max((int)Math.Floor(upperLeft.X + 0.5f), 0), Math.Max((int)Math.Floor(upperLeft.Y + 0.5f), 0));
            Point lowerRightI = new Point(Math.Min((int)Math.Ceiling(lowerRight.X + 0.5f), Width), Math.Min((int)Math.Ceiling(lowerRight.Y + 0.5f), Height));
            return new Rectangle(upperLeftI.X, upperLeftI.Y, lowerRightI.X - upperLeftI.X, lowerRightI.Y - upperLeftI.Y);
        }

        /// <summary>
        /// Updates for a different MapId are logged and ignored. Walls are removed at once, with
        /// one body rebuild for the whole batch, while pipe collapses are only queued, so
        /// MapChanged fires here only for walls and CollapsePipes raises it later for pipes.
        /// </summary>
        public void UpdateTiles(UpdateTilesPacket packet)
        {
            if (packet.MapId != MapId)
            {
                Logger.Instance.Warn($"Received update tiles for different map! (Current={MapId}, Received={packet.MapId})");
                return;
            }

            if (packet.RemovedWalls.Count > 0)
            {
                foreach (int id in packet.RemovedWalls)
                {
                    RemoveWall(id);
                }

                // Recreate tile bodies that are missing
                _tileMerger.CreateMergedTileBodies(this);
            }

            foreach(CollapsedPipeDetail detail in packet.RemovedPipes)
            {
                _queuedCollapsedPipes.Add(detail);
            }

            if (packet.RemovedWalls.Count > 0)
            {
                MapChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Queue of pending pipe collapses that CollapsePipes counts down and applies.
        /// </summary>
        private readonly List<CollapsedPipeDetail> _queuedCollapsedPipes = new List<CollapsedPipeDetail>();
        private readonly Action<ISplat> _recycleSplatAction;
        private readonly Action<ILightRenderer> _recycleLightAction;
        private readonly Action<ISplat> _addSplatToObjects;

        /// <summary>
        /// The id is a tile index. Anything that is not a CollidableTile is ignored, and since the
        /// replacement is a plain MapTile, a repeated id for the same wall does nothing.
        /// </summary>
        private void RemoveWall(int id)
        {
            CollidableTile tile = Tiles[id] as CollidableTile;
            if (tile == null)
            {
                return;
            }

            tile.Dispose();
            // The replacement keeps the wall's layer ids, so any upper layer stays drawn.
            SetTile(id, new MapTile(19, tile.LayerTileIds));

            Point position = GetTilePosition(id);
            // Adjacent walls are rejoined so their appearance matches the gap left by the removed
            // wall.
            _wallJoiner.JoinAdjacentWalls(this, position.X, position.Y);

            // Don't play a sound effect if the same server wall destroyed id has been received for siblings
            bool wasWallRemovedAnywhereElse = _gameWorld.WorldManager.WasWallRemovedAnywhereElse(_gameWorld, MapId, id);
            if (wasWallRemovedAnywhereElse)
            {
                // The smash effect still plays, but its sound is suppressed while muted and
                // re-enabled straight after.
                _gameWorld.SoundEffectManager.IsMuted = true;
            }
            _gameWorld.PlayWallSmashEffect(position.ToVector2());

            if (wasWallRemovedAnywhereElse)
            {
                _gameWorld.SoundEffectManager.IsMuted = false;
            }

            WallDestroyed?.Invoke(this, position);
        }

        /// <summary>
        /// Searches only AirSplats and returns the first live FireSplat owned by the given object,
        /// or null if none.
        /// </summary>
        public FireSplat FindFireSplat(GameObject owner)
        {
            foreach (var splat in AirSplats)
            {
                if (splat is FireSplat fireSplat && fireSplat.Owner == owner && fireSplat.IsAlive)
                {
                    return fireSplat;
                }
            }
            return null;
        }
    }
}
