using System.Collections.Generic;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Lighting
{
    public class OccluderSegment
    {
        private Vector2 _diff;

        public OccluderPoint P1 { get; private set; }
        public OccluderPoint P2 { get; private set; }

        /// <summary>
        /// Created once, pointing at this segment, so the segment can be linked into a LinkedList
        /// without allocating a node each time. A node can belong to only one list at a time.
        /// </summary>
        public LinkedListNode<OccluderSegment> Node { get; }

        public OccluderSegment()
        {
            Node = new LinkedListNode<OccluderSegment>(this);
        }

        /// <summary>
        /// _diff is captured here, so the positions are assumed fixed until the next Initialise.
        /// </summary>
        public void Initialise(OccluderPoint point1, OccluderPoint point2)
        {
            P1 = point1;
            P2 = point2;
            P1.Segment = this;
            P2.Segment = this;
            _diff = P1.Position - P2.Position;
        }

        public void Update(Vector2 origin)
        {
            P1.Angle = MyMath.Atan2(P1.Position - origin);
            P2.Angle = MyMath.Atan2(P2.Position - origin);

            // Prepare perpendicular vector with the end points in a defined order,
            // this allows us to sort the segments with no overlap
            P1.Begin = MathHelper.WrapAngle(P2.Angle - P1.Angle) > 0;
            P2.Begin = !P1.Begin;
        }

        public bool IsInFrontOf(OccluderSegment other, Vector2 relativeTo)
        {
            // A     _       _
            // B     _       _
            //  C      A     B   C
            bool aLeftOf = other.LeftOf(P1.ShortenedPosition);
            bool bLeftOf = other.LeftOf(P2.ShortenedPosition);
            if (aLeftOf == bLeftOf)
            {
                // relativeTo is the viewer. The segment is in front when it lies on the viewer's
                // side of the other line.
                var cLeftOf = other.LeftOf(relativeTo);
                if (bLeftOf != cLeftOf)
                    return true;
            }

            // A   _       _
            // B   _       _
            // C    A     B
            bool otherAIsLeft = LeftOf(other.P1.ShortenedPosition);
            bool otherBIsLeft = LeftOf(other.P2.ShortenedPosition);
            if (otherAIsLeft == otherBIsLeft)
            {
                var otherCIsLeft = LeftOf(relativeTo);
                if (otherBIsLeft == otherCIsLeft)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A point lying exactly on the line returns false.
        /// </summary>
        private bool LeftOf(Vector2 point)
        {
            // Below is the matrix implementation of:
            // cross((point - other.P2.ShortenedPosition), other.Diff) > 0
            // But mangled to avoid allocation of a vector object every time it's called
            return _diff.X * (point.Y - P2.Position.Y) < _diff.Y * (point.X - P2.Position.X);
        }

        public override string ToString()
        {
            return "{" + P1.Position + ", " + P2.Position + "}";
        }
    }
}
