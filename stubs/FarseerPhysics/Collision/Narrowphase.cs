// Replacement for Farseer's contact generation, written for Final Days from the game's calls:
// finds where two shapes overlap (circle-circle, polygon-circle, polygon-polygon) as a normal and
// up to two world points with their penetration depths.
using System;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision
{
    /// <summary>Overlap of two shapes: Normal points from shape A to shape B, separations are negative when overlapping.</summary>
    internal struct Manifold
    {
        public Vector2 Normal;
        public FixedArray2<Vector2> Points;
        public FixedArray2<float> Separations;
        public int PointCount;

        public void Add(Vector2 point, float separation)
        {
            Points[PointCount] = point;
            Separations[PointCount] = separation;
            PointCount++;
        }
    }

    internal static class Narrowphase
    {
        public static void Collide(Shape a, ref Transform xfA, Shape b, ref Transform xfB, out Manifold manifold)
        {
            manifold = default;
            if (a is CircleShape circleA)
            {
                if (b is CircleShape circleB)
                    CircleCircle(circleA, ref xfA, circleB, ref xfB, ref manifold);
                else
                {
                    PolygonCircle((PolygonShape)b, ref xfB, circleA, ref xfA, ref manifold);
                    manifold.Normal = -manifold.Normal;
                }
            }
            else if (b is CircleShape circleB)
                PolygonCircle((PolygonShape)a, ref xfA, circleB, ref xfB, ref manifold);
            else
                PolygonPolygon((PolygonShape)a, ref xfA, (PolygonShape)b, ref xfB, ref manifold);
        }

        private static void CircleCircle(CircleShape a, ref Transform xfA, CircleShape b, ref Transform xfB, ref Manifold manifold)
        {
            Vector2 centerA = xfA.Apply(a.Position);
            Vector2 centerB = xfB.Apply(b.Position);
            Vector2 delta = centerB - centerA;
            float radii = a.Radius + b.Radius;
            float distanceSquared = delta.LengthSquared();
            if (distanceSquared > radii * radii)
                return;

            float distance = MathF.Sqrt(distanceSquared);
            Vector2 normal = distance > Settings.Epsilon ? delta / distance : Vector2.UnitX;
            Vector2 surfaceA = centerA + a.Radius * normal;
            Vector2 surfaceB = centerB - b.Radius * normal;
            manifold.Normal = normal;
            manifold.Add((surfaceA + surfaceB) / 2, distance - radii);
        }

        /// <summary>Normal points from the polygon to the circle.</summary>
        private static void PolygonCircle(PolygonShape polygon, ref Transform xfP, CircleShape circle, ref Transform xfC, ref Manifold manifold)
        {
            Vector2 center = xfP.InverseApply(xfC.Apply(circle.Position));
            float radius = circle.Radius;
            var vertices = polygon.Vertices;
            var normals = polygon.Normals;

            int edge = 0;
            float maxSeparation = float.MinValue;
            for (int i = 0; i < vertices.Count; i++)
            {
                float s = Vector2.Dot(normals[i], center - vertices[i]);
                if (s > radius)
                    return;
                if (s > maxSeparation)
                {
                    maxSeparation = s;
                    edge = i;
                }
            }

            Vector2 v1 = vertices[edge];
            Vector2 v2 = vertices[(edge + 1) % vertices.Count];
            Vector2 localNormal;
            Vector2 closest;
            float separation;

            if (maxSeparation < Settings.Epsilon)
            {
                // Centre inside the polygon: push out through the nearest face.
                localNormal = normals[edge];
                closest = center - maxSeparation * localNormal;
                separation = maxSeparation - radius;
            }
            else
            {
                closest = Distance.ClosestOnSegment(v1, v2, center);
                Vector2 delta = center - closest;
                float distance = delta.Length();
                if (distance > radius)
                    return;
                localNormal = distance > Settings.Epsilon ? delta / distance : normals[edge];
                separation = distance - radius;
            }

            Vector2 surfaceCircle = center - radius * localNormal;
            manifold.Normal = xfP.Rotate(localNormal);
            manifold.Add(xfP.Apply((closest + surfaceCircle) / 2), separation);
        }

        private static void PolygonPolygon(PolygonShape a, ref Transform xfA, PolygonShape b, ref Transform xfB, ref Manifold manifold)
        {
            float separationA = MaxSeparation(a, ref xfA, b, ref xfB, out int edgeA);
            if (separationA > 0)
                return;
            float separationB = MaxSeparation(b, ref xfB, a, ref xfA, out int edgeB);
            if (separationB > 0)
                return;

            // Reference face: the face of least penetration, preferring A when nearly equal.
            PolygonShape reference, incident;
            Transform xfRef, xfInc;
            int referenceEdge;
            bool flip;
            if (separationB > separationA + 0.1f * Settings.LinearSlop)
            {
                reference = b; xfRef = xfB; incident = a; xfInc = xfA; referenceEdge = edgeB; flip = true;
            }
            else
            {
                reference = a; xfRef = xfA; incident = b; xfInc = xfB; referenceEdge = edgeA; flip = false;
            }

            Vector2 normal = xfRef.Rotate(reference.Normals[referenceEdge]);
            Vector2 ref1 = xfRef.Apply(reference.Vertices[referenceEdge]);
            Vector2 ref2 = xfRef.Apply(reference.Vertices[(referenceEdge + 1) % reference.Vertices.Count]);

            // Incident edge: the edge of the other polygon facing most against the reference normal.
            int incidentEdge = 0;
            float minDot = float.MaxValue;
            for (int i = 0; i < incident.Normals.Count; i++)
            {
                float dot = Vector2.Dot(normal, xfInc.Rotate(incident.Normals[i]));
                if (dot < minDot)
                {
                    minDot = dot;
                    incidentEdge = i;
                }
            }
            Vector2 inc1 = xfInc.Apply(incident.Vertices[incidentEdge]);
            Vector2 inc2 = xfInc.Apply(incident.Vertices[(incidentEdge + 1) % incident.Vertices.Count]);

            // Clip the incident edge to the side planes of the reference edge.
            Vector2 tangent = MathUtils.SafeNormalize(ref2 - ref1, Vector2.UnitX);
            if (!ClipSegment(ref inc1, ref inc2, -tangent, -Vector2.Dot(tangent, ref1)))
                return;
            if (!ClipSegment(ref inc1, ref inc2, tangent, Vector2.Dot(tangent, ref2)))
                return;

            manifold.Normal = flip ? -normal : normal;
            float offset = Vector2.Dot(normal, ref1);
            AddClipPoint(ref manifold, inc1, normal, offset);
            AddClipPoint(ref manifold, inc2, normal, offset);
        }

        private static void AddClipPoint(ref Manifold manifold, Vector2 point, Vector2 normal, float offset)
        {
            float separation = Vector2.Dot(normal, point) - offset;
            if (separation <= 0)
                manifold.Add(point - 0.5f * separation * normal, separation);
        }

        /// <summary>Keeps the part of the segment where dot(planeNormal, p) &lt;= planeOffset.</summary>
        private static bool ClipSegment(ref Vector2 p1, ref Vector2 p2, Vector2 planeNormal, float planeOffset)
        {
            float d1 = Vector2.Dot(planeNormal, p1) - planeOffset;
            float d2 = Vector2.Dot(planeNormal, p2) - planeOffset;
            if (d1 > 0 && d2 > 0)
                return false;
            if (d1 > 0)
                p1 += d1 / (d1 - d2) * (p2 - p1);
            else if (d2 > 0)
                p2 += d2 / (d2 - d1) * (p1 - p2);
            return true;
        }

        /// <summary>Largest separation of <paramref name="b"/> from any face of <paramref name="a"/>.</summary>
        private static float MaxSeparation(PolygonShape a, ref Transform xfA, PolygonShape b, ref Transform xfB, out int edge)
        {
            edge = 0;
            float max = float.MinValue;
            for (int i = 0; i < a.Vertices.Count; i++)
            {
                Vector2 normal = xfA.Rotate(a.Normals[i]);
                Vector2 vertex = xfA.Apply(a.Vertices[i]);
                float min = float.MaxValue;
                for (int j = 0; j < b.Vertices.Count; j++)
                    min = Math.Min(min, Vector2.Dot(normal, xfB.Apply(b.Vertices[j]) - vertex));
                if (min > max)
                {
                    max = min;
                    edge = i;
                }
            }
            return max;
        }
    }
}
