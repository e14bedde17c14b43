/*
 * Casts a shadowed beam of light from a ClientPlayer toward its torso rotation, together with a
 * small lit disc around the player and a wider muzzle-flare fan. Update only tracks the owner's
 * position and angle and sets flags. Render calls UpdateLightPolygonsIfRequired, which recomputes
 * visibility only when the position moved or IsDirty is set, queries occluders again only when the
 * covered area changed, and then clips each visible segment to the beam arc. Flare polygons are
 * rebuilt only after the beam has been rebuilt and only while the muzzle flare strength is
 * positive. Clearing the owner, which Update does when the owner is removed, makes the renderer
 * inactive.
 */
using System;
using System.Collections.Generic;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.World;
using FinalDays.Common;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Lighting
{
    internal class FlashlightRenderer : ILightRenderer
    {
        private readonly GameWorld _gameWorld;
        /// <summary>
        /// Null means inactive; Deactivate clears it and Initialise sets it.
        /// </summary>
        private ClientPlayer _owner;
        private readonly LightOccluderProvider _lightOccluderProvider;
        private readonly VisibilityComputer _visibilityComputer;

        /// <summary>
        /// Cached visibility results are reused when only the angle changes, so turning does not
        /// recompute visibility.
        /// </summary>
        private readonly List<VisibilityDetail> _visibilityDetails = new List<VisibilityDetail>();
        private readonly IndexedVertexList _lightPolygons = new IndexedVertexList(4, 4);
        private readonly IndexedVertexList _flarePolygons = new IndexedVertexList(4, 4);
        
        private Vector2 _position;

        private float _angle;

        public static readonly Color FlashlightColor = new Color(102, 102, 85);
        private static readonly Color FlareColor = new Color(102, 102, 85);

        private bool _hasPositionChanged;
        private bool _hasCoveredAreaChanged;
        private bool _hasAngleChanged;
        /// <summary>
        /// Set whenever the beam polygons are rebuilt; the flare is rebuilt from the same
        /// visibility data only when it is needed.
        /// </summary>
        private bool _isFlareDirty;

        /// <summary>
        /// Half-width of the beam in radians on each side of the arc centre.
        /// </summary>
        private const float ArcLimit = 0.30543262f;

        /// <summary>
        /// Half-width of the much wider flare fan, used in the same way as ArcLimit.
        /// </summary>
        private const float FlareArcLimit = 2.3561945f;

        /// <summary>
        /// Radius of the lit disc that IlluminatePlayer draws around the player.
        /// </summary>
        private const float PlayerRadius = 0.46875f;


        /// <summary>
        /// Fixed at 10; the light effect receives the squared value.
        /// </summary>
        public float Radius { get; }
        private float RadiusSquared { get; }

        public bool HasShadows
        {
            get { return true; }
        }

        public float Height
        {
            get { return 5.5f; }
        }

        public Vector2 Origin
        {
            get { return _position; }
        }

        public Rectangle CoveredMapArea { get; private set; }

        public bool IsVisible
        {
            // The owner is read only after IsInactive has confirmed it is not null.
            get { return !IsInactive && _owner.IsEnabled; }
        }

        public bool IsDirty { get; set; }

        public bool IsInactive
        {
            get { return _owner == null; }
        }

        public FlashlightRenderer(GameWorld gameWorld, ClientPlayer owner)
        {
            _gameWorld = gameWorld;
            _lightOccluderProvider = new LightOccluderProvider(_gameWorld);
            _visibilityComputer = new VisibilityComputer();

            Radius = 10;
            RadiusSquared = Radius * Radius;

            Initialise(owner);
        }

        public void Initialise(ClientPlayer owner)
        {
            _owner = owner;

            CoveredMapArea = new Rectangle();
            // Initialise reads the owner at once, so it needs a non-null owner.
            UpdatePosition(_owner.GetMainShapePosition());
            UpdateAngle();

            IsDirty = true;
        }

        public void Update()
        {
            if (IsInactive) return;

            if (_owner.IsRemoved)
            {
                Deactivate();
                return;
            }

            // While the owner is disabled, position and angle are not tracked; the next enabled
            // Update catches up because it compares against the stored values.
            if (!_owner.IsEnabled) return;

            var newPosition = _owner.GetMainShapePosition();
            if (newPosition != _position)
            {
                UpdatePosition(newPosition);
            }

            // A change of angle alone sets only the angle flag, which leads to clipping again
            // without recomputing visibility.
            if (_owner.TorsoRotation != _angle)
            {
                UpdateAngle();
            }
        }

        private void UpdatePosition(Vector2 newPosition)
        {
            ClientBenchmarks.UpdateLighting.Start();

            _position = newPosition;

            // Allow some margin for players straddling intersections or players with apparent width.
            var newCoveredMapArea = _gameWorld.Map.GetBoundedArea(
                new Vector2(_position.X - Radius - 0.25f, _position.Y - Radius - 0.25f),
                new Vector2(_position.X + Radius + 0.25f, _position.Y + Radius + 0.25f));

            // Occluders need to be queried again only when the bounding box actually changes.
            if (newCoveredMapArea != CoveredMapArea)
            {
                CoveredMapArea = newCoveredMapArea;
                _hasCoveredAreaChanged = true;
            }

            _hasPositionChanged = true;

            ClientBenchmarks.UpdateLighting.Pause();
        }

        private void UpdateAngle()
        {
            _angle = _owner.TorsoRotation;
            _hasAngleChanged = true;
        }

        private void UpdateLightPolygonsIfRequired()
        {
            if (!_hasPositionChanged && !_hasAngleChanged && !IsDirty) return;

            ClientBenchmarks.UpdateLighting.Start();

            // Visibility depends only on the origin and the occluders, so an angle-only change
            // skips this block.
            if (_hasPositionChanged || IsDirty)
            {
                _visibilityComputer.SetOrigin(_position);

                if (_hasCoveredAreaChanged || IsDirty)
                {
                    _visibilityComputer.ClearOccluders();
                    var segments = _lightOccluderProvider.GetSegments(CoveredMapArea);
                    _visibilityComputer.AddLineOccluders(segments);
                }

                _visibilityDetails.RepopulateWith(_visibilityComputer.ComputeVisibility());
            }

            // The beam is clipped again whenever any flag is set, including an angle-only change.
            ComputeLightPolygons();

            _hasPositionChanged = false;
            _hasCoveredAreaChanged = false;
            _hasAngleChanged = false;
            IsDirty = false;

            ClientBenchmarks.UpdateLighting.Pause();
        }

        private void ComputeLightPolygons()
        {
            _lightPolygons.Clear();

            // The first vertex is the fan centre that the triangles added by AddFanTriangle share.
            _lightPolygons.AddVertex(_position);

            // The beam is centred a quarter turn behind the torso rotation and spans ArcLimit on
            // each side.
            float arcCenter = _angle - MathHelper.PiOver2;
            float arcStart = arcCenter - ArcLimit;
            float arcEnd = arcCenter + ArcLimit;

            foreach(var visibilityDetail in _visibilityDetails)
            {
                AddOverlappingLightPolygons(_lightPolygons, arcStart, arcEnd, visibilityDetail);
            }

            IlluminatePlayer();

            // The light polygons changed, so the flare must be rebuilt too.
            _isFlareDirty = true;
        }

        private void IlluminatePlayer()
        {
            // Sweeps eight sectors that together cover a full turn minus twice ArcLimit, starting
            // from the torso angle plus ArcLimit, and adds one fan triangle of radius PlayerRadius
            // per sector.
            float arcStart = _angle + ArcLimit;
            var startVertex = _position + MyMath.AngleToVector(arcStart, PlayerRadius);
            const int sectorCount = 8;
            const float sectorArc = (MathHelper.TwoPi - ArcLimit * 2) / sectorCount;
            for(int sector = 0; sector < sectorCount; sector++)
            {
                arcStart += sectorArc;
                var endVertex = _position + MyMath.AngleToVector(arcStart, PlayerRadius);
                _lightPolygons.AddFanTriangle(startVertex, endVertex);
                startVertex = endVertex;
            }
        }

        private void UpdateFlarePolygonsIfRequired()
        {
            // Runs only after ComputeLightPolygons has marked the flare dirty, so it reuses the
            // same _visibilityDetails.
            if (!_isFlareDirty) return;

            ClientBenchmarks.UpdateLighting.Start();

            _flarePolygons.Clear();

            _flarePolygons.AddVertex(_position);

            float arcCenter = _angle - MathHelper.PiOver2;
            float arcStart = arcCenter - FlareArcLimit;
            float arcEnd = arcCenter + FlareArcLimit;

            foreach (var visibilityDetail in _visibilityDetails)
            {
                AddOverlappingLightPolygons(
                    _flarePolygons, arcStart, arcEnd, visibilityDetail);
            }

            _isFlareDirty = false;

            ClientBenchmarks.UpdateLighting.Pause();
        }

        private void AddOverlappingLightPolygons(IndexedVertexList polygons, float arcStart, float arcEnd,
            VisibilityDetail visibilityDetail)
        {
            // Find the overlap between the arcs.
            Vector2? singleOverlap;
            // Returns 0 when the segment lies outside the arc, 1 when the overlap is a single
            // range, and 2 when the segment wraps around and covers both edges of the arc.
            int segmentOverlapCount = FindArcOverlaps(arcStart, arcEnd, visibilityDetail.Angle1, visibilityDetail.Angle2, out singleOverlap);
            if (segmentOverlapCount == 0) return;

            // A single overlap yields one polygon between its start and end angles. Two overlaps
            // yield one piece from the segment start to the arc end and one from the arc start to
            // the segment end.
            if(singleOverlap != null)
            {
                _visibilityComputer.AddLightPolygon(polygons, singleOverlap.Value.X, singleOverlap.Value.Y, visibilityDetail.Segment);
            }
            else
            {
                _visibilityComputer.AddLightPolygon(polygons, visibilityDetail.Angle1, arcEnd, visibilityDetail.Segment);
                _visibilityComputer.AddLightPolygon(polygons, arcStart, visibilityDetail.Angle2, visibilityDetail.Segment);
            }
        }

        /// <summary>
        /// Here a and b bound the light arc and c and d bound the segment. For example, with a=0,
        /// b=0.6, c=0.3 and d=1, the offset is pi and the values become -pi, about -2.54, -2.84 and
        /// -2.14; since d &gt; c and c &lt; b this is Case 2, and the overlap maps back to (0.3,
        /// 0.6).
        /// </summary>
        private static int FindArcOverlaps(float a, float b, float c, float d, out Vector2? singleOverlap)
        {
            // First, rotate a, b, c and d by a constant such that a is at -180 degrees. This makes the numbers nicer.
            float offset = a + MathHelper.Pi;
            // WrapAngle keeps each value in [-pi, pi], so after the rotation no value lies below
            // a.
            d = MathHelper.WrapAngle(d - offset);
            c = MathHelper.WrapAngle(c - offset);
            b = MathHelper.WrapAngle(b - offset);
            a = -MathHelper.Pi;

            // After the rotation, d < c means the segment wraps through the ±pi point where a now
            // lies.
            if(d < c)
            {
                // Case 4, 5.
                if(c > b)
                {
                    // Case 5.
                    singleOverlap = new Vector2(a + offset, Math.Min(b, d) + offset);
                    return 1;
                }
                else if(d > a && c < b)
                {
                    // Case 4.
                    singleOverlap = null;
                    return 2;
                }
            }
            else
            {
                // Case 1, 2, 3.
                if (c < b && d > c)
                {
                    // Case 2.
                    singleOverlap = new Vector2(c + offset, Math.Min(b, d) + offset);
                    return 1;
                }
            }

            // Case 1 and 3.
            singleOverlap = null;
            return 0;
        }

        public void Render(GraphicsDevice graphicsDevice)
        {
            if (!IsVisible) return;

            UpdateLightPolygonsIfRequired();
            // The beam always has strength 1; only the flare has a varying strength.
            LightEffectHelper.Apply(_position, RadiusSquared, FlashlightColor, 1);
            _lightPolygons.Draw(graphicsDevice);

            // The flare check comes after UpdateLightPolygonsIfRequired so that _isFlareDirty
            // reflects any rebuild made in this frame.
            float muzzleFlareStrength = _owner.GetMuzzleFlareStrength();
            if (muzzleFlareStrength > 0)
            {
                UpdateFlarePolygonsIfRequired();
                LightEffectHelper.Apply(FlareColor, muzzleFlareStrength);
                _flarePolygons.Draw(graphicsDevice);
            }
        }

        public void Deactivate()
        {
            // Dropping the owner makes IsInactive true and releases the player reference while the
            // renderer sits in the pool.
            _owner = null;
        }
    }
}
