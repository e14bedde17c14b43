/*
 * Turns the tiles and doors inside a map rectangle into line segments that block light.
 * GetSegments refills one reused list in three steps: a scan of column boundaries for vertical
 * wall edges, a scan of row boundaries for horizontal ones, then each door inside the area appends
 * its own segments. Tiles are centred on integer coordinates, so every wall segment lies on a
 * half-integer line.
 */
using System.Collections.Generic;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.World;
using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Lighting
{
  /// <summary>
  /// Extracts a list of line segments to act as light occluders, from the map data.
  /// </summary>
  class LightOccluderProvider
  {
    readonly GameWorld _gameWorld;
    /// <summary>
    /// GetSegments returns this same list and refills it on each call, so a caller must finish with
    /// one result before asking again.
    /// </summary>
    readonly List<LineSegment> _segments;

    public LightOccluderProvider(GameWorld gameWorld)
    {
      _gameWorld = gameWorld;
      _segments = new List<LineSegment>();
    }

    /// <summary>
    /// Get line segments corresponding to occluding walls and doors.
    /// Map tiles are treated as being 1x1.  Segments are offset so that they fall on tile borders.
    /// </summary>
    /// <param name="area">Only worry about walls in this area.</param>
    /// <returns>A list of line segments.</returns>
    public List<LineSegment> GetSegments(Rectangle area)
    {
      _segments.Clear();

      AddVerticalWallSegments(area);
      AddHorizontalWallSegments(area);

      AddDoorSegments(area);

      return _segments;
    }

    #region Walls

    /// <summary>
    /// Scans boundary x, between tiles x - 1 and x, from top to bottom; each run of edge becomes a
    /// segment at x - 0.5.
    /// </summary>
    void AddVerticalWallSegments(Rectangle area)
    {
      // Inclusive because Rectangle.Right is one past the last column.
      for (int x = area.Left; x <= area.Right; x++)
      {
        var inWall = false;
        bool? wasLeftOccluding = null;
        var wallY = 0f;
        // Holds the run's end Y, not a length.
        var wallHeight = 0f;

        for (int y = area.Top; y < area.Bottom; y++)
        {
          // Map edges are walls, otherwise lookup the occluding tiles.
          // Kind of intuitiveesque.  Draw it out on paper if you have to.
          var colLeft = (x != area.Left) ? DoesTileOccludeLight(x - 1, y) : true;
          var colRight = (x != area.Right) ? DoesTileOccludeLight(x, y) : true;

          // An edge exists only where exactly one side occludes. Outside the area counts as
          // occluding, so an open tile on the boundary yields an edge.
          var cellOccluded = colLeft ^ colRight;

          if (cellOccluded)
          {
            if (!inWall)
            {
              inWall = true;
              wasLeftOccluding = colLeft;
              // Example: a run starting at y = 3 spans 2.5 to 3.5, and each further row adds 1 to
              // the end.
              wallY = y - 0.5f;
              wallHeight = y + 0.5f;
            }
            else
            {
              // The occluding side switched, so the run so far is emitted and a new one starts at
              // this row.
              if (wasLeftOccluding != colLeft)
              {
                _segments.Add(new LineSegment(
                  p1: new Vector2(x - 0.5f, wallY),
                  p2: new Vector2(x - 0.5f, wallHeight)
                ));

                wasLeftOccluding = colLeft;
                wallY = y - 0.5f;
              }

              wallHeight += 1f;
            }
          }

          if (inWall)
          {
            // Ends the run on the first row without an edge, or at the last row.
            if (!cellOccluded || y == area.Bottom - 1)
            {
              inWall = false;

              _segments.Add(new LineSegment(
                p1: new Vector2(x - 0.5f, wallY),
                p2: new Vector2(x - 0.5f, wallHeight)
              ));
            }
          }
        }
      }
    }

    /// <summary>
    /// Same scan with rows and columns swapped; segments lie at y - 0.5.
    /// </summary>
    void AddHorizontalWallSegments(Rectangle area)
    {
      for (int y = area.Top; y <= area.Bottom; y++)
      {
        var inWall = false;
        bool? wasTopOccluding = null;
        var wallX = 0f;
        var wallWidth = 0f;

        for (int x = area.Left; x < area.Right; x++)
        {
          var cellOccludesTop = (y != area.Top) ? DoesTileOccludeLight(x, y - 1) : true;
          var cellOccludesBottom = (y != area.Bottom) ? DoesTileOccludeLight(x, y) : true;

          var cellOccluded = cellOccludesTop ^ cellOccludesBottom;

          if (cellOccluded)
          {
            if (!inWall)
            {
              inWall = true;
              wasTopOccluding = cellOccludesTop;
              wallX = x - 0.5f;
              wallWidth = x + 0.5f;
            }
            else
            {
              if (wasTopOccluding != cellOccludesTop)
              {
                _segments.Add(new LineSegment(
                  p1: new Vector2(wallX, y - 0.5f),
                  p2: new Vector2(wallWidth, y - 0.5f)
                ));

                wasTopOccluding = cellOccludesTop;
                wallX = x - 0.5f;
              }

              wallWidth++;
            }
          }

          if (inWall)
          {
            if (!cellOccluded || x == area.Right - 1)
            {
              inWall = false;

              _segments.Add(new LineSegment(
                p1: new Vector2(wallX, y - 0.5f),
                p2: new Vector2(wallWidth, y - 0.5f)
              ));
            }
          }
        }
      }
    }

    bool DoesTileOccludeLight(int x, int y)
    {
      return (_gameWorld.Map.GetTile(x, y) as ILightOccluder) != null;
    }

    #endregion

    #region Doors

    void AddDoorSegments(Rectangle area)
    {
      foreach (var gameObject in _gameWorld.GameObjects)
      {
        var door = gameObject as ClientDoor;
        // Contains excludes the right and bottom edges of the area.
        if (door != null && area.Contains(door.MapPosition))
        {
          door.AddLightOccluderSegmentsTo(_segments);
        }
      }
    }

    #endregion
  }
}
