/*
 * Builds an escape-stage map out of rectangular rooms laid on a cell grid. PerformGeneration
 * scatters random rooms and pushes them apart until none overlap. It then links them along a
 * minimum spanning tree of a Gabriel graph plus some extra edges, and picks the two rooms furthest
 * apart in link hops as the start and exit stairwells. It shrinks the map to fit and routes every
 * link with the path finder over free cells; the whole layout is rebuilt from scratch until every
 * link can be routed. The saved routes then become corridors or wall openings. Hop distances from
 * start and exit set each room's enemy and crate densities, and leftover cells become rock.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Services.Maps.Generation.AStar;
using FinalDays.Server.Services.Maps.Generation.Delaunay;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinalDays.Server.Services.Maps.Generation
{
    /// <summary>
    /// Keeps its working state in fields between steps, so the steps of PerformGeneration must run
    /// in order on a single instance.
    /// </summary>
    class EscapeMapGenerator : MapGenerator
    {
        /// <summary>
        /// Draws walls, floors, lights and openings; it is given this generator so it can draw into
        /// the same map.
        /// </summary>
        private readonly RoomGenerator _roomGenerator;
        /// <summary>
        /// Orthogonal steps only, with turns penalised, so routes run in straight lines.
        /// CreateCorridorWalls and CreateOpeningBetween compare only horizontal and vertical
        /// neighbours and depend on this.
        /// </summary>
        private readonly PathFinder _pathFinder;
        /// <summary>
        /// Walkability grid for _pathFinder, one byte per cell in row-major order. FitMapToRooms
        /// grows it only when the map gets bigger, and TryConnectRooms refills it before each
        /// search.
        /// </summary>
        private byte[] _pathFinderGrid;
        /// <summary>
        /// Routes saved by TryConnectAllRooms during the successful attempt and later turned into
        /// walls and openings by CreateCorridors.
        /// </summary>
        private readonly List<RoomCorridor> _corridors = new List<RoomCorridor>();

        private EscapeMapGenerationOptions _options;

        /// <summary>
        /// Static, so the stairwell prefabs are loaded once and shared by every generator instance.
        /// </summary>
        private static Prefab _startAreaPrefab;
        private static Prefab _exitAreaPrefab;
        private static Prefab _finalExitPrefab;

        /// <summary>
        /// Empty margin added around the room bounding box, and also the largest distance
        /// SeparateRoom moves a room in one step.
        /// </summary>
        private const int BorderSize = 1;

        public EscapeMapGenerator()
        {
            _roomGenerator = new RoomGenerator(this);
            // Turn penalties reduce the number of corners, and each corner costs extra wall
            // segments in CreateCorridorWalls.
            _pathFinder = new PathFinder
            {
                AllowDiagonals = false,
                PunishDirectionChanges = true
            };
        }

        protected override void PerformGeneration(MapGenerationOptions options)
        {
            // Throws if the options are not escape options; IsFinalStage is read from them later.
            _options = (EscapeMapGenerationOptions)options;

            LoadPrefabs();
            Logger.Instance.Debug($"Generating Escape map with seed {options.Seed} and target size {options.CellWidth}x{options.CellHeight}");

            // Counts every attempt, including the one that succeeds, so a value of 1 means the
            // first layout worked.
            var failedIterations = 0;
            Room startRoom, exitRoom;
            do
            {
                failedIterations++;
                Initialise();
                GenerateRooms();
                SeparateRooms();
                CreateRoomConnections();
                // Must come after CreateRoomConnections, because it walks the links that step
                // creates.
                FindFurthestRooms(out startRoom, out exitRoom);
                startRoom.Resize(3, 5);
                exitRoom.Resize(3, 5);
                // Resizing can make the two stairwell rooms overlap their neighbours, so they are
                // pushed first and then every room is separated again.
                SeparateRoom(startRoom);
                SeparateRoom(exitRoom);
                SeparateRooms();
                // Shifts the rooms into map coordinates and sizes the map and path grid;
                // everything after this works in those coordinates.
                FitMapToRooms();
                SetupStartAndExitAreas(startRoom, exitRoom);
                SetRooms();
            } while (!TryConnectAllRoomsWithRetry());

            if (failedIterations > 1) Logger.Instance.Debug($"Took {failedIterations} iterations to generate a valid map");

            // Runs only once, after the loop, so corridors are drawn only for the layout whose
            // links were all routed.
            CreateCorridors();
            SetDistanceFrom(startRoom, Room.DistanceType.Start);
            SetDistanceFrom(exitRoom, Room.DistanceType.Exit);
            SetDensities(exitRoom);
            FillUnusedAreasWithRock();
        }

        #region Start/Exit areas

        private static void LoadPrefabs()
        {
            // All three prefabs are assigned together, so checking one of them is enough.
            if (_startAreaPrefab != null) return;

            _startAreaPrefab = Prefab.FromFile("stairwell_start");
            _exitAreaPrefab = Prefab.FromFile("stairwell_exit");
            _finalExitPrefab = Prefab.FromFile("stairwell_exit2");
        }

        private void SetupStartAndExitAreas(Room startRoom, Room exitRoom)
        {
            SetupPrefabAndJoiner(_startAreaPrefab, startRoom);
            // The final stage uses a different exit stairwell prefab.
            var exitPrefab = _options.IsFinalStage ? _finalExitPrefab : _exitAreaPrefab;
            SetupPrefabAndJoiner(exitPrefab, exitRoom, true);
        }

        private void SetupPrefabAndJoiner(Prefab prefab, Room room, bool isIndestructible = false)
        {
            // True puts the prefab at the bottom of the room rotated 180 degrees; false puts it at
            // the top unrotated.
            var orientation = Random.NextBoolean();

            // In the bottom case the prefab's top row is the room height minus the prefab height.
            // For example, a room at Y=10 with height 5 and a prefab 3 cells high gives Y=12.
            PrefabPlacer.PlacePrefab(prefab, new Point(room.CellArea.X, room.CellArea.Y + (orientation ? room.CellArea.Height - prefab.CellHeight : 0)),
                orientation ? OrientationType.Rotate180 : OrientationType.Default, isIndestructible);

            // Reduce the clean area to be used for junctions
            room.SetArea(new Rectangle(room.CellArea.X, room.CellArea.Y + (orientation ? 0 : 3), 3, 2));

            // Don't merge this room once we are setup
            room.CanBeMerged = false;
        }

        #endregion Start/Exit areas

        #region Room generation

        /// <summary>
        /// Adds rooms until the summed rectangle areas reach half the requested map area. Rooms may
        /// overlap at this point and are moved later by SeparateRooms.
        /// </summary>
        private void GenerateRooms()
        {
            var mapCellArea = _options.CellWidth * _options.CellHeight;
            var remainingArea = mapCellArea;
            // Example: on a 20x20 target (400 cells), rooms are added until the total reaches 200
            // or more, so the last room can push it past half.
            while ((float)remainingArea / mapCellArea > 0.5f)
            {
                var cellArea = GetRandomRoomArea();
                CreateRoom(cellArea, 0.4f, 0.2f);
                remainingArea -= cellArea.GetArea();
            }
        }

        /// <summary>
        /// Creates a random area for a room based off a gaussian curve
        /// </summary>
        private Rectangle GetRandomRoomArea()
        {
            // Dividing by 1.28 and rejecting values outside [-1, 1] keeps the sample in that
            // range, so cellArea always lies between 4 and 20 with 12 the most likely value.
            double x;
            do
            {
                x = Random.NextGaussian() / 1.28;
            } while (x < -1 || x > 1);

            var cellArea = 12 + 8 * x;

            // Example with x=0.5: area 16 gives a minimum side of 3.2 and a maximum of 5; a width
            // of 4 gives height 16/4 = 4. At x=-1 (area 4) both limits are 2, so the room is 2x2.
            var minSideLength = Math.Max(cellArea / 5, 2);
            var maxSideLength = Math.Min(cellArea / 2, 5);
            var cellWidth = Convert.ToInt32(Random.NextDoubleInclusive(minSideLength, maxSideLength));
            // Rounding the height means the real area can differ a little from cellArea.
            var cellHeight = Convert.ToInt32(cellArea / cellWidth);

            // Places the room somewhere within the target map size; the real bounds are set later
            // by FitMapToRooms.
            var x1 = Random.Next(_options.CellWidth - cellWidth);
            var y = Random.Next(_options.CellHeight - cellHeight);

            return new Rectangle(x1, y, cellWidth, cellHeight);
        }

        /// <summary>
        /// The floor tile id is random unless hasFloor is set, in which case it is -1 and SetRoom
        /// leaves the floor unfilled.
        /// </summary>
        private Room CreateRoom(Rectangle cellArea, float enemyDensity = 0.4f, float specialEnemyDensity = 0.2f, bool hasFloor = false)
        {
            var floorTileId = !hasFloor ? _roomGenerator.GetRandomFloorTile() : -1;

            var room = new Room(cellArea, floorTileId)
            {
                EnemyDensity = enemyDensity,
                SpecialEnemyDensity = specialEnemyDensity
            };

            Rooms.Add(room);

            return room;
        }

        private void SetRooms()
        {
            // Prefab rooms are skipped because PrefabPlacer has already drawn their contents.
            foreach (var room in Rooms.Where(r => !r.IsPrefab))
            {
                SetRoom(room);
            }
        }

        private void SetRoom(Room room)
        {
            var cellArea = room.CellArea;

            _roomGenerator.PlotOutsideWalls(cellArea);
            _roomGenerator.CreateFloodLight(cellArea);

            if (room.FloorTileId >= 0)
            {
                _roomGenerator.FillFloor(cellArea, (byte)room.FloorTileId);
            }

            // Marks the room's cells and wall points as used. TryConnectRooms treats used cells as
            // blocked and FillUnusedAreasWithRock leaves them alone.
            UseCells(cellArea);
            UseWallPoints(room.WallPointArea);
        }

        #endregion Room generation

        #region Room separation

        /// <summary>
        /// Repeats full passes until one pass moves no room. Each room moves at most one cell per
        /// call, so heavy overlaps take many passes.
        /// </summary>
        private void SeparateRooms()
        {
            var roomSeparated = false;
            int iteration = 0;
            do
            {
                iteration++;
                roomSeparated = false;

                foreach (var room in Rooms)
                {
                    if (SeparateRoom(room))
                    {
                        roomSeparated = true;
                    }
                }
            } while (roomSeparated);
            Logger.Instance.Debug($"Separated rooms in {iteration} iteration(s)");
        }

        /// <summary>
        /// Move rooms that are intersecting each other
        /// </summary>
        private bool SeparateRoom(Room room)
        {
            // Read once, so every overlap is measured against the room's position before this call
            // moves it.
            var area1 = room.CellArea;

            var totalShiftX = 0;
            var totalShiftY = 0;

            var intersectedCount = 0;
            foreach (var iterationRoom in Rooms)
            {
                if (room == iterationRoom) continue;
                var area2 = iterationRoom.CellArea;

                var intersects = area1.Intersects(area2);
                if (!intersects) continue;

                // While two rooms overlap, Left1 - Right2 is negative and the smaller term, so
                // shiftX is Right2 - Left1. Example: room1 at X=0 width 4 and room2 at X=2 width 4
                // give |0 - 6| = 6.
                var shiftX = Math.Abs(Math.Min(area1.Right - area2.Left, area1.Left - area2.Right));
                var shiftY = Math.Abs(Math.Min(area1.Bottom - area2.Top, area1.Top - area2.Bottom));

                // Twice each centre, which keeps the arithmetic in integers. In the example, 4 is
                // less than 8, so room1 is to the left and its shift becomes -6, moving it away
                // from room2.
                var xTotal1 = area1.X * 2 + area1.Width;
                var yTotal1 = area1.Y * 2 + area1.Height;
                var xTotal2 = area2.X * 2 + area2.Width;
                var yTotal2 = area2.Y * 2 + area2.Height;

                // Rooms with the same centre on an axis get a random direction, so identical
                // rectangles still move apart.
                if (xTotal1 < xTotal2 || (xTotal1 == xTotal2 && Random.NextBoolean()))
                {
                    shiftX *= -1;
                }
                if (yTotal1 < yTotal2 || (yTotal1 == yTotal2 && Random.NextBoolean()))
                {
                    shiftY *= -1;
                }

                totalShiftX += shiftX;
                totalShiftY += shiftY;
                
                intersectedCount++;
            }

            if (intersectedCount <= 0)
            {
                return false;
            }

            // Compares the signed totals and moves along one axis only, clamped to one cell. The
            // -6 in the example becomes a one-cell move to the left.
            if (totalShiftX > totalShiftY || (totalShiftX == totalShiftY && Random.NextBoolean()))
            {
                room.Shift(MyMath.Clamp(totalShiftX, -BorderSize, BorderSize), 0);
            }
            else
            {
                room.Shift(0, MyMath.Clamp(totalShiftY, -BorderSize, BorderSize));
            }

            return true;
        }

        #endregion Room separation

        #region Bounding box

        /// <summary>
        /// Shrinks or grows the map to the rooms' bounding box plus a one-cell margin, then moves
        /// the rooms so that margin starts at zero.
        /// </summary>
        private void FitMapToRooms()
        {
            var left = int.MaxValue;
            var top = int.MaxValue;
            var right = int.MinValue;
            var bottom = int.MinValue;
            foreach (var room in Rooms)
            {
                var area = room.CellArea;
                if (area.Left < left) left = area.Left;
                if (area.Top < top) top = area.Top;
                if (area.Right > right) right = area.Right;
                if (area.Bottom > bottom) bottom = area.Bottom;
            }

            // Example: rooms spanning x 3..17 give left 2 and right 18, so the width is 16, and
            // after the shift the leftmost room starts at x=1.
            left -= BorderSize;
            top -= BorderSize;
            right += BorderSize;
            bottom += BorderSize;

            var width = right - left;
            var height = bottom - top;

            Logger.Instance.Debug($"Map size = {width}x{height}");

            InitialiseSize(width, height);

            var size = width * height;

            // Reuses the old buffer when it is large enough. Only the first width*height bytes are
            // read, because SetGrid receives the current dimensions.
            if (_pathFinderGrid == null || _pathFinderGrid.Length < size)
            {
                _pathFinderGrid = new byte[size];
            }

            _pathFinder.SetGrid(_pathFinderGrid, width, height);

            foreach (var room in Rooms)
            {
                room.Shift(-left, -top);
            }
        }

        #endregion Bounding box

        #region Room connections

        private void CreateRoomConnections()
        {
            // Triangulates the room vertices and reduces the result to its Gabriel graph; the
            // spanning tree of that graph is enough to reach every room.
            var graph = DelaunayTriangulation.Create(Rooms.Select(r => r.NetworkVertex).ToList()).BuildGabrielGraph();
            var minimumEdges = graph.GetMinimumSpanningTree().Edges.ToList();
            // Keeps the graph edges that do not match a tree edge with the same Start and End, in
            // random order.
            var remainingEdges = graph.Edges.Where(e1 => !minimumEdges.Any(e2 => (e1.Start == e2.Start) && (e1.End == e2.End))).OrderBy(ls => Random.Next()).ToList();
            // Adds 15% of those edges, rounded down, to create loops. For example, 20 remaining
            // edges add 3 and 6 add none.
            var extraEdges = remainingEdges.Take((int)(remainingEdges.Count * 0.15));

            var edges = minimumEdges.Concat(extraEdges);
            foreach (var edge in edges)
            {
                CreateRoomConnection(edge);
            }
        }

        private void CreateRoomConnection(DelaunayEdge edge)
        {
            Room room1, room2;
            FindRooms(edge, out room1, out room2);

            room1.ConnectTo(room2);
        }

        #endregion Room connections

        #region Room furthest distance

        /// <summary>
        /// Runs a breadth-first search from every room, treating links as two-way. It keeps the
        /// root and the first room of the deepest level found overall, so the pair is the furthest
        /// apart in hops, not in cells.
        /// </summary>
        private void FindFurthestRooms(out Room room1, out Room room2)
        {
            // Both rooms stay null if no room has any link.
            int furthestDistance = -1;
            room1 = null;
            room2 = null;

            var parentRooms = new List<Room>();
            var visitedRooms = new HashSet<Room>();
            var allChildRooms = new HashSet<Room>();
            for (var i = 0; i < Rooms.Count; i++)
            {
                var distance = 0;

                var rootRoom = Rooms[i];
                parentRooms.Clear();
                visitedRooms.Clear();
                allChildRooms.Clear();
                parentRooms.Add(rootRoom);
                visitedRooms.Add(rootRoom);

                do
                {
                    distance++;
                    allChildRooms.Clear();

                    foreach (var parentRoom in parentRooms)
                    {
                        // The allChildRooms check stops a room reached from two parents at the
                        // same level from being added twice.
                        var childRooms = Rooms.Where(r => !visitedRooms.Contains(r)
                                                          && (parentRoom.Connections.Contains(r) || r.Connections.Contains(parentRoom))
                                                          && !allChildRooms.Contains(r));

                        foreach (var childRoom in childRooms)
                        {
                            allChildRooms.Add(childRoom);
                            visitedRooms.Add(childRoom);
                        }
                    }

                    // The strict comparison keeps the earliest root found for a given depth; later
                    // roots need a deeper level to replace it.
                    if (distance > furthestDistance && allChildRooms.Count > 0)
                    {
                        furthestDistance = distance;
                        room1 = rootRoom;
                        room2 = allChildRooms.First();
                    }

                    // Move child rooms to the parentRooms list ready for another iteration
                    parentRooms.RepopulateWith(allChildRooms);
                } while (parentRooms.Count > 0);
            }
        }

        #endregion Room furthest distance

        #region Join rooms

        /// <summary>
        /// Makes up to three routing attempts. Before the second and third, ReleaseHeldCells frees
        /// the cells held by earlier routes. False after the third failure makes PerformGeneration
        /// rebuild the layout.
        /// </summary>
        private bool TryConnectAllRoomsWithRetry()
        {
            var iteration = 0;
            do
            {
                iteration++;
                if (iteration > 3)
                {
                    return false;
                }
                else if (iteration > 1)
                {
                    // Release any walls that were stopping us joining rooms
                    ReleaseHeldCells();
                }
            } while (!TryConnectAllRooms());

            if (iteration > 1) Logger.Instance.Debug($"Took {iteration} iterations to connect rooms");
            
            return true;
        }

        private bool TryConnectAllRooms()
        {
            // Each attempt starts with no routes, so only the routes of the last, successful
            // attempt reach CreateCorridors.
            _corridors.Clear();

            // One pair per entry in each room's Connections, taken in random order. The first pair
            // that cannot be routed ends the attempt.
            var roomTuples = Rooms.SelectMany(r1 => r1.Connections, (r1, r2) => new Tuple<Room, Room>(r1, r2)).OrderBy(x => Random.Next());
            foreach (var tuple in roomTuples)
            {
                if (!TryConnectRooms(tuple.Item1, tuple.Item2))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every edge vertex is expected to belong to a room; a missing match is treated as a hard
        /// error.
        /// </summary>
        private void FindRooms(DelaunayEdge edge, out Room room1, out Room room2)
        {
            room1 = FindRoom(edge.Start);
            if (room1 == null) throw new Exception("Room not found!");
            room2 = FindRoom(edge.End);
            if (room2 == null) throw new Exception("Room not found!");
        }

        /// <summary>
        /// Attempt to find a path from one room to the other. This path will be marked as off-limits to other rooms
        /// and will ensure no rooms join (excluding the rooms this path is connecting)
        /// </summary>
        private bool TryConnectRooms(Room room1, Room room2)
        {
            // Records the link again on room1 before routing.
            room1.ConnectTo(room2);

            var start = GetRandomPointInRoom(room1);
            var end = GetRandomPointInRoom(room2);

            var pathFinderIndex = 0;
            // Marks a cell walkable (1) when its UsedCells entry is zero or when it lies inside
            // either of the two rooms. The rooms' own used cells stay open this way, and every
            // other room stays blocked.
            for (var y = 0; y < CellHeight; y++)
            {
                for (var x = 0; x < CellWidth; x++)
                {
                    // pathFinderIndex walks the cells in the same row-major order as y * CellWidth
                    // + x.
                    var cellUsed = UsedCells[pathFinderIndex++] == 0;
                    if (!cellUsed)
                    {
                        cellUsed = room1.CellArea.Contains(x, y) || room2.CellArea.Contains(x, y);
                    }

                    _pathFinderGrid[y * CellWidth + x] = (byte)(cellUsed ? 1 : 0);
                }
            }

            var nodePath = _pathFinder.FindPath(start, end);

            // No route means the cells held by earlier routes or other rooms cut the two rooms
            // apart; the caller then fails the whole attempt.
            if (nodePath == null)
            {
                Logger.Instance.Debug($"Could not connect room {room1.CellArea} to {room2.CellArea}! Start={start}, End={end}");
                return false;
            }

            var path = nodePath.Select(n => new Point(n.X, n.Y)).ToList();

            // Trim path so it only reaches into the rooms it connect to. This also allows us to ignore these cells that are in the rooms
            var startIndex = path.IndexOf(path.Last(p => room1.CellArea.Contains(p)));
            var endIndex = path.IndexOf(path.First(p => room2.CellArea.Contains(p)));

            if (endIndex < path.Count - 1)
            {
                path.RemoveRange(endIndex + 1, path.Count - endIndex - 1);
            }
            if (startIndex > 0)
            {
                path.RemoveRange(0, startIndex);
            }

            // The saved path begins with one room cell and ends with one room cell. CreateCorridor
            // uses those ends to place openings.
            _corridors.Add(new RoomCorridor(room1, room2, path));

            // Mark route as 'off-limits' - not including the start and end cells as they are already taken up by the rooms themselves
            pathFinderIndex = 1;
            for (; pathFinderIndex < path.Count - 1; pathFinderIndex++)
            {
                HoldCell(path[pathFinderIndex].X, path[pathFinderIndex].Y);
            }

            return true;
        }

        #endregion Join rooms

        #region Create corridors

        private void CreateCorridors()
        {
            foreach (var corridor in _corridors)
            {
                CreateCorridor(corridor);
            }
        }

        /// <summary>
        /// A two-point path means the rooms touch, so the wall between them can be removed instead
        /// of drawing a corridor.
        /// </summary>
        private void CreateCorridor(RoomCorridor corridor)
        {
            var path = corridor.Path;

            if (TryJoinRooms(path, corridor.Room1, corridor.Room2))
            {
                // No need to create the corridor - the rooms have been joined
                return;
            }

            var startIndex = 0;
            var endIndex = path.Count - 1;
            // Prevent first and last segments of corridor from having walls
            for (var i = startIndex + 1; i < endIndex; i++)
            {
                CreateCorridorWalls(path[i - 1], path[i], path[i + 1]);
                UseCell(path[i].X, path[i].Y);

                // Make every other tile a light source
                if (i % 2 == 0)
                {
                    AddRandomLight(new Vector2(path[i].X * 3 + 1.5f, path[i].Y * 3 + 1.5f), 3f);
                }
            }

            // Fill in the gaps at the start and end of the corridor
            CreateOpeningBetween(path[startIndex], path[startIndex + 1]);
            CreateOpeningBetween(path[endIndex - 1], path[endIndex]);
        }

        /// <summary>
        /// Join two rooms together by removing a wall if they can and returns true if this was achieved
        /// </summary>
        private bool TryJoinRooms(List<Point> path, Room room1, Room room2)
        {
            // Merging is refused for stairwell rooms (CanBeMerged is false) and for any path that
            // is not exactly two adjacent cells.
            if (path.Count != 2 || !room1.CanBeMerged || !room2.CanBeMerged) return false;

            // Merged groups are kept to an eighth of the target map. On a 40x30 target, the two
            // groups together may cover at most 150 cells.
            var maxArea = _options.CellWidth * _options.CellHeight / 8;
            if (room1.GetMergedArea() + room2.GetMergedArea() > maxArea) return false;

            if (!JoinRooms(room1, room2)) return false;
            // Merged both ways so that each room's merged area covers the other in later checks.
            room1.MergeWith(room2);
            room2.MergeWith(room1);

            return true;
        }

        private bool JoinRooms(Room room1, Room room2)
        {
            // First case: the rooms share a vertical edge at x, and walls are removed along the
            // rows where both rooms exist.
            if (room1.CellArea.Right == room2.CellArea.Left || room1.CellArea.Left == room2.CellArea.Right)
            {
                var x = room1.CellArea.Right == room2.CellArea.Left ? room2.CellArea.Left : room2.CellArea.Right;

                // Allow 1 space between each room if large enough
                var minRemoveY = Math.Max(room1.CellArea.Top, room2.CellArea.Top);
                // Example: overlap rows 2..8 (a span of 6). If minRemoveY moves up by 2 to 4 and
                // maxRemoveY then moves down by 1 to 7, walls are removed at rows 4, 5 and 6,
                // leaving wall on both sides.
                var maxRemoveY = Math.Min(room1.CellArea.Bottom, room2.CellArea.Bottom);
                if (maxRemoveY - minRemoveY > 2)
                {
                    minRemoveY += Random.Next(maxRemoveY - minRemoveY - 1);
                    if (maxRemoveY - minRemoveY > 2)
                    {
                        maxRemoveY -= Random.Next(maxRemoveY - minRemoveY - 1);
                    }
                }

                var wallFlags = WallFlags.Vertical;
                if (room1.DoesFloorTileMatch(room2))
                {
                    // The separator flag is added to the removal only when both rooms use the same
                    // floor tile.
                    wallFlags |= WallFlags.VerticalSeparator;
                }

                for (var y = minRemoveY; y < maxRemoveY; y++)
                {
                    RemoveWall(x, y, wallFlags);
                }

                return true;
            }

            // Second case: the rooms share a horizontal edge at y, handled the same way along the
            // columns.
            if (room1.CellArea.Bottom == room2.CellArea.Top || room1.CellArea.Top == room2.CellArea.Bottom)
            {
                var y = room1.CellArea.Bottom == room2.CellArea.Top ? room2.CellArea.Top : room2.CellArea.Bottom;

                // Allow 1 space between each room if large enough
                var minRemoveX = Math.Max(room1.CellArea.Left, room2.CellArea.Left);
                var maxRemoveX = Math.Min(room1.CellArea.Right, room2.CellArea.Right);
                if (maxRemoveX - minRemoveX > 2)
                {
                    minRemoveX += Random.Next(maxRemoveX - minRemoveX - 1);
                    if (maxRemoveX - minRemoveX > 2)
                    {
                        maxRemoveX -= Random.Next(maxRemoveX - minRemoveX - 1);
                    }
                }

                var wallFlags = WallFlags.Horizontal;
                if (room1.DoesFloorTileMatch(room2))
                {
                    wallFlags |= WallFlags.HorizontalSeparator;
                }

                for (var x = minRemoveX; x < maxRemoveX; x++)
                {
                    RemoveWall(x, y, wallFlags);
                }

                return true;
            }

            return false;
        }

        private Room FindRoom(Vertex networkVertex)
        {
            return Rooms.FirstOrDefault(r => r.NetworkVertex == networkVertex);
        }

        private Point GetRandomPointInRoom(Room room)
        {
            // Picks a random start or end cell inside the room's rectangle for routing.
            return new Point(Random.Next(room.CellArea.Left, room.CellArea.Right), Random.Next(room.CellArea.Top, room.CellArea.Bottom));
        }

        /// <summary>
        /// Adds a wall on each side of the current cell that neither neighbour lies on. Example: a
        /// straight run (4,5), (5,5), (6,5) gets walls on its top and bottom edges only, while a
        /// corner gets walls on its two outer sides.
        /// </summary>
        private void CreateCorridorWalls(Point previous, Point current, Point next)
        {
            if (previous.X >= current.X && next.X >= current.X)
            {
                AddWall(current.X, current.Y, WallFlags.Vertical);
            }
            if (previous.Y >= current.Y && next.Y >= current.Y)
            {
                AddWall(current.X, current.Y, WallFlags.Horizontal);
            }
            if (previous.X <= current.X && next.X <= current.X)
            {
                // Wall lines are on cell edges: x is the left edge of cell x, so x+1 is its right
                // edge, and y+1 is the bottom edge.
                AddWall(current.X + 1, current.Y, WallFlags.Vertical);
            }
            if (previous.Y <= current.Y && next.Y <= current.Y)
            {
                AddWall(current.X, current.Y + 1, WallFlags.Horizontal);
            }
        }

        /// <summary>
        /// Opens the edge of point2 that faces point1. Equal points match no branch and open
        /// nothing.
        /// </summary>
        private void CreateOpeningBetween(Point point1, Point point2)
        {
            if (point1.X < point2.X)
            {
                _roomGenerator.CreateVerticalOpening(point2.X, point2.Y);
            }
            else if (point1.X > point2.X)
            {
                _roomGenerator.CreateVerticalOpening(point2.X + 1, point2.Y);
            }
            else if (point1.Y < point2.Y)
            {
                _roomGenerator.CreateHorizontalOpening(point2.X, point2.Y);
            }
            else if (point1.Y > point2.Y)
            {
                _roomGenerator.CreateHorizontalOpening(point2.X, point2.Y + 1);
            }
        }

        #endregion Create corridors

        #region Set distances

        /// <summary>
        /// Sequentially finds the closest rooms to work out how far from the specified room type each other room is
        /// </summary>
        private void SetDistanceFrom(Room rootRoom, Room.DistanceType type)
        {
            // Breadth-first search over links treated as two-way. Each room gets its hop count
            // from rootRoom under the given distance type.
            var distance = 0;
            rootRoom.SetDistance(type, distance);

            var parentRooms = new List<Room>() { rootRoom };
            var allChildRooms = new List<Room>();
            do
            {
                distance++;
                allChildRooms.Clear();

                foreach (var parentRoom in parentRooms)
                {
                    // Relies on rooms not yet reached reporting a negative distance. Rooms the
                    // search never reaches keep that value.
                    var childRooms = Rooms.Where(r =>
                        r.GetDistance(type) < 0 && (parentRoom.Connections.Contains(r) || r.Connections.Contains(parentRoom))
                            && !allChildRooms.Contains(r));

                    allChildRooms.AddFrom(childRooms);
                }

                // Distances are set after the whole level is collected, so rooms found later in
                // the same level are not treated as already visited while collecting.
                foreach (var childRoom in allChildRooms)
                {
                    childRoom.SetDistance(type, distance);
                }

                // Move child rooms to the parentRooms list ready for another iteration
                parentRooms.RepopulateWith(allChildRooms);
            } while (parentRooms.Count > 0);
        }

        #endregion Set distances

        #region Enemy densities

        private void SetDensities(Room exitRoom)
        {
            // Example: an exit 7 hops from the start gives halfDistance 4. Rooms 1-4 hops from the
            // start fall in the first half and are scaled by start distance; the rest are scaled
            // by exit distance.
            var totalDistance = exitRoom.DistanceFromStart;
            var halfDistance = (int)Math.Ceiling((double)totalDistance / 2);
            var minDensity = float.MaxValue;
            var maxDensity = 0f;

            foreach (var room in Rooms)
            {
                // Skips the start room (distance 0) and any room with a negative distance, so they
                // keep their earlier densities and placeholders.
                if (room.DistanceFromStart <= 0)
                {
                    continue;
                }

                // The placeholder id is offset by hop distance, so rooms at the same depth share
                // one value.
                room.EnemyPlaceholder = (MapPlaceholderType) (768 + (room.DistanceFromStart - 1));

                int difficultySection;
                if (room.DistanceFromStart <= halfDistance)
                {
                    difficultySection = MyMath.ConvertFromUnit(MyMath.ConvertToUnit(room.DistanceFromStart - 1, halfDistance), 2.5f);
                    room.SpecialEnemyPlaceholder = (MapPlaceholderType) (1024 + (halfDistance - room.DistanceFromStart));
                }
                else
                {
                    var unitValue = MyMath.ConvertToUnit(room.DistanceFromExit, totalDistance - halfDistance);
                    difficultySection = MyMath.MirrorWrap(4 - MyMath.ConvertFromUnit(unitValue, 2.5f), 0, 4);
                    room.SpecialEnemyPlaceholder = (MapPlaceholderType) (512 + room.DistanceFromExit);
                }

                // Dividing by the square root of the area lowers density in large rooms. Example:
                // difficulty 3 in a 16-cell room gives 3 / 4 = 0.75.
                room.EnemyDensity = GetRoomDifficulty(difficultySection) / MathF.Sqrt(room.CellArea.GetArea());

                if (room.EnemyDensity < minDensity) minDensity = room.EnemyDensity;
                if (room.EnemyDensity > maxDensity) maxDensity = room.EnemyDensity;
            }

            foreach (var room in Rooms)
            {
                if (room.DistanceFromStart <= 0)
                {
                    continue;
                }

                // Rescales the raw densities to 0..1 across all scored rooms. Enemy density then
                // ends between 0.2 and 0.8, and crate density between 0.05 and 0.2.
                var t = (room.EnemyDensity - minDensity) / (maxDensity - minDensity);
                room.EnemyDensity = 0.2f + t * 0.6f;
                room.CrateDensity = 0.05f + t * 0.15f;
            }
        }

        /// <summary>
        /// Maps sections 0-4 to difficulty weights. Section 3 is lower than section 2. Any other
        /// value logs an error and returns the weight of section 0.
        /// </summary>
        private float GetRoomDifficulty(int section)
        {
            switch (section)
            {
                case 0:
                    return 1;
                case 1:
                    return 1.85f;
                case 2:
                    return 3;
                case 3:
                    return 2.5f;
                case 4:
                    return 4;
            }

            Logger.Instance.Error($"Invalid room difficulty specified! ({section})");
            return 1;
        }

        #endregion Enemy densities

        /// <summary>
        /// Fills every cell not marked used with floor id 165. The check uses IsCellUsed, so the
        /// result depends on the cells marked by UseCells and UseCell.
        /// </summary>
        private void FillUnusedAreasWithRock()
        {
            for (var y = 0; y < this.CellHeight; y++)
            {
                for (var x = 0; x < this.CellWidth; x++)
                {
                    if (!IsCellUsed(x, y))
                    {
                        this.Floors[this.GetCellIndex(x, y)] = 165;
                    }
                }
            }
        }
    }
}
