/*
 * Drives a short orange shadow-casting light that grows, flickers and fades over a fixed number of
 * Update calls. Initialise resets all per-use state and fixes the covered map area and the
 * visibility origin once, because the light never moves. Render rebuilds the shadow polygons from
 * nearby occluders only while IsDirty is set, then applies the light effect and draws them. Update
 * steps a frame counter through a growth phase, a fade phase and deactivation. The pool can reuse
 * an instance by calling Initialise again.
 */
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Lighting
{
    internal class ExplosionLightRenderer : ILightRenderer
    {
        private const float MinRadius = 1f;
        private const float MaxRadiusBase = 8f;
        /// <summary>
        /// Strength below this threshold counts as invisible, so Render skips the light even before
        /// Update deactivates it.
        /// </summary>
        private const float Epsilon = 0.002f;

        private Vector2 _position;
        private Color _color;

        private readonly GameWorld _gameWorld;
        private readonly LightOccluderProvider _lightOccluderProvider;
        private readonly VisibilityComputer _visibilityComputer;
        private readonly IndexedVertexList _lightPolygons;

        /// <summary>
        /// Counts Update calls since Initialise and selects the phase: 0 to 15 grow, 16 to 50 fade,
        /// then deactivate.
        /// </summary>
        private int _frame;
        /// <summary>
        /// Stays at 1 through the growth phase; only the fade phase lowers it.
        /// </summary>
        private float _strength;

        public Vector2 Origin
        {
            get { return _position; }
        }

        public float Radius { get; private set; }

        public bool HasShadows
        {
            get { return true; }
        }

        public float Height
        {
            get { return 4.3f; }
        }

        public Rectangle CoveredMapArea { get; private set; }

        public bool IsVisible
        {
            get { return !IsInactive && _strength >= Epsilon; }
        }

        public bool IsDirty { get; set; }

        public bool IsInactive { get; private set; }

        private float MaxRadius { get; set; }

        public ExplosionLightRenderer(GameWorld gameWorld, Vector2 position, float scale)
        {
            _gameWorld = gameWorld;
            _lightOccluderProvider = new LightOccluderProvider(_gameWorld);
            _visibilityComputer = new VisibilityComputer();
            _lightPolygons = new IndexedVertexList(4, 4);

            Initialise(position, scale);
        }

        public void Initialise(Vector2 position, float scale)
        {
            IsInactive = false;

            _frame = 0;

            _position = position;

            Radius = MinRadius;
            // For example, a scale of 2 gives a MaxRadius of 16.
            MaxRadius = MaxRadiusBase * scale;

            _color = new Color(255, 127, 0);

            _lightPolygons.Clear();

            _strength = 1f;

            // The box uses MaxRadius rather than the current Radius, so one occluder query covers
            // every size the light reaches.
            CoveredMapArea = _gameWorld.Map.GetBoundedArea(
                new Vector2(position.X - MaxRadius, position.Y - MaxRadius),
                new Vector2(position.X + MaxRadius, position.Y + MaxRadius));

            // The origin is set only here because the explosion is stationary; rebuilds only
            // refresh occluders.
            _visibilityComputer.SetOrigin(_position);

            // Forces the first Render to build the shadow polygons.
            IsDirty = true;
        }

        private void UpdateLightPolygons()
        {
            ClientBenchmarks.UpdateLighting.Start();

            // Occluders are cleared first so that repeated rebuilds do not pile up segments.
            _visibilityComputer.ClearOccluders();
            var segments = _lightOccluderProvider.GetSegments(CoveredMapArea);
            _visibilityComputer.AddLineOccluders(segments);
            _visibilityComputer.ComputeLightPolygons(_lightPolygons);
            IsDirty = false;

            ClientBenchmarks.UpdateLighting.Pause();
        }

        public void Update()
        {
            if (IsInactive) return;

            if (_frame <= 15)
            {
                // Ease-out curve from 0 at frame 0 to 1 at frame 15; at frame 5 it is 1 - (2/3)^2,
                // about 0.56.
                float proportion = 1f - MyMath.Sqr(1f - (float)_frame / 15f);

                Radius = MinRadius + proportion * (MaxRadius - MinRadius);
            }
            else if (_frame <= 50)
            {
                // Linear fade over 35 frames: frame 16 gives about 0.97 and frame 50 gives 0,
                // which is already below Epsilon.
                _strength = 1f - (float)(_frame - 15) / (50 - 15);
                Radius = MaxRadius;
            }
            else
            {
                Deactivate();
                return;
            }

            // Both phases assign Radius afresh before this line, so the random 0.8 to 1 flicker
            // does not compound from frame to frame.
            Radius *= MyRandom.Instance.NextSingleInclusive(0.8f, 1f);

            _frame++;
        }

        public void Render(GraphicsDevice graphicsDevice)
        {
            if (!IsVisible) return;

            if (IsDirty)
            {
                UpdateLightPolygons();
            }

            // The helper receives the radius squared, not the radius.
            LightEffectHelper.Apply(_position, MyMath.Sqr(Radius), _color, _strength);
            _lightPolygons.Draw(graphicsDevice);
        }

        public void Deactivate()
        {
            IsInactive = true;
        }
    }
}
