/*
 * Darkens what the viewer cannot see. A VisibilityComputer builds wall shadows from the occluder
 * segments in the covered map area, and vertex-coloured fans cover the rear half and the far front
 * when a facing angle exists, or a faded distant ring when it does not. Update only records which
 * inputs changed. Render draws an optional rotated mask texture, then rebuilds the geometry
 * lazily, then draws both polygon lists. Setting IsDirty forces the occluders to be reloaded on
 * the next render.
 */
using System.Collections.Generic;
using FarseerPhysics;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.World;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Lighting
{
    internal class FieldOfViewRenderer
    {
        private static readonly Color FovColor = Color.Black;

        /// <summary>
        /// Colour becomes source + destination × (1 − source alpha), and alpha becomes destination
        /// alpha × (1 − source alpha), so opaque black geometry blackens the pixel and zeroes its
        /// alpha.
        /// </summary>
        private static readonly BlendState BlackFovBlend = new BlendState
        {
            ColorSourceBlend = Blend.One,
            AlphaSourceBlend = Blend.Zero,
            ColorDestinationBlend = Blend.InverseSourceAlpha,
            AlphaDestinationBlend = Blend.InverseSourceAlpha
        };

        /// <summary>
        /// Writes only alpha, scaling destination alpha by (1 − source alpha) and leaving colour
        /// untouched; used instead of BlackFovBlend when the animated FOV option is on.
        /// </summary>
        private static readonly BlendState MaskedFovBlend = new BlendState
        {
            ColorWriteChannels = ColorWriteChannels.Alpha,
            AlphaSourceBlend = Blend.Zero,
            AlphaDestinationBlend = Blend.InverseSourceAlpha
        };

        private readonly GraphicsDevice _graphicsDevice;
        private readonly BasicEffect _basicEffect;
        private readonly SpriteBatch _spriteBatch;
        private readonly float _radius;
        private readonly LightOccluderProvider _lightOccluderProvider;
        private readonly VisibilityComputer _visibilityComputer;

        private readonly IndexedVertexList _shadowPolygons = new IndexedVertexList(4, 4);
        private readonly IndexedColorVertexList _occludeViewPolygons = new IndexedColorVertexList(FovColor, 4, 4);

        private const float ViewCutoffAngle = MathHelper.PiOver2;

        private Vector2 _position;
        /// <summary>
        /// Null means no facing direction; Render then skips the mask texture and only the distant
        /// ring is occluded.
        /// </summary>
        private float? _angle;
        private bool _hasPositionChanged = false;
        private bool _hasCoveredAreaChanged = false;
        private bool _hasAngleChanged = false;

        public Rectangle CoveredMapArea { get; private set; }
        public bool IsDirty { get; set; }
        public IEnumerable<OccluderSegment> OccluderSegments => _visibilityComputer.Segments;

        public FieldOfViewRenderer(GameWorld gameWorld, GraphicsDevice graphicsDevice, SpriteBatch spriteBatch, float radius)
        {
            _graphicsDevice = graphicsDevice;
            _basicEffect = new BasicEffect(_graphicsDevice);
            _spriteBatch = spriteBatch;
            _lightOccluderProvider = new LightOccluderProvider(gameWorld);
            _visibilityComputer = new VisibilityComputer(radius);
            // Only the occlusion fans use the enlarged radius; the visibility computer keeps the
            // raw one. For example, radius 10 gives fans that reach about 14.14.
            _radius = radius * (float)System.Math.Sqrt(2); // So corners of shadows are obtuse
        }

        /// <summary>
        /// Only compares with the last stored values and raises flags; flags from several calls
        /// accumulate until the next Render rebuilds and clears them.
        /// </summary>
        public void Update(Vector2 position, float? angle, Rectangle coveredMapArea)
        {
            if (position != _position)
            {
                _position = position;
                _hasPositionChanged = true;
            }

            if (coveredMapArea != CoveredMapArea)
            {
                CoveredMapArea = coveredMapArea;
                _hasCoveredAreaChanged = true;
            }

            if (angle != _angle)
            {
                _angle = angle;
                _hasAngleChanged = true;
            }
        }

        private void UpdatePolygonsIfRequired()
        {
            if (!_hasPositionChanged && !_hasCoveredAreaChanged && !_hasAngleChanged && !IsDirty)
                return;

            ClientBenchmarks.UpdateLighting.Start();
            var regenerateOccludeView = false;

            // Shadows depend only on the origin and the occluders, so a change of angle alone does
            // not recompute them.
            if (_hasPositionChanged || _hasCoveredAreaChanged || IsDirty)
            {
                _visibilityComputer.SetOrigin(_position);

                // A pure move reuses the segments already loaded and only needs the new origin.
                if (_hasCoveredAreaChanged || IsDirty)
                {
                    _visibilityComputer.ClearOccluders();
                    var segments = _lightOccluderProvider.GetSegments(CoveredMapArea);
                    _visibilityComputer.AddLineOccluders(segments);
                }

                _visibilityComputer.ComputeShadowPolygons(_shadowPolygons);
                regenerateOccludeView = true;
            }

            // The fans are centred on _position, so they are rebuilt after any move or turn, and
            // whenever the shadows were rebuilt.
            if ((_hasPositionChanged || _hasAngleChanged) || regenerateOccludeView)
            {
                _occludeViewPolygons.Clear();
                if (_angle.HasValue)
                {
                    OccludeRearView(_angle.Value);
                    OccludeFrontView(_angle.Value);
                }
                else
                {
                    OccludeEntireView();
                }
            }

            _hasPositionChanged = false;
            _hasCoveredAreaChanged = false;
            _hasAngleChanged = false;
            IsDirty = false;
            ClientBenchmarks.UpdateLighting.Pause();
        }

        public void Render(ref Matrix projection, ref Matrix view, ref Matrix transformMatrix, int resolution)
        {
            var hasLimitedView = _angle.HasValue;
            var maskBlend = GameOptions.VideoOptions.IsFovAnimated ? MaskedFovBlend : BlackFovBlend;
            
            if (hasLimitedView)
            {
                var mask = resolution == 4 ? ContentProvider.FovQuarterTexture : ContentProvider.FovHalfTexture;
                var maskPosition = ConvertUnits.ToDisplayUnits(_position);
                // For example, resolution 4 uses the quarter texture scaled by 152; any other
                // value uses the half texture scaled by 608 / resolution, giving 304 at 2.
                var maskScale = 608f / resolution; // Texture size / resolution - 608 is just to save effort hard-coding the texture size
                var maskOrigin = new Vector2(resolution, resolution);

                _spriteBatch.Begin(transformMatrix: transformMatrix, blendState: maskBlend, rasterizerState: RasterizerStateExt.ScissorTestEnabled);
                _spriteBatch.Draw(mask, maskPosition, null, Color.White, _angle.Value, maskOrigin, new Vector2(maskScale), SpriteEffects.None, 0);
                _spriteBatch.Draw(mask, maskPosition, null, Color.White, _angle.Value, maskOrigin, new Vector2(0, maskScale), SpriteEffects.FlipHorizontally, 0);
                _spriteBatch.End();
            }

            // SpriteBatch applies its own device states, so blend and rasterizer are set again
            // before the raw polygon draws.
            _graphicsDevice.BlendState = maskBlend;
            _graphicsDevice.RasterizerState = RasterizerStateExt.ScissorTestEnabled;
            _basicEffect.Projection = projection;
            _basicEffect.View = view;

            UpdatePolygonsIfRequired();
            // Shadow vertices carry no colour, so per-vertex colour is off; the pass must be
            // re-applied after each toggle.
            _basicEffect.VertexColorEnabled = false;
            _basicEffect.CurrentTechnique.Passes[0].Apply();
            _shadowPolygons.Draw(_graphicsDevice);

            _basicEffect.VertexColorEnabled = true;
            _basicEffect.CurrentTechnique.Passes[0].Apply();
            _occludeViewPolygons.Draw(_graphicsDevice);
        }

        /// <summary>
        /// The sweep runs downward from angle − π/2 through π, covering the half behind the facing
        /// from 1.125 units out and leaving a small circle around the viewer visible.
        /// </summary>
        private void OccludeRearView(float angle)
        {
            var startAngle = angle - ViewCutoffAngle;
            OccludeView(1.125f, startAngle, MathHelper.Pi, 6);
        }

        /// <summary>
        /// Covers the front half, from angle + π/2 down to angle − π/2, only beyond 19 units.
        /// </summary>
        private void OccludeFrontView(float angle)
        {
            var startAngle = angle + ViewCutoffAngle;
            OccludeView(19, startAngle, MathHelper.Pi, 16);
        }

        private void OccludeEntireView()
        {
            OccludeDistantView(0, MathHelper.TwoPi);
        }

        /// <summary>
        /// Solid from 19 units out, plus a 12-to-19 band with a transparent inner edge that fades
        /// the view into black; 24 segments give 15-degree steps around the full circle.
        /// </summary>
        private void OccludeDistantView(float startAngle, float totalAngle)
        {
            const float distance = 19;
            OccludeView(distance, startAngle, totalAngle, 4 * 6);
            OccludeView(12, 19, startAngle, totalAngle, 4 * 6, Color.Transparent);
        }

        private void OccludeView(float distance, float startAngle, float angleTotal, int segments)
        {
            OccludeView(distance, _radius, startAngle, angleTotal, segments, FovColor);
        }

        /// <summary>
        /// Builds a band from pairs of vertices, inner in startColor and outer in FovColor,
        /// stepping the angle down by angleTotal / segments. For example, 6 segments give 14
        /// vertices and 12 triangles.
        /// </summary>
        private void OccludeView(float startDistance, float endDistance, float startAngle, float angleTotal, int segments, Color startColor)
        {
            var segmentSize = angleTotal / segments;
            var angle = startAngle;
            var shadowDirection = MyMath.AngleToVector(angle);

            var shadowStartIndex = _occludeViewPolygons.AddVertex(_position + shadowDirection * startDistance, startColor);
            _occludeViewPolygons.AddVertex(_position + shadowDirection * endDistance, FovColor);

            for (var i = 0; i < segments; ++i)
            {
                angle -= segmentSize;
                shadowDirection = MyMath.AngleToVector(angle);

                // Refers ahead to the next pair: with the previous pair at s and s+1, this relies
                // on the next two AddVertex calls returning s+2 and s+3. Indices are cast to
                // short.
                _occludeViewPolygons.AddIndices((short)(shadowStartIndex + 2), (short)(shadowStartIndex + 3), (short)(shadowStartIndex + 1));
                _occludeViewPolygons.AddIndices((short)(shadowStartIndex + 2), (short)(shadowStartIndex + 1), shadowStartIndex);

                shadowStartIndex = _occludeViewPolygons.AddVertex(_position + shadowDirection * startDistance, startColor);
                _occludeViewPolygons.AddVertex(_position + shadowDirection * endDistance, FovColor);
            }
        }
    }
}
