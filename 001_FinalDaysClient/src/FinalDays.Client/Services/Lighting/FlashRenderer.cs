/*
 * A brief warm-white flash without shadows. Its only light polygon is a square of half-width
 * MaxRadius built once in Initialise, so it needs no occluders or visibility computation. Update
 * uses a frame counter: during frames 0 to 15 radius and strength rise together along an ease-out
 * curve, during frames 16 to 90 the radius holds while strength falls linearly, and after that the
 * flash deactivates. Render applies the light effect and draws the square.
 */
using FinalDays.Client.Services.World;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Lighting
{
    internal class FlashRenderer : ILightRenderer
    {
        private const float MinRadius = 1f;
        private const float Epsilon = 0.002f;

        private Vector2 _position;
        private Color _color;

        private readonly GameWorld _gameWorld;
        private readonly IndexedVertexList _lightPolygons;

        /// <summary>
        /// Counts Update calls since Initialise and selects the phase.
        /// </summary>
        private int _frame;
        private float _strength;

        public Vector2 Origin
        {
            get { return _position; }
        }

        public float Radius { get; private set; }

        public bool HasShadows
        {
            get { return false; }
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

        public FlashRenderer(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            _lightPolygons = new IndexedVertexList(4, 4);
        }

        public void Initialise(Vector2 position, float radius)
        {
            IsInactive = false;

            _frame = 0;

            _position = position;

            Radius = MinRadius;
            // For example, a radius of 4 gives a MaxRadius of 4.5.
            MaxRadius = radius * 1.125f;

            _color = new Color(255, 240, 192);

            // Strength starts at 0, so the flash stays invisible until the first Update raises it.
            _strength = 0f;

            var min = new Vector2(position.X - MaxRadius, position.Y - MaxRadius);
            var max = new Vector2(position.X + MaxRadius, position.Y + MaxRadius);

            CoveredMapArea = _gameWorld.Map.GetBoundedArea(min, max);

            _lightPolygons.Clear();
            // The quad covers the whole square around the position, so the lit area is bounded by
            // this square instead of by shadow geometry.
            _lightPolygons.AddQuad(new Vector2(min.X, min.Y), new Vector2(max.X, min.Y), 
                new Vector2(max.X, max.Y), new Vector2(min.X, max.Y));
        }

        public void Update()
        {
            if (IsInactive) return;

            if (_frame <= 15)
            {
                float proportion = 1f - MyMath.Sqr(1f - (float)_frame / 15f);

                Radius = MinRadius + proportion * (MaxRadius - MinRadius);
                // Strength follows the same curve as the radius, for example about 0.56 at frame 5
                // and 1 at frame 15.
                _strength = proportion;
            }
            else if (_frame <= 90)
            {
                // Linear fade over 75 frames that reaches 0 at frame 90; frame 91 deactivates.
                _strength = 1f - (float)(_frame - 15) / (90 - 15);
                Radius = MaxRadius;
            }
            else
            {
                Deactivate();
                return;
            }

            _frame++;
        }

        public void Render(GraphicsDevice graphicsDevice)
        {
            if (!IsVisible) return;

            LightEffectHelper.Apply(_position, MyMath.Sqr(Radius), _color, _strength);
            _lightPolygons.Draw(graphicsDevice);
        }

        public void Deactivate()
        {
            IsInactive = true;
        }
    }
}
