/*
 * Computes the region visible from a single origin among a set of line occluders, as a light fan
 * or as shadow shapes. Occluders are added as lines, squares or polygons into pooled point and
 * segment lists, which ClearOccluders rewinds without freeing; SetOrigin then moves the viewpoint.
 * ComputeVisibility sorts endpoints by angle and sweeps round twice, keeping open segments ordered
 * nearest first, and yields each angular range with its nearest segment. The two
 * Compute...Polygons methods turn those ranges into fan triangles or into shadow quads and
 * pentagons.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Lighting
{
    internal class VisibilityComputer
    {
        /// <summary>
        /// Pool of points; only the first _pointCount are live, and the rest are kept for reuse.
        /// </summary>
        private readonly List<OccluderPoint> _points;
        private int _pointCount;

        private readonly List<OccluderSegment> _segments;
        private int _segmentCount;

        private Vector2 _origin;

        /// <summary>
        /// Used only by shadow polygons; the default constructor leaves it at zero.
        /// </summary>
        private readonly float _radius;

        public IEnumerable<OccluderSegment> Segments
        {
            get
            {
                for (int i = 0; i < _segmentCount; ++i)
                    yield return _segments[i];
            }
        }

        public VisibilityComputer()
        {
            _segments = new List<OccluderSegment>();
            _points = new List<OccluderPoint>();
        }

        public VisibilityComputer(float radius) : this()
        {
            // With √2, a quad spanning up to 90° keeps its far edge no nearer than radius: the
            // chord midpoint lies at radius × √2 × cos 45° = radius.
            _radius = radius * (float)System.Math.Sqrt(2); // So corners of shadows are obtuse
        }

        #region Add occluders

        public void AddPolygonOccluder(Vector2[] vertices)
        {
            // Adds the closing edge first, then walks the edges backward, so every consecutive
            // vertex pair gets a segment.
            AddLineOccluder(vertices[0], vertices[vertices.Length - 1]);
            for (int i = vertices.Length - 1; i > 0; --i)
            {
                AddLineOccluder(vertices[i], vertices[i - 1]);
            }
        }

        public void AddSquareOccluder(Vector2 position, float width, float rotation)
        {
            float x = position.X, y = position.Y, d = width * 0.5f * (float)Math.Sqrt(2);
            // Corners start 45° off the rotation and step 90°; for width 2 and rotation 0 they
            // fall at (±1, ±1) from the centre.
            rotation += MathHelper.PiOver4;
            var p = new Vector2[4];
            for (int i = 0; i < 4; ++i)
            {
                p[i] = new Vector2((float)Math.Cos(rotation) * d + x,
                                    (float)Math.Sin(rotation) * d + y);
                rotation += MathHelper.PiOver2;
            }
            AddLineOccluder(p[0], p[1]);
            AddLineOccluder(p[1], p[2]);
            AddLineOccluder(p[2], p[3]);
            AddLineOccluder(p[3], p[0]);
        }

        public void AddLineOccluders(IEnumerable<LineSegment> lines)
        {
            foreach (var line in lines)
            {
                AddLineOccluder(line.Point1, line.Point2);
            }
        }

        public void AddLineOccluder(Vector2 position1, Vector2 position2)
        {
            // Each point also keeps a position 0.01 of the way toward the other end.
            var point1 = CreatePoint(position1, VectorMath.Interpolate(position1, position2, 0.01f));
            var point2 = CreatePoint(position2, VectorMath.Interpolate(position2, position1, 0.01f));
            CreateSegment(point1, point2);
        }

        #endregion Add occluders

        #region Pool handling

        private OccluderPoint CreatePoint(Vector2 position, Vector2 shortenedPosition)
        {
            var point = CreatePoint();
            point.Initialise(position, shortenedPosition);
            return point;
        }

        private OccluderPoint CreatePoint()
        {
            var pointIndex = _pointCount;
            _pointCount++;
            // Grows the pool only when every existing entry is in use; the returned object is
            // overwritten after the next ClearOccluders.
            if (_pointCount > _points.Count)
                _points.Add(new OccluderPoint());
            return _points[pointIndex];
        }

        private OccluderSegment CreateSegment(OccluderPoint point1, OccluderPoint point2)
        {
            var segment = CreateSegment();
            segment.Initialise(point1, point2);
            return segment;
        }

        private OccluderSegment CreateSegment()
        {
            var segmentIndex = _segmentCount;
            _segmentCount++;
            if (_segmentCount > _segments.Count)
                _segments.Add(new OccluderSegment());
            return _segments[segmentIndex];
        }

        #endregion Pool handling

        public void SetOrigin(Vector2 origin)
        {
            _origin = origin;
        }

        public void ClearOccluders()
        {
            _segmentCount = 0;
            _pointCount = 0;
        }

        private void UpdateSegments()
        {
            for (int i = 0; i < _segmentCount; ++i)
                _segments[i].Update(_origin);
        }

        public void ComputeLightPolygons(IndexedVertexList destination)
        {
            // Aggressive allocation and clearing of vertices is avoided by reusing existing structures in the VertexPool

            destination.Clear();

            // Added once before any triangle, as the common apex of the fan triangles.
            destination.AddVertex(_origin);

            // This returns all visible segments, either light or shadow
            foreach (var detail in ComputeVisibility())
            {
                AddLightPolygon(destination, detail.Angle1, detail.Angle2, detail.Segment);
            }
        }

        public void ComputeShadowPolygons(IndexedVertexList destination)
        {
            // Aggressive allocation and clearing of vertices is avoided by reusing existing structures in the VertexPool
            
            destination.Clear();

            // This returns all visible segments, either light or shadow
            foreach (var detail in ComputeVisibility())
            {
                AddShadowPolygon(destination, detail.Angle1, detail.Angle2, detail.Segment);
            }
        }

        public IEnumerable<VisibilityDetail> ComputeVisibility()
        {
            var openSegments = new LinkedList<OccluderSegment>();

            // Refreshes each live segment against the current origin before the points are sorted
            // by angle.
            UpdateSegments();

            // Get a list of all of the points, sorted relative to PI from the origin
            _points.Sort(0, _pointCount, null);

            var hasMissingSegments = false;

            float beginAngle = 0;
            // Only the second pass yields. The first leaves open the segments that wrap past the
            // end of the sort order, so the second pass starts with the right nearest segment.
            for (int pass = 0; pass < 2; ++pass)
            {
                OccluderSegment currentSegment = openSegments.Count > 0 ? openSegments.First.Value : null;

                for (int i = 0; i < _pointCount; ++i)
                {
                    //p = the closest remaining point
                    var point = _points[i];

                    var previousSegment = currentSegment;

                    if (point.Begin)
                    {
                        // Insert into the right place in the list keeping it sorted
                        var node = openSegments.First;
                        // Keeps the list ordered nearest first, so First is always the visible
                        // segment.
                        while (node != null && point.Segment.IsInFrontOf(node.Value, _origin))
                        {
                            node = node.Next;
                        }

                        if (node == null)
                            openSegments.AddLast(point.Segment.Node);
                        else
                            openSegments.AddBefore(node, point.Segment.Node);
                    }
                    else
                    {
                        // Remove from the list
                        if (openSegments.Contains(point.Segment))
                        {
                            // Guarded because, in the first pass, a wrapping segment's end point
                            // is met before its begin point.
                            openSegments.Remove(point.Segment.Node);
                        }
                    }

                    currentSegment = openSegments.Count > 0 ? openSegments.First.Value : null;

                    // The nearest segment changed, so the range since beginAngle is finished.
                    if (previousSegment != currentSegment)
                    {
                        if (pass == 1)
                        {
                            // No open segment means a direction with no occluder; it is counted
                            // and logged rather than yielded.
                            if (previousSegment != null)
                                yield return new VisibilityDetail(beginAngle, point.Angle, previousSegment);
                            else
                                hasMissingSegments = true;
                        }
                        beginAngle = point.Angle;
                    }
                }
            }

            // Runs only if the caller enumerates to the end. Clearing detaches the segments' nodes
            // so they can join the next call's list.
            openSegments.Clear();

            if (hasMissingSegments)
                Logger.Instance.Warn($"VisibilityComputer has missing segments! {this._origin}");
        }

        public void AddLightPolygon(IndexedVertexList destination, float angle1, float angle2, OccluderSegment segment)
        {
            // Unit-length points on the two rays; they fix only the directions for the
            // intersections.
            var p1 = _origin + MyMath.FastSinCosVector(angle1, 1);
            var p2 = _origin + MyMath.FastSinCosVector(angle2, 1);
            // Where each ray crosses the segment's line gives the lit triangle's far edge.
            var segmentStart = VectorMath.LineLineIntersection(segment.P1.Position, segment.P2.Position, _origin, p1);
            var segmentEnd = VectorMath.LineLineIntersection(segment.P1.Position, segment.P2.Position, _origin, p2);

            destination.AddFanTriangle(segmentStart, segmentEnd);
        }

        private void AddShadowPolygon(IndexedVertexList destination, float angle1, float angle2, OccluderSegment segment)
        {
            // Unlike the light fan, these points sit at _radius and form the shadow's far side.
            var p1 = _origin + MyMath.FastSinCosVector(angle1, _radius);
            var p2 = _origin + MyMath.FastSinCosVector(angle2, _radius);
            var segmentStart = VectorMath.LineLineIntersection(segment.P1.Position, segment.P2.Position, _origin, p1);
            var segmentEnd = VectorMath.LineLineIntersection(segment.P1.Position, segment.P2.Position, _origin, p2);

            // Wrapped to -π..π so a range crossing the ±π seam still measures its true span.
            var angle = MathHelper.WrapAngle(angle2 - angle1);
            if (Math.Abs(angle) <= MathHelper.PiOver2)
            {
                destination.AddQuad(segmentStart, p1, p2, segmentEnd);
                return;
            }

            // Wider ranges get an extra corner halfway round; for 120°, the chord alone would pass
            // only 0.5 × _radius from the origin.
            var midAngle = angle1 + angle / 2;
            var mid = _origin + MyMath.FastSinCosVector(midAngle, _radius);

            destination.AddPentagon(segmentStart, p1, mid, p2, segmentEnd);
        }
    }
}
