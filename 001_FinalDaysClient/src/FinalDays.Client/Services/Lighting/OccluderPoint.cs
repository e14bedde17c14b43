/*
 * Data types for the angular sweep in VisibilityComputer: a segment endpoint that can be sorted by
 * angle, and a visible-range result.
 */
using System;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Common.Models.GameObjects;

namespace FinalDays.Client.Services.Lighting
{
  // All angles are stored as radians

  public struct VisibilityDetail
  {
    /// <summary>
    /// The sweep range over which Segment is the nearest occluder.
    /// </summary>
    public readonly float Angle1;
    public readonly float Angle2;
    public readonly OccluderSegment Segment;

    public VisibilityDetail(float angle1, float angle2, OccluderSegment segment)
    {
      Angle1 = angle1;
      Angle2 = angle2;
      Segment = segment;
    }
  }

  public class OccluderPoint: IComparable<OccluderPoint>
  {
    public Vector2 Position { get; private set; }
    /// <summary>
    /// Set by VisibilityComputer at 0.01 of the way toward the segment's other end.
    /// </summary>
    public Vector2 ShortenedPosition { get; private set; }
    public bool Begin { get; set; }
    public OccluderSegment Segment { get; set; }
    public float Angle { get; set; }

    public OccluderPoint() { }

    public void Initialise(Vector2 position, Vector2 shortenedPosition)
    {
      Position = position;
      ShortenedPosition = shortenedPosition;
      Begin = false;
      Segment = null;
      Angle = 0;
    }

    /// <summary>
    /// Sorts by ascending angle. On a tie, begin points sort first, so a segment opening where
    /// another closes is added before that one is removed and the open set isn't briefly empty.
    /// </summary>
    public int CompareTo(OccluderPoint other)
    {
      if (Angle > other.Angle)
        return 1;

      if (Angle < other.Angle)
        return -1;

      // if the angles are the same, check to see
      // if the angle is pointing at the beginning
      // of the segment
      if (!Begin && other.Begin)
        return 1;

      if (Begin && !other.Begin)
        return -1;

      return 0;
    }

    public override string ToString()
    {
      return "{ p:" + Position + "a: " + Angle + " in " + Segment + "}";
    }
  }
}
