using System;
using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Physics
{
    /// <summary>
    /// Works out how well a sound carries between two points: it fades with distance and with every unit of
    /// sound-occluding wall or door it has to pass through.
    /// </summary>
    public class AudioPhysicsCalculator
    {
        public const float MaxHearingDistance = 30f;
        private const float OccludedLengthFalloff = 0.5f;
        private const float MinAudibleStrength = 0.05f;
        private const float MaxDistanceStep = 0.25f;
        private const float PanningDistance = 5f;

        private readonly World _world;
        private readonly Dictionary<Fixture, float> _entryFractions = new Dictionary<Fixture, float>();
        private readonly List<AudioOccluderPoint> _occluderPoints = new List<AudioOccluderPoint>();

        public AudioPhysicsCalculator(World world)
        {
            _world = world;
        }

        public bool CanHearSound(Vector2 listener, Vector2 source)
        {
            return CanHearSound(listener, source, out _, out _);
        }

        /// <summary>
        /// Whether a sound at the source reaches the listener; maxDistance is how far the sound carries in the
        /// listener's direction (allowing for occluders), filteredSignalStrength what is left of it (0-1) at the
        /// listener after distance and the occluders in between.
        /// </summary>
        public bool CanHearSound(Vector2 listener, Vector2 source, out float maxDistance, out float filteredSignalStrength)
        {
            float distance = Vector2.Distance(listener, source);
            float signalStrength = 1f - distance / MaxHearingDistance;
            if (signalStrength <= 0f)
            {
                maxDistance = 0f;
                filteredSignalStrength = 0f;
                return false;
            }

            FindOccluderPoints(listener, source);
            filteredSignalStrength = signalStrength * GetOcclusionFactor(_occluderPoints, distance, 1f);
            if (filteredSignalStrength < MinAudibleStrength)
            {
                maxDistance = 0f;
                return false;
            }
            maxDistance = GetMaxDistance(source, (float)Math.Atan2(listener.Y - source.Y, listener.X - source.X));
            return true;
        }

        /// <summary>
        /// How loud (0-1) a sound is at the given distance from its source when it carries maxDistance.
        /// </summary>
        public static float CalculateLoudness(float distance, float maxDistance)
        {
            if (maxDistance <= 0f || distance >= maxDistance)
            {
                return 0f;
            }
            return 1f - distance / maxDistance;
        }

        /// <summary>
        /// Stereo panning (-1 left to 1 right) of a sound whose source is delta away from the listener; sounds
        /// within PanningDistance of the listener are panned less.
        /// </summary>
        public static float CalculatePanning(float distance, Vector2 delta)
        {
            return MathHelper.Clamp(delta.X / Math.Max(distance, PanningDistance), -1f, 1f);
        }

        /// <summary>
        /// Counts the separate occluders that a straight line between the two points passes through.
        /// </summary>
        public int GetOccluderCount(Vector2 listener, Vector2 source)
        {
            if (listener == source)
            {
                return 0;
            }

            FindOccluderPoints(listener, source);
            int count = 0;
            float coveredUntil = -1f;
            foreach (var point in _occluderPoints)
            {
                if (point.StartFraction > coveredUntil)
                {
                    count++;
                }
                coveredUntil = Math.Max(coveredUntil, point.EndFraction);
            }
            return count;
        }

        /// <summary>
        /// How far a sound from the origin carries in the given direction before it can no longer be heard.
        /// </summary>
        public float GetMaxDistance(Vector2 origin, float angle)
        {
            var end = origin + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * MaxHearingDistance;
            FindOccluderPoints(origin, end);

            float distance = 0f;
            while (distance < MaxHearingDistance)
            {
                float next = Math.Min(distance + MaxDistanceStep, MaxHearingDistance);
                float strength = (1f - next / MaxHearingDistance)
                    * GetOcclusionFactor(_occluderPoints, MaxHearingDistance, next / MaxHearingDistance);
                if (strength < MinAudibleStrength)
                {
                    break;
                }
                distance = next;
            }
            return distance;
        }

        private static float GetOcclusionFactor(List<AudioOccluderPoint> points, float rayLength, float untilFraction)
        {
            float occludedFraction = 0f;
            float coveredUntil = 0f;
            foreach (var point in points)
            {
                float start = Math.Max(point.StartFraction, coveredUntil);
                float end = Math.Min(point.EndFraction, untilFraction);
                if (end > start)
                {
                    occludedFraction += end - start;
                }
                coveredUntil = Math.Max(coveredUntil, point.EndFraction);
            }
            return (float)Math.Pow(OccludedLengthFalloff, occludedFraction * rayLength);
        }

        /// <summary>
        /// Finds where the line enters (cast forwards) and leaves (cast backwards) each occluding fixture.
        /// </summary>
        private void FindOccluderPoints(Vector2 from, Vector2 to)
        {
            _entryFractions.Clear();
            _occluderPoints.Clear();
            if (from == to)
            {
                return;
            }

            _world.RayCast((fixture, point, normal, fraction) =>
            {
                if (IsOccluder(fixture))
                {
                    _entryFractions[fixture] = fraction;
                }
                return 1f;
            }, from, to);

            var exitFractions = new Dictionary<Fixture, float>();
            _world.RayCast((fixture, point, normal, fraction) =>
            {
                if (IsOccluder(fixture))
                {
                    exitFractions[fixture] = 1f - fraction;
                }
                return 1f;
            }, to, from);

            foreach (var entry in _entryFractions)
            {
                _occluderPoints.Add(new AudioOccluderPoint(entry.Value, exitFractions.TryGetValue(entry.Key, out float exit) ? exit : 1f));
            }
            foreach (var exit in exitFractions)
            {
                if (!_entryFractions.ContainsKey(exit.Key))
                {
                    _occluderPoints.Add(new AudioOccluderPoint(0f, exit.Value));
                }
            }
            _occluderPoints.Sort();
        }

        private static bool IsOccluder(Fixture fixture)
        {
            return !fixture.IsSensor && fixture.Body.UserData is ISoundOccluder;
        }
    }
}
