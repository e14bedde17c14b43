/*
 * Renders the scene's lighting into low-resolution off-screen targets, blurs them, and later
 * multiplies them over the already drawn scene. Initialise sizes the targets from the video
 * options and the map size, and it must run before Render. Each frame, Render checks doors for
 * occluder changes. It then draws lights additively onto targets cleared to the ambient colour and
 * lets the field-of-view renderer draw into the light target. Finally it blurs each target in two
 * passes through a shared scratch target. Draw reuses the flag, rectangles and positions that
 * Render computed in the same frame. It scales the blurred target back up and can add an animated
 * fog overlay or occluder debug lines. Removed doors and destroyed walls arrive as events and mark
 * nearby lights and the field of view dirty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Models;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.World;
using FinalDays.Common;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Services.Lighting
{
    /// <summary>
    /// Owns the three render targets, which Initialise creates and Dispose releases.
    /// </summary>
    class LightingRenderer : IDisposable
    {
        #region Readonly & static fields

        /// <summary>
        /// Converts pixels to simulation units in the projection and view matrices, so a 64-pixel
        /// span is 2 units.
        /// </summary>
        private const float PixelsPerUnit = 32f;

        private readonly GameWorld _gameWorld;
        private readonly GraphicsDevice _graphicsDevice;
        private readonly SpriteBatch _spriteBatch;
        private readonly PrimitiveBatch _primitiveBatch;
        /// <summary>
        /// Collects the shadow quads for one light. RenderShadows flushes it while that light's
        /// stencil-writing state is still set.
        /// </summary>
        private readonly IndexedPrimitiveBuffer<VertexPositionTexture> _primitiveBuffer;

        /// <summary>
        /// Size in texels of all three targets. Initialise compares against it so the targets are
        /// only recreated when the size changes.
        /// </summary>
        private Vector2 _renderTargetSize;
        private RenderTarget2D _shadowRenderTarget;
        private RenderTarget2D _lightRenderTarget;
        private RenderTarget2D _blurRenderTarget;

        /// <summary>
        /// Colour result is src*dst + dst*src = 2*src*dst, so a light value of 0.5 leaves the scene
        /// unchanged and brighter values lighten it. For example, light 0.75 on scene 0.4 gives
        /// 0.6.
        /// </summary>
        private static readonly BlendState MultiplicativeBlend = new BlendState {
            ColorSourceBlend = Blend.DestinationColor,
            AlphaSourceBlend = Blend.One,
            ColorDestinationBlend = Blend.SourceColor,
            AlphaDestinationBlend = Blend.InverseSourceAlpha
        };

        /// <summary>
        /// The colour maths equals MultiplicativeBlend's 2*src*dst. Because only RGB is written,
        /// the destination alpha keeps its value.
        /// </summary>
        private static readonly BlendState TransparentMultiplicativeBlend = new BlendState {    // same as MultiplicativeBlend but with 0 alpha so as to clear render target
            ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue,      // but leave alpha
            ColorSourceBlend = Blend.DestinationColor,
            ColorDestinationBlend = Blend.SourceColor
        };

        /// <summary>
        /// Adds each light onto the ambient-cleared target. For example, ambient 0.2 plus a light
        /// of 0.5 gives 0.7, saturating at 1.
        /// </summary>
        private static readonly BlendState AdditiveLightingBlend = new BlendState {
            ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue,      // but leave alpha
            ColorSourceBlend = Blend.One,
            ColorDestinationBlend = Blend.One
        };

        /// <summary>
        /// Texels whose alpha is 127 or more pass and get drawn. Softer texels are discarded, so
        /// the shadow texture gives a hard-edged stencil shape.
        /// </summary>
        private readonly AlphaTestEffect _alphaTestEffect;
        private readonly FieldOfViewRenderer _fieldOfViewRenderer;

        #endregion

        #region Visible fields

        public int TotalLightsDrawn { get; private set; }
        public int TotalShadowsDrawn { get; private set; }

        #endregion

        #region Per frame state

        private Matrix _projectionMatrix;
        private Matrix _viewMatrix;
        private Matrix _worldViewProjection;
        private Matrix _spriteTransformMatrix;

        /// <summary>
        /// Set by Render and read by Draw, so Draw skips compositing on frames where Render
        /// returned early.
        /// </summary>
        private bool _areLightsToDraw;
        /// <summary>
        /// Forces CalculateRenderPositionAndSize to rebuild the matrices. It is set after
        /// Initialise replaces the projection and whenever the snapped render position moves.
        /// </summary>
        private bool _isPositionDirty;
        /// <summary>
        /// Map-pixel position of texel 0 of the targets. It is snapped to a multiple of
        /// _renderResolution and moved out by the blur bleed border.
        /// </summary>
        private Vector2 _renderPosition;
        private Vector2 _renderSize;
        /// <summary>
        /// Limits drawing to the top-left region of the targets that this frame uses.
        /// </summary>
        private Rectangle _scissorRectangle;

        /// <summary>
        /// Screen offset at which Draw places _viewRectangle, relative to the camera's pixel
        /// position.
        /// </summary>
        private Vector2 _viewPosition;
        /// <summary>
        /// Source rectangle inside the targets that covers the visible area without the bleed
        /// border.
        /// </summary>
        private Rectangle _viewRectangle;

        #endregion

        #region Variables driven by game options

        /// <summary>
        /// Divisor from screen pixels to target texels: 2 at medium lighting resolution or above,
        /// otherwise 4.
        /// </summary>
        private int _renderResolution;
        private Vector2 _renderScale;
        private int _lowerBlurSize;
        private int _upperBlurSize;
        /// <summary>
        /// Texels of extra border around the visible area, so the blur near the screen edge samples
        /// rendered lighting.
        /// </summary>
        private int _blurBleed;
        public static readonly Vector2 BlurBleedSimUnits = new Vector2(0.75f, 0.75f);

        #endregion

        #region Fov effect properties

        private readonly Texture2D _fovEffectTexture;

        /// <summary>
        /// Full-screen quad shared by the blur passes and the fog overlay.
        /// UpdateScreenTextureVertices rewrites it before each use.
        /// </summary>
        private static readonly VertexPositionTexture[] ScreenTextureVertices = new VertexPositionTexture[4];
        /// <summary>
        /// Two triangles covering a four-vertex quad, reused for every quad drawn here.
        /// </summary>
        private static readonly short[] QuadIndices = {
            0, 1, 2,
            2, 3, 0
        };

        #endregion

        #region Shadow properties

        /// <summary>
        /// Scratch vertices whose positions RenderShadow overwrites for each square it queues.
        /// </summary>
        private static readonly VertexPositionTexture[] ShadowTextureVertices = {
            new VertexPositionTexture(Vector3.Zero, new Vector2(1f, 1f)),
            new VertexPositionTexture(Vector3.Zero, new Vector2(0f, 1f)),
            new VertexPositionTexture(Vector3.Zero, new Vector2(0f, 0f)),
            new VertexPositionTexture(Vector3.Zero, new Vector2(1f, 0f))
        };

        private static readonly VertexPositionTexture[] ShadowQuadVertices = {
            new VertexPositionTexture(Vector3.Zero, new Vector2(0.484375f, 0.484375f)),
            new VertexPositionTexture(Vector3.Zero, new Vector2(0.484375f, 0.484375f)),
            new VertexPositionTexture(Vector3.Zero, new Vector2(0.484375f, 0.484375f)),
            new VertexPositionTexture(Vector3.Zero, new Vector2(0.484375f, 0.484375f))
        };

        private const string BlurHorizontallyPrefix = "BlurHorizontally";
        private const string BlurVerticallyPrefix = "BlurVertically";
        /// <summary>
        /// Maps a blur kernel size to its horizontal and vertical technique names. ApplyBlur
        /// indexes it directly, so the sizes chosen in Initialise must be among those registered in
        /// the static constructor, or a KeyNotFoundException is thrown.
        /// </summary>
        private static readonly Dictionary<int, Tuple<string, string>> BlurTechniques = new Dictionary<int, Tuple<string, string>>();

        /// <summary>
        /// Fog overlay scroll offset in texture coordinates, kept below 1 by the modulo in
        /// DrawFovEffect.
        /// </summary>
        private Vector2 _fovOverlayOffset;
        /// <summary>
        /// Game time of the last fog animation step, so the scroll advances by elapsed time and not
        /// by frame count.
        /// </summary>
        private TimeSpan _lastTotalGameTime;

        #endregion

        private static void AddBlurTechnique(int size)
        {
            // For example, size 17 yields the pair "BlurHorizontally17" and "BlurVertically17".
            BlurTechniques.Add(size, new Tuple<string, string>(BlurHorizontallyPrefix + size, BlurVerticallyPrefix + size));
        }

        /// <summary>
        /// Registers the kernel sizes that Initialise can choose: 9 and 13 for low resolution, 17
        /// and 25 for medium and above.
        /// </summary>
        static LightingRenderer()
        {
            AddBlurTechnique(9);
            AddBlurTechnique(13);
            AddBlurTechnique(17);
            AddBlurTechnique(25);
        }

        public LightingRenderer(GameWorld gameWorld, GraphicsDevice graphicsDevice, SpriteBatch spriteBatch)
        {
            _gameWorld = gameWorld;
            _graphicsDevice = graphicsDevice;
            _spriteBatch = spriteBatch;
            _primitiveBatch = new PrimitiveBatch(_graphicsDevice);
            _primitiveBuffer = new IndexedPrimitiveBuffer<VertexPositionTexture>(_graphicsDevice, 2048, 3072);

            // Creates the targets and the projection before anything renders. Later calls only
            // rebuild what the current options and size require.
            Initialise();

            _alphaTestEffect = new AlphaTestEffect(_graphicsDevice) {
                AlphaFunction = CompareFunction.GreaterEqual,
                ReferenceAlpha = 127
            };

            _fovEffectTexture = ContentProvider.FogTexture;

            ContentProvider.FovEffect.Parameters["OverlayTexture"].SetValue(_fovEffectTexture);
            ContentProvider.FovEffect.Parameters["Brightness"].SetValue(0.125f);

            // Map diagonal divided by 64. For example, 1280x720 gives about 1468.6 / 64 ≈ 22.9.
            float scaleFactor = Camera.TotalMapSize.Length() / 64f;
            _fieldOfViewRenderer = new FieldOfViewRenderer(_gameWorld, _graphicsDevice, _spriteBatch, scaleFactor);

            // Starts the fog animation clock at construction time so the first step doesn't jump.
            _lastTotalGameTime = _gameWorld.TotalGameTime;
            // Doors leaving the world and walls being destroyed both change which tiles block
            // light.
            _gameWorld.GameObjects.ObjectRemoved += ObjectRemoved;
            _gameWorld.Map.WallDestroyed += WallDestroyed;
        }

        public void Initialise() {

            Logger.Instance.Debug($"Initialise lighting @ {GameOptions.GraphicsQuality} quality");
            // A finer target (divisor 2) gets larger kernels and border than the coarser divisor-4
            // target.
            if (GameOptions.VideoOptions.LightingResolution >= LightingResolutionType.Medium) {
                _renderResolution = 2;
                _lowerBlurSize = 17;
                _upperBlurSize = 25;
                _blurBleed = 12;
            }
            else {
                _renderResolution = 4;
                _lowerBlurSize = 9;
                _upperBlurSize = 13;
                _blurBleed = 6;
            }
            _renderScale = new Vector2(_renderResolution, _renderResolution);

            // Texels needed to cover the map plus the bleed border on both sides. For example, map
            // 1280x720 at divisor 2 gives ceil(1281/2)+24 = 665 by ceil(721/2)+24 = 385. At
            // divisor 4 it gives 321+12 = 333 by 181+12 = 193.
            var renderTargetSize = new Vector2(MathF.Ceiling((Camera.TotalMapSize.X + _renderResolution - 1f) / _renderResolution) + _blurBleed * 2,
                MathF.Ceiling((Camera.TotalMapSize.Y + _renderResolution - 1f) / _renderResolution) + _blurBleed * 2);


            Logger.Instance.Debug($"Lighting resolution = 1/{_renderResolution} = {renderTargetSize.X}x{renderTargetSize.Y}");

            // On the first call _renderTargetSize is zero, so the targets are always created then.
            if (_renderTargetSize != renderTargetSize) {     // resize of render targets required
                _renderTargetSize = renderTargetSize;

                Logger.Instance.Debug("Destroy previous lighting render targets");
                _shadowRenderTarget?.Dispose();
                // Nulling the shadow target makes the block below recreate it at the new size if
                // shadows are enabled.
                _shadowRenderTarget = null;
                _lightRenderTarget?.Dispose();
                _blurRenderTarget?.Dispose();

                Logger.Instance.Debug("Create lighting render targets");
                _lightRenderTarget = new RenderTarget2D(_graphicsDevice, (int)_renderTargetSize.X, (int)_renderTargetSize.Y,
                    false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PlatformContents);

                _blurRenderTarget = new RenderTarget2D(_graphicsDevice, (int)_renderTargetSize.X, (int)_renderTargetSize.Y,
                    false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PlatformContents);

                #region Set up technique passes
                // Size of one texel in texture coordinates, for example 1/665 by 1/385, which the
                // blur techniques use to step between samples.
                var pixelSize = new Vector2(1f / _renderTargetSize.X, 1f / _renderTargetSize.Y);
                ContentProvider.BlurEffect.Parameters["pixelSize"].SetValue(pixelSize);
                #endregion
            }

            // Keeps the shadow target in step with the shadow option, creating or releasing it
            // only when the two disagree.
            if (_shadowRenderTarget == null) {
                if (GameOptions.VideoOptions.AreShadowsEnabled) {
                    Logger.Instance.Debug("Create shadow render target");
                    _shadowRenderTarget = new RenderTarget2D(_graphicsDevice, (int)_renderTargetSize.X, (int)_renderTargetSize.Y,
                        false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.PlatformContents);
                }
            }
            else {
                if (!GameOptions.VideoOptions.AreShadowsEnabled) {
                    Logger.Instance.Debug("Destroy previous shadow render target");
                    _shadowRenderTarget?.Dispose();
                    _shadowRenderTarget = null;
                }
            }

            // Orthographic projection in simulation units with y pointing down. For example, 665
            // texels × 2 / 32 = 41.5625 units wide.
            _projectionMatrix = Matrix.CreateOrthographicOffCenter(0, _renderTargetSize.X * _renderResolution / PixelsPerUnit,
                _renderTargetSize.Y * _renderResolution / PixelsPerUnit, 0, 0, -1);
            // The projection changed, so the view matrices derived from it must be rebuilt next
            // frame.
            _isPositionDirty = true;
        }

        public void Render()
        {
            // Per-frame statistics, reset even when nothing is drawn.
            TotalLightsDrawn = 0;
            TotalShadowsDrawn = 0;

            // Rendering is skipped only when the fog is hidden and the map has no lights. Draw
            // checks the same flag.
            _areLightsToDraw = !GameOptions.HideFovFog || _gameWorld.Map.Lights.IsNotEmpty();
            if (!_areLightsToDraw)
                return;

            // Occluder changes are flagged before drawing so dirty lights and the field of view
            // are redrawn this frame. Blurring comes last because it reads the targets just drawn.
            CheckForChangedOccluders();
            InitialiseGraphicsDevice();
            RenderLightsAndFov();
            BlurRenderTargets();
        }

        private void InitialiseGraphicsDevice()
        {
            // Clamped linear sampling, so blur samples at the target edge don't wrap around.
            _graphicsDevice.DepthStencilState = DepthStencilState.None;
            _graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
        }

        private void ObjectRemoved(object sender, Common.Models.GameObjects.GameObject gameObject)
        {
            // Only doors are handled here; their removal changes light blocking at the door's
            // tile.
            var door = gameObject as ClientDoor;
            if (door == null)
                return;
            MapPositionChanged(door.MapPosition);
        }

        private void WallDestroyed(object sender, Point position)
        {
            MapPositionChanged(position);
        }

        private void MapPositionChanged(Point position)
        {
            // The field of view is marked for recalculation only when the change lies inside the
            // area it covers.
            if (_fieldOfViewRenderer.CoveredMapArea.Contains(position))
                _fieldOfViewRenderer.IsDirty = true;

            FlagLightsAsDirty(position);
        }

        private void CheckForChangedOccluders()
        {
            // Scans every object each frame. A door matters only inside the camera's lighting area
            // and only when its occluder state changed.
            foreach (var gameObject in _gameWorld.GameObjects) {
                var door = gameObject as ClientDoor;
                if (door == null)
                    continue;
                if (_gameWorld.Camera.LightingCoveredMapArea.Contains(door.MapPosition) && door.HasLightOccluderChanged) {
                    FlagLightsAsDirty(door.MapPosition);
                    _fieldOfViewRenderer.IsDirty = true;
                }
            }
        }

        private void FlagLightsAsDirty(Point mapPosition)
        {
            // Lights already dirty are skipped; any other light whose covered area contains the
            // tile is marked.
            foreach (var map in _gameWorld.Map.Lights) {
                if (map.IsDirty)
                    continue;
                if (map.CoveredMapArea.Contains(mapPosition)) {
                    map.IsDirty = true;
                }
            }
        }

        private void RenderLightsAndFov()
        {
            CalculateRenderPositionAndSize();
            // Scissoring keeps all drawing inside the region of the targets used this frame.
            _graphicsDevice.RasterizerState = RasterizerStateExt.ScissorTestEnabled;

            if (GameOptions.VideoOptions.AreShadowsEnabled) {
                ClientBenchmarks.RenderLightingLower.Start();
                _graphicsDevice.SetRenderTarget(_shadowRenderTarget);
                _graphicsDevice.ScissorRectangle = _scissorRectangle;
                // Unlike the light target, which has no depth buffer, this target is cleared
                // together with its depth-stencil buffer, which RenderShadows writes.
                _graphicsDevice.ClearAll(_gameWorld.Map.AmbientLightColor, 0f, 0);
                if (_gameWorld.Map.Lights.IsNotEmpty()) {
                    RenderLights(true);
                }
                ClientBenchmarks.RenderLightingLower.Finish();
            }

            ClientBenchmarks.RenderLightingUpper.Start();
            _graphicsDevice.SetRenderTarget(_lightRenderTarget);
            _graphicsDevice.ScissorRectangle = _scissorRectangle;
            _graphicsDevice.ClearTarget(_gameWorld.Map.AmbientLightColor);
            if (_gameWorld.Map.Lights.IsNotEmpty()) {
                RenderLights(false);
            }
            ClientBenchmarks.RenderLightingUpper.Finish();

            // The field of view is drawn into the light target after the lights, so it is blurred
            // with them.
            if (!GameOptions.HideFovFog) {
                RenderFieldOfView();
            }

            // Restores an unscissored rasterizer state for the drawing that follows.
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }


        /// <summary>
        /// The shadow pass stamps each light's casters into the stencil before drawing the light.
        /// The plain pass draws every visible light additively.
        /// </summary>
        private void RenderLights(bool renderShadows = false)
        {
            ContentProvider.LightEffect.Parameters["WorldViewProj"].SetValue(_worldViewProjection);

            if (renderShadows) {
                _alphaTestEffect.Projection = _projectionMatrix;
                _alphaTestEffect.View = _viewMatrix;
                _alphaTestEffect.Texture = ContentProvider.SharpShadow;
            }
            else {
                _graphicsDevice.BlendState = AdditiveLightingBlend;
            }

            // Starts at 1 because the stencil was just cleared. Each light whose shadows produced
            // geometry gets its own value, so its shadow shapes mask only that light.
            int referenceStencil = 1;
            foreach (var map in _gameWorld.Map.Lights) {
                if (!IsLightVisible(map))
                    continue;

                if (renderShadows) {
                    bool stencilInUse = RenderShadows(map, referenceStencil);
                    // Shadow geometry is drawn with BlendStateExt.None, so additive blending must
                    // be restored before the light itself is drawn.
                    _graphicsDevice.BlendState = AdditiveLightingBlend;
                    if (stencilInUse) {
                        // The light is drawn with a stencil state built from the same reference,
                        // so it is masked by the shapes just written. The value only advances when
                        // it was used.
                        _graphicsDevice.DepthStencilState = DepthStencilStateExt.ExcludeStencil(referenceStencil);
                        ++referenceStencil;
                    }
                    else {
                        _graphicsDevice.DepthStencilState = DepthStencilState.None;
                    }
                }
                else {
                    // Counted only in the plain pass, so each light counts once per frame even
                    // when shadows are enabled.
                    ++TotalLightsDrawn;
                }

                map.Render(_graphicsDevice);
            }

            // Leaves no stencil test active for the light target pass that follows.
            if (renderShadows)
                _graphicsDevice.DepthStencilState = DepthStencilState.None;
        }

        private bool IsLightVisible(ILightRenderer light)
        {
            if (!light.IsVisible)
                return false;
            if (!_gameWorld.Camera.IsCircleWithinVisibleObjectArea(light.Origin, light.Radius))
                return false;

            // Also culls lights far from the player. For example, a light of radius 5 at 20 units
            // gives 400 <= 24² = 576, so it is drawn.
            return Vector2.DistanceSquared(_gameWorld.Camera.PlayerSimPosition, light.Origin) <= MyMath.Sqr(19 + light.Radius);
        }

        private bool RenderShadows(ILightRenderer light, int referenceStencil)
        {
            if (!light.HasShadows)
                return false;

            // The alpha test effect is applied once here and serves every quad queued for this
            // light.
            _graphicsDevice.BlendState = BlendStateExt.None;
            _graphicsDevice.DepthStencilState = DepthStencilStateExt.DrawToStencil(referenceStencil);
            _alphaTestEffect.CurrentTechnique.Passes[0].Apply();

            bool stencilInUse = false;
            // Considers every enabled shadow caster. The light uses the stencil if any caster
            // queued geometry.
            foreach (var gameObject in _gameWorld.GameObjects) {
                if (!gameObject.IsEnabled)
                    continue;
                var shadowCaster = gameObject as IShadowCaster;
                if (shadowCaster == null)
                    continue;
                bool shadowStencilInUse = RenderShadow(light, shadowCaster);
                if (shadowStencilInUse) {
                    stencilInUse = true;
                }
            }

            _primitiveBuffer.Flush();
            return stencilInUse;
        }

        private bool RenderShadow(ILightRenderer light, IShadowCaster shadowCaster)
        {
            // Builds up to three shapes: a square at the projected shadow, a square over the
            // caster, and a quad joining them.
            Vector2 shapePosition = shadowCaster.GetMainShapePosition();
            Vector2 offsetVector = shapePosition - light.Origin;
            float distanceSquared = offsetVector.LengthSquared();
            // For example, a ShadowWidth of 0.5 gives a half-width of (0.5 + 0.1875) / 2 =
            // 0.34375.
            float width = (shadowCaster.ShadowWidth + 0.1875f) / 2f;        // increase size of shadow relative to body so lights don't touch their source
            // A caster whose circle lies wholly outside the light's radius casts nothing.
            if (distanceSquared > MyMath.Sqr(light.Radius + width))
                return false;       // shadow is off screen

            ++TotalShadowsDrawn;

            float distance = MathF.Sqrt(distanceSquared);
            Vector2 normalisedOffset = offsetVector * (1f / distance);

            // Projects by similar triangles from the light height. With light height 2, object
            // height 1 and distance 3, the shadow centre lands at 3 + 1*3/(2-1) = 6, and the
            // half-width 0.34375 grows to 0.6875.
            float adjustedDistance = CalculateShadowDistance(distance, shadowCaster.Height, light.Height);
            float adjustedWidth = CalculateShadowDistance(width, shadowCaster.Height, light.Height);
            Vector2 finalPosition = light.Origin + normalisedOffset * adjustedDistance;

            // The projected square is drawn only when its centre still lies inside the light's
            // radius.
            if (light.Radius - adjustedDistance > 0) {
                #region Draw the main rectangle
                // widthOffset points away from the light and offsetVector2 is perpendicular to it.
                // The corners form a square of side 2*adjustedWidth centred on finalPosition and
                // aligned with the light direction.
                Vector2 widthOffset = normalisedOffset * adjustedWidth;
                Vector2 offsetVector2 = new Vector2(widthOffset.Y, -widthOffset.X);
                ShadowTextureVertices[0].Position = new Vector3(finalPosition - widthOffset - offsetVector2, 0);
                ShadowTextureVertices[1].Position = new Vector3(finalPosition - widthOffset + offsetVector2, 0);
                ShadowTextureVertices[2].Position = new Vector3(finalPosition + widthOffset + offsetVector2, 0);
                ShadowTextureVertices[3].Position = new Vector3(finalPosition + widthOffset - offsetVector2, 0);
                _primitiveBuffer.Add(ShadowTextureVertices, 4, QuadIndices, 2);
                #endregion

                if (distance <= width) {    // lighting source is very close or even inside the shape, so no need to generate the shadow quad
                    return true;
                }
            }

            // Same kind of square, centred on the caster with half-size width, so the caster's own
            // footprint is always covered.
            Vector2 offsetVector3 = normalisedOffset * width;
            Vector2 offsetVector4 = new Vector2(offsetVector3.Y, -offsetVector3.X);
            ShadowTextureVertices[0].Position = new Vector3(shapePosition - offsetVector3 - offsetVector4, 0);
            ShadowTextureVertices[1].Position = new Vector3(shapePosition - offsetVector3 + offsetVector4, 0);
            ShadowTextureVertices[2].Position = new Vector3(shapePosition + offsetVector3 + offsetVector4, 0);
            ShadowTextureVertices[3].Position = new Vector3(shapePosition + offsetVector3 - offsetVector4, 0);
            _primitiveBuffer.Add(ShadowTextureVertices, 4, QuadIndices, 2);

            if (light.Radius - distance > 0) {
                #region Draw the shadow cast
                // The quad joining the two squares is only needed while the caster itself is
                // inside the radius. The asin argument reduces to width/distance, since both
                // differences scale by h/(H-h). For example, 0.34375/3 ≈ 0.1146 gives an edge
                // angle of about 1.686 rad.
                float angle = MyMath.VectorToAngle(offsetVector);
                // get perpendicular angle to the line from lighting centre to object centre, plus PI/2 so the angle passes through the screen corner
                // the angle returned by asin is in range +/- PI/2, hence the 'smallest radian' in the range -PI to PI has to have +PI/2 added.
                // this correction is not required if the circle is centred within the light.
                float edgeAngle = MathF.Asin((adjustedWidth - width) / (adjustedDistance - distance)) + MathHelper.PiOver2;
                // Unit vectors at angle ± edgeAngle. The quad runs between matching edge points on
                // the caster's circle and on the projected circle.
                Vector2 leftNormal = MyMath.FastAngleToVector(angle + edgeAngle, 1);
                Vector2 rightNormal = MyMath.FastAngleToVector(angle - edgeAngle, 1);
                ShadowQuadVertices[0].Position = new Vector3(shapePosition + leftNormal * width, 0);
                ShadowQuadVertices[1].Position = new Vector3(shapePosition + rightNormal * width, 0);
                ShadowQuadVertices[2].Position = new Vector3(finalPosition + rightNormal * adjustedWidth, 0);
                ShadowQuadVertices[3].Position = new Vector3(finalPosition + leftNormal * adjustedWidth, 0);
                _primitiveBuffer.Add(ShadowQuadVertices, 4, QuadIndices, 2);
                #endregion
            }

            return true;
        }

        private float CalculateShadowDistance(float distance, float objectHeight, float lightHeight)
        {
            // Equals distance * lightHeight / (lightHeight - objectHeight). For example, 3 * 2 / 1
            // = 6.
            return distance + CalculateShadowLength(distance, objectHeight, lightHeight);
        }

        private float CalculateShadowLength(float distance, float objectHeight, float lightHeight)
        {
            // Extra length beyond the caster. For example, 1 * 3 / (2 - 1) = 3.
            return objectHeight * distance / (lightHeight - objectHeight);
        }

        private void RenderFieldOfView()
        {	
			ClientBenchmarks.RenderLightingFov.Start();
            // No rotation is passed when the local player is disabled.
            float? degrees = _gameWorld.LocalPlayer.IsEnabled ? _gameWorld.LocalPlayer.Body.Rotation : (float?)null;
            _fieldOfViewRenderer.Update(_gameWorld.Camera.PlayerSimPosition, degrees, _gameWorld.Camera.LightingCoveredMapArea);
            _fieldOfViewRenderer.Render(ref _projectionMatrix, ref _viewMatrix, ref _spriteTransformMatrix,_renderResolution);
			ClientBenchmarks.RenderLightingFov.Finish();
		}

        private void CalculateRenderPositionAndSize()
        {
            // Snaps the visible map area outward to whole texels. For example, position (100,50),
            // size (1280,720) and divisor 2 give lowerLeft (50,25) and upperRight (690,385).
            Vector2 lowerLeft = new Vector2(MathF.Floor(_gameWorld.Camera.VisibleMapPosition.X / _renderResolution),
                MathF.Floor(_gameWorld.Camera.VisibleMapPosition.Y / _renderResolution));
            Vector2 upperRight = new Vector2(MathF.Ceiling((_gameWorld.Camera.VisibleMapPosition.X + _gameWorld.Camera.VisibleMapSize.X) / _renderResolution),
                MathF.Ceiling((_gameWorld.Camera.VisibleMapPosition.Y + _gameWorld.Camera.VisibleMapSize.Y) / _renderResolution));

            // Snapping moves lowerLeft down, so this offset compensates for the sub-texel part of
            // the camera position.
            _viewPosition = lowerLeft * _renderResolution - _gameWorld.Camera.PixelPosition;

            Vector2 mapSize = upperRight - lowerLeft;
            // Continuing the example: (12,12,640,360) at medium resolution, skipping the bleed
            // border.
            _viewRectangle = new Rectangle(_blurBleed, _blurBleed, (int)mapSize.X, (int)mapSize.Y);

            // The border widens the area to (38,13)-(702,397), so the render position becomes
            // (76,26) and the render size 664x384.
            lowerLeft.X -= _blurBleed;
            lowerLeft.Y -= _blurBleed;
            upperRight.X += _blurBleed;
            upperRight.Y += _blurBleed;

            Vector2 position = lowerLeft * _renderResolution;
            if (_renderPosition != position) {
                _renderPosition = position;
                _isPositionDirty = true;
            }

            _renderSize = upperRight - lowerLeft;

            _scissorRectangle = new Rectangle(0, 0, (int)_renderSize.X, (int)_renderSize.Y);
            // The matrices are rebuilt only when the position moved or Initialise reset the
            // projection. The sprite transform maps map pixels to texels by subtracting the render
            // position and dividing by the divisor.
            if (_isPositionDirty) {
                _viewMatrix = Matrix.CreateTranslation(new Vector3(-(_renderPosition / PixelsPerUnit), 0));
                _worldViewProjection = _viewMatrix * _projectionMatrix;
                _spriteTransformMatrix = Matrix.CreateTranslation(new Vector3(-_renderPosition, 0)) * Matrix.CreateScale(1f / _renderResolution);
                _isPositionDirty = false;
            }
        }

        private void BlurRenderTargets()
        {
            ClientBenchmarks.BlurLighting.Start();
            UpdateScreenTextureVertices();

            // The shadow target gets the smaller kernel and the light target the larger one.
            if (GameOptions.VideoOptions.AreShadowsEnabled) {
                ApplyBlur(_shadowRenderTarget, _lowerBlurSize);
            }

            ApplyBlur(_lightRenderTarget, _upperBlurSize);
            ClientBenchmarks.BlurLighting.Finish();
        }

        private void ApplyBlur(RenderTarget2D renderTarget, int blurSize)
        {
            // The horizontal pass writes into the shared scratch target and the vertical pass
            // writes back, so the original target ends up holding the fully blurred result.
            Tuple<string, string> blurTechnique = BlurTechniques[blurSize];
            ApplyBlur(blurTechnique.Item1, renderTarget, _blurRenderTarget);
            ApplyBlur(blurTechnique.Item2, _blurRenderTarget, renderTarget);
        }

        private void ApplyBlur(string technique, RenderTarget2D sourceTarget, RenderTarget2D destinationTarget)
        {
            _graphicsDevice.SetRenderTarget(destinationTarget);
            // Opaque, so the blurred output replaces the destination instead of blending with it.
            _graphicsDevice.BlendState = BlendState.Opaque;

            Effect blurEffect = ContentProvider.BlurEffect;
            blurEffect.Parameters["InputTexture"].SetValue(sourceTarget);
            blurEffect.CurrentTechnique = blurEffect.Techniques[technique];
            blurEffect.CurrentTechnique.Passes[0].Apply();

            _graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, ScreenTextureVertices, 0, ScreenTextureVertices.Length, QuadIndices, 0, 2);
        }

        private void UpdateScreenTextureVertices()
        {
            // Fraction of each target used this frame. For example, 664/665 by 384/385.
            float u = _renderSize.X / _renderTargetSize.X;
            float v = _renderSize.Y / _renderTargetSize.Y;
            UpdateScreenTextureVertices(u, v);
        }

        private static void UpdateScreenTextureVertices(float u, float v)
        {
            // Clip-space quad covering the top-left u×v part of the destination, with texture
            // coordinates 0..u and 0..v so texels map one to one. For example, u = 0.5 spans x
            // from -1 to 0.
            var ll = new Vector2(-1, 1 - 2 * v);
            var ur = new Vector2(2 * u - 1, 1);
            ScreenTextureVertices[0] = new VertexPositionTexture(new Vector3(ur.X, ll.Y, 0), new Vector2(u, v));
            ScreenTextureVertices[1] = new VertexPositionTexture(new Vector3(ll.X, ll.Y, 0), new Vector2(0, v));
            ScreenTextureVertices[2] = new VertexPositionTexture(new Vector3(ll.X, ur.Y, 0), new Vector2(0, 0));
            ScreenTextureVertices[3] = new VertexPositionTexture(new Vector3(ur.X, ur.Y, 0), new Vector2(u, 0));
        }

        /// <summary>
        /// Must follow Render in the same frame, since it uses the flag, rectangles and positions
        /// Render computed. Passing true composites the shadow target instead of the light target.
        /// </summary>
        public void Draw(bool renderShadows = false)
        {
            if (!_areLightsToDraw)
                return;

            ClientBenchmarks.DrawLighting.Start();
            BlendState blend = renderShadows || GameOptions.VideoOptions.IsFovAnimated ? TransparentMultiplicativeBlend : MultiplicativeBlend;

            _spriteBatch.Begin(SpriteSortMode.Immediate, blend, SamplerState.LinearClamp, null, RasterizerStateExt.ScissorTestEnabled);
            // Scaling by the divisor restores screen size. For example, 640x360 texels × 2 covers
            // 1280x720 pixels.
            _spriteBatch.Draw(renderShadows ? _shadowRenderTarget : _lightRenderTarget, _viewPosition, _viewRectangle, Color.White, 0, Vector2.Zero, _renderScale, SpriteEffects.None, 0);
            _spriteBatch.End();

            // The fog overlay and occluder lines belong only to the light-target pass.
            if (!renderShadows && GameOptions.VideoOptions.IsFovAnimated) {
                DrawFovEffect();
            }

            if (!renderShadows && GameOptions.ShowLightOccluders)
                DrawOccluderSegments();
            ClientBenchmarks.DrawLighting.Finish();
        }

        /// <summary>
        /// The shader gets where the screen lies inside the light target (MaskRectTx) and where
        /// valid content ends (MaskLowerRightTx). For example, a 665x385 target at divisor 2 spans
        /// 1330x770 pixels, so a 1280x720 viewport gives a rect size of about (0.962, 0.935).
        /// </summary>
        private void DrawFovEffect()
        {
            var effect = ContentProvider.FovEffect;
            var viewportSize = new Vector2(_graphicsDevice.Viewport.Width, _graphicsDevice.Viewport.Height);
            effect.Parameters["MaskTexture"].SetValue(_lightRenderTarget);
            var textureSize = new Vector2(_lightRenderTarget.Width, _lightRenderTarget.Height);
            var unscaledTextureSize = textureSize * _renderResolution;
            var rectSize = viewportSize / unscaledTextureSize;
            var rectPos = (_renderPosition - _gameWorld.Camera.PixelPosition) / unscaledTextureSize;
            effect.Parameters["MaskRectTx"].SetValue(MyMath.CreateSm2Vector4(rectPos, rectSize));
            // Continuing the example, the view rectangle ends at (652,372), giving (652/665,
            // 372/385).
            var lowerRight = new Vector2(_viewRectangle.Right, _viewRectangle.Bottom) / textureSize;
            effect.Parameters["MaskLowerRightTx"].SetValue(lowerRight);

            var fovScaling = viewportSize / new Vector2(_fovEffectTexture.Width, _fovEffectTexture.Height);
            const float TextureAnimationRateX = 0.28f;
            const float TextureAnimationRateY = 0.2f;
            // Elapsed time is converted to 60-per-second frames. For example, 1/60 s moves the
            // overlay 0.28 texels in x and 0.2 in y.
            float gameTime = (float)((_gameWorld.TotalGameTime - _lastTotalGameTime).TotalSeconds);
            if (gameTime > 0) {
                _lastTotalGameTime = _gameWorld.TotalGameTime;
                float frames = gameTime * 60;
                _fovOverlayOffset.X = (_fovOverlayOffset.X + TextureAnimationRateX * frames / _fovEffectTexture.Width) % 1;
                _fovOverlayOffset.Y = (_fovOverlayOffset.Y + TextureAnimationRateY * frames / _fovEffectTexture.Height) % 1;
            }

            // Adding the camera position makes the overlay move with the camera on top of its own
            // drift.
            var overlayPosition = new Vector2(
                (_gameWorld.Camera.Position.X / _fovEffectTexture.Width + _fovOverlayOffset.X) % 1,
                (_gameWorld.Camera.Position.Y / _fovEffectTexture.Height + _fovOverlayOffset.Y) % 1);

            effect.Parameters["OverlayRectTx"].SetValue(MyMath.CreateSm2Vector4(overlayPosition, fovScaling));
            effect.Techniques[0].Passes[0].Apply();

            // The quad is limited to the part of the viewport the camera's pixel size covers.
            float u = _gameWorld.Camera.PixelSize.Width / viewportSize.X;
            float v = _gameWorld.Camera.PixelSize.Height / viewportSize.Y;
            UpdateScreenTextureVertices(u, v);

            _graphicsDevice.BlendState = BlendState.AlphaBlend;
            _graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
            // Slot 1 wraps so the overlay tiles across the screen, while slot 0 stays clamped.
            _graphicsDevice.SamplerStates[1] = SamplerState.LinearWrap;
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            _graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, ScreenTextureVertices, 0, ScreenTextureVertices.Length, QuadIndices, 0, 2);
        }

        /// <summary>
        /// Debug view of the occluder segments, alternating red and magenta so neighbouring
        /// segments can be told apart.
        /// </summary>
        private void DrawOccluderSegments()
        {
            _graphicsDevice.BlendState = BlendState.AlphaBlend;
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            const float scale = PixelsPerUnit;

            // Projection in simulation units of the viewport, offset by the camera position in the
            // same units.
            var projection = Matrix.CreateOrthographicOffCenter(0, _graphicsDevice.Viewport.Width / scale, _graphicsDevice.Viewport.Height / scale, 0, 0, 1);
            var view = Matrix.CreateTranslation(new Vector3(-(_gameWorld.Camera.PixelPosition / scale), 0));
            _primitiveBatch.Begin(ref projection, ref view);
            bool doRed = false;
            foreach (var segment in _fieldOfViewRenderer.OccluderSegments) {
                doRed = !doRed;
                _primitiveBatch.DrawSegment(segment.P1.Position, segment.P2.Position,
                    doRed ? Color.Red : Color.Magenta);
            }
            _primitiveBatch.End();
        }

        /// <summary>
        /// The shadow target can be null when shadows are disabled, so it is the only one checked.
        /// </summary>
        public void Dispose()
        {
            _shadowRenderTarget?.Dispose();
            _lightRenderTarget.Dispose();
            _blurRenderTarget.Dispose();
        }
    }
}
