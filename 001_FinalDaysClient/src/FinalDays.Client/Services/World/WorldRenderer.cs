/*
 * Renders one game world each frame in two stages. Render draws the world into an off-screen
 * target sized from the camera's total size, and draws the HUD into a second target sized to a
 * virtual UI resolution. Draw then scales both targets onto the current viewport, using a scaler
 * picked from the video options. Before each Render, the viewport size and video options are
 * compared with the last recorded ones, and the targets are rebuilt if either changed. Map tile
 * vertex buffers are rebuilt only when the visible map area moves or the map raises MapChanged.
 * One StringBuilder is shared as scratch space by every text-drawing method.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Graphics;
using FinalDays.Client.Models;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.Chat;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.MapTiles;
using FarseerPhysics;
using FarseerPhysics.DebugView;
using Lidgren.Network;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.Lighting;
using FinalDays.Client.Services.Map;
using FinalDays.Client.Services.Score;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Common.Services.ValueMeasurers;
using FinalDays.Client.Services;
using Size = System.Drawing.Size;

namespace FinalDays.Client.Services.World
{
    /// <summary>
    /// Owns the world and UI render targets, the per-layer tile buffers, and the lighting and
    /// score-table renderers it creates. Callers are expected to call Render and then Draw once per
    /// frame. Dispose releases the lighting renderer and the three render targets.
    /// </summary>
    class WorldRenderer : IDisposable
    {
        /// <summary>
        /// Colour of the network and rendering statistics text drawn by DrawDebugInfo.
        /// </summary>
        public static readonly Color DebugTextColor = Color.DarkGray;

        private readonly GameWorld _gameWorld;
        private readonly GameScreen _gameScreen;
        private readonly GraphicsDevice _graphicsDevice;
        private readonly SpriteBatch _spriteBatch;
        private readonly PrimitiveBatch _primitiveBatch;
        private readonly BasicEffect _basicEffect;
        /// <summary>
        /// Holds one buffer per map layer, indexed by MapTile.MapLayer (0 or 1). It stores the base
        /// tile quads, which are drawn opaque with the terrain sheet.
        /// </summary>
        private readonly IndexedPrimitiveBuffer<VertexPositionTexture>[] _mapTilesBuffers;
        /// <summary>
        /// Holds one buffer per map layer for overlay quads, which are drawn alpha-blended with the
        /// upper-layer sheet over the matching base tiles.
        /// </summary>
        private readonly IndexedPrimitiveBuffer<VertexPositionTexture>[] _mapLayersBuffers;
        /// <summary>
        /// Copies the world and UI render targets onto the device's current target, using one of
        /// several filtering strategies.
        /// </summary>
        private readonly FullScreenScaler _fullScreenScaler;
        private readonly LightingRenderer _lightingRenderer;
        private readonly ScoreTableRenderer _scoreTableRenderer;

        /// <summary>
        /// World render target, sized to the ceiling of Camera.TotalSize. Initialise replaces it
        /// only when that size changes.
        /// </summary>
        private RenderTarget2D _renderTarget;
        /// <summary>
        /// Has the same size as _renderTarget. It is created when shadows are enabled and disposed
        /// and set to null when they are disabled, so it may only be used while AreShadowsEnabled
        /// is true.
        /// </summary>
        private RenderTarget2D _tempRenderTarget; //used for shadows

        /// <summary>
        /// HUD render target in virtual UI pixels. DrawUiRenderTarget stretches it back to the
        /// viewport by _uiScale.
        /// </summary>
        private RenderTarget2D _uiRenderTarget;
        /// <summary>
        /// Viewport pixels per virtual UI pixel, computed in Initialise from whichever axis is
        /// limiting.
        /// </summary>
        private float _uiScale;
        /// <summary>
        /// Orthographic projection with (0,0) at the top-left of the UI target. It is rebuilt only
        /// when the UI target is recreated, and it is used as WorldViewProj by the reload
        /// indicator's effect.
        /// </summary>
        private Matrix _uiProjectionMatrix;

        /// <summary>
        /// Collects object sprites from IDrawableObject.BatchDraw so they can be sorted and drawn
        /// after every object shadow has been drawn.
        /// </summary>
        private readonly SpriteBatcher _spriteBatcher;
        /// <summary>
        /// Shared scratch buffer for HUD and debug text. Every user clears it before appending, so
        /// a method must finish drawing its text before calling another method that also uses it.
        /// </summary>
        private readonly StringBuilder _stringBuilder;

        /// <summary>
        /// Viewport size recorded at the last configuration. ReinitialiseIfRequired compares it
        /// with the incoming viewport on every frame.
        /// </summary>
        public Size ViewportSize { get; private set; }

        // Track the last ones since map tiles only render the visible area (so they can be cached)
        private Rectangle _lastVisibleMapArea;
        /// <summary>
        /// Set by OnMapChanged and cleared after a rebuild. It forces PopulateMapTilesBuffers to
        /// rebuild even when the visible area has not moved.
        /// </summary>
        private bool _hasMapChanged;

        // Counter variables used to display rendering statistics in debug mode
        private int _totalTilesDrawn;
        /// <summary>
        /// Tile counts are written only when the tile buffers are rebuilt. On cached frames they
        /// keep showing the last rebuild's numbers.
        /// </summary>
        private int _totalTileOverlaysDrawn;
        private int _totalSplatsDrawn;
        private int _totalObjectsDrawn;
        /// <summary>
        /// The maximum is never reset, so it holds the peak lower-splat count since this renderer
        /// was created.
        /// </summary>
        private int _totalLowerSplatsDrawn, _maxLowerSplatsDrawn;

        /// <summary>
        /// Farseer debug renderer for the physics world. It is drawn only when ShowPhysicsDebugView
        /// is on.
        /// </summary>
        private DebugViewXNA _physicsDebugView;

        /// <summary>
        /// Used only by LowSharp scaling. The scale seen last frame, so a change in scale can be
        /// detected and the snapping origin reset.
        /// </summary>
        private float _lastViewScale;
        /// <summary>
        /// Camera centre captured when the view scale last changed. LowSharp scaling snaps scaled
        /// camera offsets relative to this point.
        /// </summary>
        private Vector2 _viewScaleOrigin;

        /// <summary>
        /// Snapshot of GameOptions.VideoOptions taken by SetCurrentConfig. It is compared with the
        /// live options using that type's != operator.
        /// </summary>
        private VideoOptions _currentVideoOptions;

        public float UiScale => _uiScale;

        public ScoreTableRenderer ScoreTableRenderer => _scoreTableRenderer;

        /// <summary>
        /// Network meters. They are fed only from DrawDebugInfo while the debug display is at
        /// Network level or higher, so their readings cover only frames drawn at that level.
        /// </summary>
        private readonly BandwidthMeasurer _downSpeed = new BandwidthMeasurer(125f);
        private readonly BandwidthMeasurer _upSpeed = new BandwidthMeasurer(125f);
        private readonly PercentageMeasurer _lossMeasurer = new PercentageMeasurer(4f);

        /// <summary>
        /// The squared radius, 22 × 22 = 484, is compared with Vector2.DistanceSquared, which
        /// avoids a square root per object. Positions tested against it must use the same units as
        /// Camera.PlayerSimPosition.
        /// </summary>
        private static readonly float MaxDrawDistanceSquared = MyMath.Sqr(22f);

        /// <summary>
        /// Multiplying a Color by 0.7 scales all four channels, so the base reload colour is both
        /// dimmer and 70% opaque.
        /// </summary>
        private static readonly Color ReloadIndicatorColor = new Color(64, 160, 255) * 0.7f;
        /// <summary>
        /// The reload colour is lerped toward this by LocalPlayer.ReloadFlash, so a flash of 1
        /// shows this colour fully.
        /// </summary>
        private static readonly Color ReloadIndicatorFlashColor = new Color(224, 255, 160);

        /// <summary>
        /// Passed to AmmoSlot.GetClipColor by DrawAmmoIndicator, which picks one of the three by
        /// clip state.
        /// </summary>
        public static readonly Color AmmoIndicatorGreen = new Color(56, 176, 56);
        public static readonly Color AmmoIndicatorAmber = new Color(255, 160, 32);
        public static readonly Color AmmoIndicatorRed = new Color(255, 72, 72);

        /// <summary>
        /// Construction order matters. The buffers and sub-renderers must exist before Initialise,
        /// and SetCurrentConfig records the viewport first so that the first Render does not
        /// immediately rebuild everything. The MapChanged handler is attached last, once all the
        /// state it touches exists.
        /// </summary>
        public WorldRenderer(GameWorld gameWorld, GameScreen gameScreen)
        {
            Logger.Instance.Debug($"Initialising WorldRenderer @ {GameOptions.GraphicsQuality} quality");
            LogCustomQualitySettings();

            _gameWorld = gameWorld;
            _gameScreen = gameScreen;
            _graphicsDevice = _gameScreen.ScreenManager.GraphicsDevice;
            _spriteBatch = _gameScreen.ScreenManager.SpriteBatch;
            _primitiveBatch = new PrimitiveBatch(_graphicsDevice);
            _basicEffect = new BasicEffect(_graphicsDevice);
            _fullScreenScaler = new FullScreenScaler(_graphicsDevice);

            _lightingRenderer = new LightingRenderer(_gameWorld, _graphicsDevice, _spriteBatch);
            _scoreTableRenderer = new ScoreTableRenderer(_gameWorld, _graphicsDevice, _spriteBatch);

            // Each array has two entries, one per map layer. PopulateMapTilesBuffers indexes
            // _mapTilesBuffers with a tile's MapLayer byte, so MapLayer values above 1 would fall
            // outside these arrays.
            _mapTilesBuffers = new IndexedPrimitiveBuffer<VertexPositionTexture>[2];
            _mapLayersBuffers = new IndexedPrimitiveBuffer<VertexPositionTexture>[2];
            for (int i = 0; i < _mapTilesBuffers.Length; i++)
            {
                // PopulateMapTilesBuffers adds 4 vertices and 2 primitives per visible tile. These
                // capacities are therefore what the number of visible tiles per layer is measured
                // against.
                const int maxPrimitives = 10086;
                const int maxVertices = 6724;
                _mapTilesBuffers[i] = new IndexedPrimitiveBuffer<VertexPositionTexture>(_graphicsDevice, maxVertices, maxPrimitives,
                    usingQuads: true);
                _mapLayersBuffers[i] = new IndexedPrimitiveBuffer<VertexPositionTexture>(_graphicsDevice, maxVertices,
                    maxPrimitives, usingQuads: true);
            }

            // Records the starting viewport and video options as the current configuration.
            // Initialise then builds the render targets for them.
            SetCurrentConfig(_graphicsDevice.Viewport);
            Initialise(_graphicsDevice.Viewport);
            _spriteBatcher = new SpriteBatcher();
            _stringBuilder = new StringBuilder(384);
            // The debug view is created for every renderer, whether or not physics debugging is
            // ever turned on.
            SetupPhysicsDebugView(_gameScreen.ScreenManager);

            // The map raises MapChanged when its tiles change, and this marks the cached tile
            // buffers stale.
            gameWorld.Map.MapChanged += OnMapChanged;
        }

        /// <summary>
        /// Creates or resizes the world, shadow and UI render targets so they match the current
        /// camera size, shadow option and viewport, and recomputes the UI scale. Targets whose size
        /// already matches are kept, so it can safely run on every reconfiguration. It reads
        /// Camera.TotalSize, so the camera must already be initialised for the viewport.
        /// </summary>
        private void Initialise(Viewport viewport)
        {
            Logger.Instance.Debug("WorldRenderer.Initialise");

            // The ceiling rounds a fractional camera size up, for example 1280.4 to 1281, so the
            // target always covers the whole view.
            int width = (int)Math.Ceiling(_gameWorld.Camera.TotalSize.X);
            int height = (int)Math.Ceiling(_gameWorld.Camera.TotalSize.Y);
            if (
                _renderTarget == null ||
                _renderTarget.Width != width ||
                _renderTarget.Height != height
            )
            {
                Logger.Instance.Debug($"Create main view render target @ {width}x{height}");
                // The old target is disposed before it is replaced, so its GPU memory is not held
                // until finalisation.
                _renderTarget?.Dispose();

                // DepthFormat.None means there is no depth buffer. Everything drawn into this
                // target layers purely by draw order.
                _renderTarget = new RenderTarget2D(
                    _graphicsDevice,
                    width,
                    height,
                    false, // No mipmaps
                    SurfaceFormat.Color,
                    DepthFormat.None,
                    0,
                    RenderTargetUsage.PlatformContents
                );
            }

            // With shadows on, the upper view needs its own target of the same size. That lets the
            // lighting pass be drawn between the lower and upper views.
            if (GameOptions.VideoOptions.AreShadowsEnabled)
            {
                if (_tempRenderTarget == null || _tempRenderTarget.Width != width || _tempRenderTarget.Height != height)
                {
                    Logger.Instance.Debug($"Create upper view render target @ {width}x{height}");
                    _tempRenderTarget?.Dispose();

                    _tempRenderTarget = new RenderTarget2D(
                        _graphicsDevice,
                        width,
                        height,
                        false, // No mipmaps
                        SurfaceFormat.Color,
                        DepthFormat.None,
                        0,
                        RenderTargetUsage.PlatformContents
                    );
                }
            }
            else if (_tempRenderTarget != null)
            {
                // With shadows off, RenderView never binds the temporary target, so it is
                // released.
                Logger.Instance.Debug("Destroy upper view render target");
                _tempRenderTarget?.Dispose();
                _tempRenderTarget = null;
            }

            const float virtualWidthMin = 800f; // Equivalent to a 16:9 view at default scaling (ideally: 33x48 tiles)
            // Equivalent to a 21:9 view at default scaling (ideally: 34x81 tiles) or a 32:9 view at reduced scaling
            // (ideally: 33x61 tiles)
            float virtualHeightMin = _gameWorld.WorldManager.Count > 1 ? 600f : 720f;
            // virtualHeightMin is 600 when WorldManager holds more than one world and 720
            // otherwise. Each viewport is at least as tall, in UI pixels, as that value or at
            // least 800 wide, whichever axis is limiting.
            Vector2 uiSize;
            // Determine game scale and resolution based on whether the width of the view is ultra-wide (32:9+) or not
            if ((float)viewport.Width / viewport.Height >= virtualWidthMin / virtualHeightMin)
            {
                // Taken when the viewport aspect ratio is at least 800/virtualHeightMin, which is
                // about 1.11 with one world. For example, 1920x1080 with one world gives 1920/1080
                // ≈ 1.78 ≥ 1.11, so _uiScale = 1080/720 = 1.5 and the UI size is 1280x720.
                _uiScale = viewport.Height / virtualHeightMin;
                uiSize = new Vector2(viewport.Width / _uiScale, virtualHeightMin);
            }
            else
            {
                // Taken for viewports narrower than that ratio. For example, 600x900 with one
                // world gives _uiScale = 600/800 = 0.75 and a UI size of 800x1200.
                _uiScale = viewport.Width / virtualWidthMin;
                uiSize = new Vector2(virtualWidthMin, viewport.Height / _uiScale);
            }

            Logger.Instance.Debug($"UI scale = {_uiScale}");

            // Convert.ToInt32 rounds to the nearest whole number, with midpoints going to the even
            // neighbour, so a UI width of 1280.0 becomes 1280.
            width = Convert.ToInt32(uiSize.X);
            height = Convert.ToInt32(uiSize.Y);
            if (
                _uiRenderTarget == null ||
                _uiRenderTarget.Width != width ||
                _uiRenderTarget.Height != height
            )
            {
                Logger.Instance.Debug($"Create UI render target @ {width}x{height}");

                _uiRenderTarget?.Dispose();
                _uiRenderTarget = new RenderTarget2D(
                    _graphicsDevice,
                    width,
                    height,
                    false, // No mipmaps
                    SurfaceFormat.Color,
                    DepthFormat.None,
                    0,
                    RenderTargetUsage.PlatformContents
                );

                // Maps x from 0 to width and y from 0 at the top to height at the bottom, matching
                // SpriteBatch's pixel coordinates on the UI target.
                _uiProjectionMatrix = Matrix.CreateOrthographicOffCenter(0, width, height, 0, 0, -1);
            }
        }

        /// <summary>
        /// Runs at the start of every Render. It is a no-op unless the viewport size or the video
        /// options differ from the last recorded configuration.
        /// </summary>
        private void ReinitialiseIfRequired(Viewport viewport)
        {
            bool isResolutionChanged = ViewportSize.Width != viewport.Width ||
                                       ViewportSize.Height != viewport.Height;
            bool isQualityChanged = _currentVideoOptions != GameOptions.VideoOptions;
            bool isReinitialiseRequired = isResolutionChanged || isQualityChanged;
            if (!isReinitialiseRequired) return;
            // The new configuration is recorded before logging, so the log shows the new size.
            // Recording it here also means a repeat call with the same inputs returns early.
            SetCurrentConfig(viewport);

            Logger.Instance.Debug($"Reinitialising for {ViewportSize.Width}x{ViewportSize.Height} @ {GameOptions.GraphicsQuality} quality");
            LogCustomQualitySettings();
            // The camera is reinitialised only on a resolution change, and before Initialise,
            // because Initialise sizes the world target from the camera's new total size.
            if (isResolutionChanged) _gameWorld.Camera.Initialise(viewport);

            // The lighting renderer is reinitialised on any change, resolution or quality, since
            // both can affect it.
            _lightingRenderer.Initialise();
            Initialise(viewport);
        }

        /// <summary>
        /// Logs the individual video option values, but only when the graphics quality preset is
        /// Custom.
        /// </summary>
        private void LogCustomQualitySettings()
        {
            if (GameOptions.GraphicsQuality != GraphicsQualityType.Custom) return;
            
            Logger.Instance.Debug("Custom quality settings: " +
                $"IsFovAnimated={GameOptions.VideoOptions.IsFovAnimated}, " +
                $"WorldDetail={GameOptions.VideoOptions.WorldDetail}, " + 
                $"AreShadowsEnabled={GameOptions.VideoOptions.AreShadowsEnabled}, " + 
                $"LightingResolution={GameOptions.VideoOptions.LightingResolution}, " +
                $"ScalingQuality={GameOptions.VideoOptions.ScalingQuality}, " +
                $"IsHalfFrameRate={GameOptions.VideoOptions.IsHalfFrameRate}, " +
                $"IsFrameRateLocked={GameOptions.VideoOptions.IsFrameRateLocked}, " +
                $"IsScreenShakeEnabled={GameOptions.VideoOptions.IsScreenShakeEnabled}");
        }

        /// <summary>
        /// Stores the viewport size and the current video options as the baseline for
        /// ReinitialiseIfRequired's next comparison.
        /// </summary>
        private void SetCurrentConfig(Viewport viewport)
        {
            ViewportSize = new Size(viewport.Width, viewport.Height);
            _currentVideoOptions = GameOptions.VideoOptions;
        }

        /// <summary>
        /// Builds the Farseer debug renderer to draw shapes, joints and contact normals. White is
        /// used for awake bodies and gray for sleeping ones.
        /// </summary>
        private void SetupPhysicsDebugView(ScreenManager screenManager)
        {
            _physicsDebugView = new DebugViewXNA(_gameWorld.PhysicsWorld);
            _physicsDebugView.Flags = DebugViewFlags.Shape | DebugViewFlags.Joint | DebugViewFlags.ContactNormals;
            _physicsDebugView.DefaultShapeColor = Color.White;
            _physicsDebugView.SleepingShapeColor = Color.Gray;

            // We need to load a content manager specifically to load the effects
            var contentManager = new ContentManager(screenManager.Game.Services, "Content");
            _physicsDebugView.LoadContent(screenManager.GraphicsDevice, contentManager);
        }

        /// <summary>
        /// A position is drawn only if it lies inside the camera's padded visible object area and
        /// within a radius of 22 of Camera.PlayerSimPosition. The rectangle test runs first as a
        /// cheap rejection. For example, a point 20 units across and 10 up from the player gives
        /// 400 + 100 = 500 &gt; 484, so it is skipped even when inside the area.
        /// </summary>
        public bool IsWithinDrawDistance(Vector2 position)
        {
            if (!_gameWorld.Camera.PaddedVisibleObjectArea.Contains(position.X, position.Y)) return false;
            float distanceSquared = Vector2.DistanceSquared(_gameWorld.Camera.PlayerSimPosition, position);
            return distanceSquared <= MaxDrawDistanceSquared;
        }

        /// <summary>
        /// Draws the world to a render target to be scaled up.
        /// </summary>
        /// <param name="viewport"></param>
        public void Render(Viewport viewport)
        {
            // Render fills the render targets and leaves the screen untouched. Draw is what later
            // copies them out.
            ClientBenchmarks.WorldRender.Start();
            // Must run before any drawing, because it can dispose and replace the render targets
            // used below.
            ReinitialiseIfRequired(viewport);

            if (_gameWorld.HasConnectionInitialised) //game started
            {
                // RenderView leaves _renderTarget bound. RenderUi then switches to the UI target,
                // so the world is complete before the HUD pass starts.
                RenderView();
                RenderUi();
            }
            else //we're still initializing
            {
                // Before the connection is initialised, only the UI target is drawn, and Draw
                // likewise only presents the UI target in that state.
                _graphicsDevice.SetRenderTarget(_uiRenderTarget);
                _graphicsDevice.Clear(Color.Black);

                _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);

                // Connected means the map is still loading. Otherwise a private or hosted game
                // shows "Initializing..." and any other game shows "Joining game...".
                string initText =
                    _gameWorld.Client.ConnectionStatus == NetConnectionStatus.Connected
                        ? "Loading map..."
                        : _gameWorld.IsPrivateGame || _gameWorld.GameStartOptions.IsHosting
                            ? "Initializing..."
                            : "Joining game...";

                var textSize = ContentProvider.LargeFont.MeasureString(initText);
                // After SetRenderTarget the device viewport matches the UI target, so the text is
                // centred in UI pixels. The origin is half the text size, truncated to whole
                // pixels.
                _spriteBatch.DrawString(ContentProvider.LargeFont, initText,
                    new Vector2(_graphicsDevice.Viewport.Width / 2, _graphicsDevice.Viewport.Height / 2),
                    Color.Yellow, 0f, new Vector2((int) (textSize.X / 2f), (int) (textSize.Y / 2f)), 1f, SpriteEffects.None, 0f);

                _spriteBatch.End();

                // The crosshair is drawn even while loading. DrawCrosshair returns on its own when
                // the screen is inactive or inputs are disabled.
                DrawCrosshair();
            }

            ClientBenchmarks.WorldRender.Finish();
        }

        /// <summary>
        /// Copies onto whatever target the caller has bound: first the scaled world, then the HUD
        /// over it, then the debug text on top. It presents whatever the last Render produced.
        /// </summary>
        public void Draw()
        {
            ClientBenchmarks.WorldDraw.Start();
            
            if (_gameWorld.HasConnectionInitialised)
            {
                DrawRenderTarget();
                DrawUiRenderTarget();

                ClientBenchmarks.DrawDebug.Start();
                // Debug text is drawn here at the device's own resolution, not through the UI
                // target, so it is never scaled by _uiScale.
                DrawDebugInfo();
                ClientBenchmarks.DrawDebug.Finish();
            }
            else
            {
                DrawUiRenderTarget();
            }

            ClientBenchmarks.WorldDraw.Finish();
        }

        /// <summary>
        /// Draws the world to a render target to be scaled up.
        /// </summary>
        private void RenderView()
        {
            // DrawSplats adds to this counter on every call, so it is reset once per frame here.
            // Tile and object counters are reset by their own methods.
            _totalSplatsDrawn = 0;

            ClientBenchmarks.RenderLighting.Start();
            // Lighting is rendered before either view. This puts the _lightingRenderer.Draw calls
            // made inside the lower and upper views after it in the frame.
            _lightingRenderer.Render();
            ClientBenchmarks.UpdateLighting.FinishIfMeasured();
            ClientBenchmarks.RenderLighting.Finish();

            // Can return early and reuse last frame's buffers when nothing visible has changed.
            PopulateMapTilesBuffers();

            if (GameOptions.VideoOptions.AreShadowsEnabled)
            {
                // Draw upper view into temp render target (to avoid applying shadows and colour grading twice)
                _graphicsDevice.SetRenderTarget(_tempRenderTarget);
                // Cleared to transparent so that, when the temporary target is composited, only
                // pixels the upper view actually drew cover the lower view.
                _graphicsDevice.Clear(Color.Transparent);
                // The scissor rectangle is set for each bound target because tiles, splats and
                // objects are drawn with a rasterizer state that has scissor testing enabled.
                _graphicsDevice.ScissorRectangle = _gameWorld.Camera.ScissorRectangle;
                RenderUpperView();

                // Draw lower view into final render target
                _graphicsDevice.SetRenderTarget(_renderTarget);
                _graphicsDevice.Clear(Color.Black);
                _graphicsDevice.ScissorRectangle = _gameWorld.Camera.ScissorRectangle;
                // The lower view is drawn after the upper view has already been captured, so the
                // lighting pass inside it cannot affect the upper view.
                RenderLowerView();

                // Draw temp upper view render target into final render target (the temp view will be scaled to final
                // size, which is the same as native size)
                _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, null,
                    null, null);
                // The source rectangle covers only the camera's PixelSize, and the copy is drawn
                // at the origin. With PointClamp and equal sizes, the result is a one-to-one pixel
                // copy.
                _spriteBatch.Draw(_tempRenderTarget, Vector2.Zero,
                    new Rectangle(0, 0, _gameWorld.Camera.PixelSize.Width, _gameWorld.Camera.PixelSize.Height), Color.White);
                _spriteBatch.End();
            }
            else
            {
                _graphicsDevice.SetRenderTarget(_renderTarget);
                _graphicsDevice.Clear(Color.Black);
                _graphicsDevice.ScissorRectangle = _gameWorld.Camera.ScissorRectangle;
                // Without shadows, both views go straight into the world target, with the lower
                // view drawn first and the upper view over it.
                RenderLowerView();
                RenderUpperView();
            }

            // DrawTiles and DrawSplats are started and paused several times during the frame by
            // the tile and splat methods. They are closed once here so each reading covers the
            // whole frame.
            ClientBenchmarks.DrawTiles.Finish();
            ClientBenchmarks.DrawSplats.Finish();
        }

        /// <summary>
        /// Draws everything beneath objects: map layer 0, then the static floor, floor and object
        /// splats in that order. It reports the three splat counts back to the map. Later draws
        /// cover earlier ones.
        /// </summary>
        private void RenderLowerView()
        {
            DrawMapLayer(0);
            var staticFloorSplatsDrawn = DrawSplats(_gameWorld.Map.StaticFloorSplats,
                RasterizerStateExt.ScissorTestEnabled);
            var floorSplatsDrawn = DrawSplats(_gameWorld.Map.FloorSplats, RasterizerStateExt.ScissorTestEnabled);
            var objectSplatsDrawn = DrawSplats(_gameWorld.Map.ObjectSplats, RasterizerStateExt.ScissorTestEnabled);
            // The map receives the per-list counts of splats actually drawn after distance
            // culling.
            _gameWorld.Map.SetTotalDrawnSplats(staticFloorSplatsDrawn, floorSplatsDrawn, objectSplatsDrawn);
            _totalLowerSplatsDrawn = staticFloorSplatsDrawn + floorSplatsDrawn + objectSplatsDrawn;
            // Keeps the running peak of lower splats per frame for the debug display.
            if(_totalLowerSplatsDrawn > _maxLowerSplatsDrawn) _maxLowerSplatsDrawn = _totalLowerSplatsDrawn;
            
            if (GameOptions.VideoOptions.AreShadowsEnabled)
            {
                // With shadows, the aiming area is drawn beneath the lighting pass and its edge
                // lines on top of it. Without shadows, one call draws both.
                DrawAimingIndicator(true, false);
                _lightingRenderer.Draw(true);
                DrawAimingIndicator(false);
            }
            else
            {
                DrawAimingIndicator();
            }
        }

        /// <summary>
        /// Draws everything above the floor, from back to front: objects, air splats, then map
        /// layer 1 over them. After that come the lighting pass, the top-most splats, and the
        /// overlays such as labels, highlights, the player indicator, chat, screen effects and
        /// debug drawings.
        /// </summary>
        private void RenderUpperView()
        {
            DrawObjects();
            DrawSplats(_gameWorld.Map.AirSplats, RasterizerStateExt.ScissorTestEnabled);
            // Layer 1 base tiles are drawn opaque, so they hide objects and air splats beneath
            // them. With shadows enabled, they also become fully opaque pixels in the temporary
            // target.
            DrawMapLayer(1);
            _lightingRenderer.Draw(false);
            // No rasterizer state is passed here, so SpriteBatch uses its default, which does not
            // test the scissor rectangle. Top-most splats are not clipped to the camera's scissor
            // area.
            DrawSplats(_gameWorld.Map.TopMostSplats);
            DrawPlayerLabels();
            DrawObjectHighlight();
            DrawPlayerIndicator();
            DrawPowerUpFullMessages();
            DrawPlayerChat();
            DrawScreenFlashEffect();
            DrawPhysicsDebug();
            DrawObjectDebugInfo();
        }

        /// <summary>
        /// Draws the HUD and menu to a render target to be scaled up.
        /// </summary>
        private void RenderUi()
        {
            ClientBenchmarks.DrawUi.Start();
            _graphicsDevice.SetRenderTarget(_uiRenderTarget);
            // Cleared to transparent so the world stays visible wherever the HUD draws nothing
            // when Draw overlays the UI target.
            _graphicsDevice.Clear(Color.Transparent);

            ClientBenchmarks.DrawCrosshair.Start();
            // The crosshair is drawn first, so the info overlay, mini-map, dialogue, score tables
            // and help are layered above it.
            DrawCrosshair();
            ClientBenchmarks.DrawCrosshair.Finish();

            DrawInfoOverlay();

            if (!GameOptions.HideMiniMap)
            {
                ClientBenchmarks.DrawMiniMap.Start();
                _gameWorld.Map.MiniMap.Draw(_spriteBatch, _primitiveBatch);
                ClientBenchmarks.DrawMiniMap.Finish();
            }

            DrawTrainingDialogue();
            _scoreTableRenderer.DrawPlayerList();
            _scoreTableRenderer.DrawBestScores();
            DrawHelp();

            ClientBenchmarks.DrawUi.Finish();
        }

        /// <summary>
        /// Draws a ring around the local player using the outline sprite. Two masked halves show
        /// health in red and armour in blue, the armour half mirrored. The shared gradient mask
        /// effect's CutoffValue is set to each fraction; for example, 50 health out of a maximum of
        /// 100 gives 0.5. The position uses the camera's tracked player position when the camera
        /// follows the local player, and otherwise the body position in display units.
        /// </summary>
        private void DrawPlayerIndicator()
        {
            var localPlayer = _gameWorld.LocalPlayer;
            if (!localPlayer.IsEnabled) return;
            Vector2 position = _gameWorld.Camera.FollowPlayer == localPlayer
                ? _gameWorld.Camera.PlayerPosition
                : ConvertUnits.ToDisplayUnits(localPlayer.Body.Position);

            // This batch uses the camera transform directly. The two masked batches below rely on
            // the effect's WorldViewProj instead.
            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, _gameWorld.Camera.TransformMatrix);
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/playerBarOutline"], position, null,
                localPlayer.Body.Rotation, null, Color.White * 0.6f, SpriteEffects.None, 0f);
            _spriteBatch.End();

            var gradientMaskEffect = ContentProvider.GradientMaskEffect;
            // DrawReloadIndicator sets this same shared effect's WorldViewProj to the UI
            // projection, so it must be set again here before use.
            gradientMaskEffect.Parameters["WorldViewProj"].SetValue(_gameWorld.Camera.WorldViewProjection);

            gradientMaskEffect.Parameters["CutoffValue"]
                .SetValue((float)localPlayer.Health / localPlayer.PerkDetail.MaxHealth);
            // Deferred batches apply the effect when End flushes. Each bar therefore gets its own
            // Begin/End pair, so each CutoffValue is still in place when its sprite is drawn.
            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, gradientMaskEffect);
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/playerBarMask"], position, null,
                localPlayer.Body.Rotation, null, Color.Red * 0.6f, SpriteEffects.None, 0f);
            _spriteBatch.End();

            gradientMaskEffect.Parameters["CutoffValue"]
                .SetValue((float)localPlayer.Armour / localPlayer.PerkDetail.MaxArmour);
            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, gradientMaskEffect);
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/playerBarMask"], position, null,
                localPlayer.Body.Rotation, null, Color.Blue * 0.6f, SpriteEffects.FlipHorizontally, 0f);
            _spriteBatch.End();
        }

        /// <summary>
        /// Copies the world target to the output. position is the camera's offset inside the
        /// target, and scale is the viewport height divided by the camera height; for example, 1080
        /// / 720 = 1.5. The scaling quality option and the scale pick the filter.
        /// </summary>
        private void DrawRenderTarget()
        {
            // Render target rect for current player camera viewport
            Vector2 position = _gameWorld.Camera.Position - _gameWorld.Camera.PixelPosition;
            Vector2 size = _gameWorld.Camera.Size;

            // The world target replaces whatever is underneath rather than blending with it.
            _graphicsDevice.BlendState = BlendState.Opaque;
            float scale = (float)_graphicsDevice.Viewport.Height / _gameWorld.Camera.Size.Y;

            if (GameOptions.VideoOptions.ScalingQuality == ScalingQualityType.LowSmooth)
            {
                _fullScreenScaler.FastBilinearScale(_renderTarget, position, size);
            }
            else if (GameOptions.VideoOptions.ScalingQuality == ScalingQualityType.LowSharp)
            {
                // A change in scale resets the snapping origin to the camera centre, so snapping
                // is always measured from a point captured at the current scale.
                if (_lastViewScale != scale)
                {
                    _lastViewScale = scale;
                    _viewScaleOrigin = _gameWorld.Camera.CentrePosition;
                }

                // Shifts the source so the scaled camera offset lands on a whole output pixel. For
                // example, at scale 1.5 an offset of 10.3 scales to 15.45 and rounds to 15. The
                // difference of −0.45 divided by 1.5 gives −0.3, so position moves by −0.3 and the
                // scaled offset becomes exactly 15.
                var scaledPositionDifference = (_gameWorld.Camera.Position - _viewScaleOrigin) * scale;
                var roundedScaledPositionDifference = MyMath.Round(scaledPositionDifference);
                var positionOffsetFromIntegerScale =
                    (roundedScaledPositionDifference - scaledPositionDifference) / scale;
                position += positionOffsetFromIntegerScale;

                // Below 1× the snapped image is filtered bilinearly. At 1× or above,
                // nearest-neighbour sampling keeps pixels sharp.
                if (scale < 1f)
                {
                    _fullScreenScaler.FastBilinearScale(_renderTarget, position, size);
                }
                else
                {
                    _fullScreenScaler.NearestNeighbourScale(_renderTarget, position, size);
                }
            }
            else if (GameOptions.VideoOptions.ScalingQuality == ScalingQualityType.High)
            {
                // Avoid blending issues with tiles on some resolutions
                if (scale < 0.2f)
                {
                    _fullScreenScaler.SmoothDownscale(SmoothDownscaleType.Smooth4Tap, _renderTarget, position, size, scale);
                }
                else if (scale < 1f / 3f)
                {
                    _fullScreenScaler.Precise6x6BilinearDownscale(_renderTarget, position, size, scale);
                }
                else if (scale < 1f)
                {
                    _fullScreenScaler.Precise4x4BilinearDownscale(_renderTarget, position, size, scale);
                }
                else if (scale > 1f)
                {
                    _fullScreenScaler.SharpBilinearUpscale(_renderTarget, position, size, scale);
                }
                else
                {
                    _fullScreenScaler.FastBilinearScale(_renderTarget, position, size);
                }
            }
            else
            {
                // Avoid blending issues with tiles on some resolutions
                if (scale < 1f / 3f)
                {
                    _fullScreenScaler.SmoothDownscale(SmoothDownscaleType.Smooth4Tap, _renderTarget, position, size, scale);
                }
                else if (scale < 0.5f)
                {
                    _fullScreenScaler.SmoothDownscale(SmoothDownscaleType.Smooth3Tap, _renderTarget, position, size, scale);
                }
                else if (scale < 17f / 20f)
                {
                    _fullScreenScaler.SmoothDownscale(SmoothDownscaleType.Smooth2Tap, _renderTarget, position, size, scale);
                }
                else if (scale > 23f / 20f)
                {
                    _fullScreenScaler.SharpBilinearUpscale(_renderTarget, position, size, scale);
                }
                else
                {
                    _fullScreenScaler.FastBilinearScale(_renderTarget, position, size);
                }
            }
        }

        /// <summary>
        /// Stretches the UI target back to the viewport by the scale computed in Initialise.
        /// </summary>
        private void DrawUiRenderTarget()
        {
            _fullScreenScaler.AutoScaleUi(_uiRenderTarget, _uiScale);
        }

        /// <summary>
        /// Fills the tile buffers with one quad per tile in the camera's visible map area. When
        /// neither the area nor the map has changed, it returns without work, and the buffers from
        /// the last rebuild are drawn again.
        /// </summary>
        private void PopulateMapTilesBuffers()
        {
            ClientBenchmarks.DrawTiles.Start();

            Rectangle cameraMapArea = _gameWorld.Camera.VisibleMapArea;
            if (!_hasMapChanged && cameraMapArea == _lastVisibleMapArea)
            {
                // Pause rather than Finish, because DrawMapLayer resumes the same benchmark later
                // in the frame and RenderView closes it.
                ClientBenchmarks.DrawTiles.Pause();
                return;
            }

            // Clear buffers
            for (int i = 0; i < _mapTilesBuffers.Length; i++)
            {
                // Both layers' buffers are cleared together, because a tile can move between
                // layers when the map changes.
                _mapTilesBuffers[i].Clear();
                _mapLayersBuffers[i].Clear();
            }

            // Counts every tile in the area, even ones only drawn by the other layer. For example,
            // a 40×25 area reports 1000.
            _totalTilesDrawn = cameraMapArea.Width * cameraMapArea.Height;
            _totalTileOverlaysDrawn = 0;
            for (int y = cameraMapArea.Top; y < cameraMapArea.Bottom; y++)
            {
                for (int x = cameraMapArea.Left; x < cameraMapArea.Right; x++)
                {
                    int tileIndex = _gameWorld.Map.GetTileIndex(x, y);
                    MapTile tileType = _gameWorld.Map.Tiles[tileIndex];
                    TileVertices tileVertices = _gameWorld.Map.TilesVertices[tileIndex];

                    byte mapLayerIndex = tileType.MapLayer;
                    // A tile's base quad goes into the buffer for its own layer, so layer-1 tiles
                    // are drawn in the upper view over objects.
                    _mapTilesBuffers[mapLayerIndex].Add(tileVertices.Vertices, 4,
                        TileVertices.Indices, 2);
                    // The overlay at index 1 goes into layer 1's overlay buffer whatever layer the
                    // base tile is on.
                    if (tileVertices.HasLayer[1]) // 0 is used for secondary tile layer
                    {
                        _mapLayersBuffers[1].Add(tileVertices.LayerVertices[1], 4,
                            TileVertices.Indices, 2);
                        _totalTileOverlaysDrawn++;
                    }

                    // The overlay at index 0 is added only for layer-0 tiles, so layer-1 tiles
                    // never contribute a layer-0 overlay.
                    if (mapLayerIndex != 0 ||
                        !tileVertices.HasLayer[0]) continue; // 0 is used for secondary tile layer
                    _mapLayersBuffers[0].Add(tileVertices.LayerVertices[0], 4,
                        TileVertices.Indices, 2);
                    _totalTileOverlaysDrawn++;
                }
            }

            // Storing the area that was built lets the next frame skip the rebuild if the camera
            // has not moved to different tiles.
            _lastVisibleMapArea = cameraMapArea;
            _hasMapChanged = false;
            ClientBenchmarks.DrawTiles.Pause();
        }

        /// <summary>
        /// Draws one map layer in two passes through a BasicEffect: the base tiles opaque with the
        /// terrain sheet, then the overlays alpha-blended with the upper-layer sheet. Both use the
        /// camera's projection and transform. PopulateMapTilesBuffers must have filled the buffers
        /// earlier in the frame.
        /// </summary>
        private void DrawMapLayer(byte mapLayer)
        {
            // Skip layer if no rendering required via visible range
            if (_mapTilesBuffers[mapLayer].IsEmpty && _mapLayersBuffers[mapLayer].IsEmpty) return;

            ClientBenchmarks.DrawTiles.Start();
            // PointClamp keeps tile texels unfiltered. Together with scissor testing, tiles are
            // clipped to the camera's scissor rectangle.
            _graphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            _graphicsDevice.RasterizerState = RasterizerStateExt.ScissorTestEnabled;

            _basicEffect.Projection = _gameWorld.Camera.ProjectionMatrix;
            _basicEffect.View = _gameWorld.Camera.TransformMatrix;
            _basicEffect.TextureEnabled = true;

            if (!_mapTilesBuffers[mapLayer].IsEmpty)
            {
                _graphicsDevice.BlendState = BlendState.Opaque;
                _basicEffect.Texture = ContentProvider.TerrainSheet.Texture;
                // The texture is assigned before Apply so the pass binds the sheet this buffer's
                // texture coordinates refer to.
                _basicEffect.CurrentTechnique.Passes[0].Apply();
                _mapTilesBuffers[mapLayer].Draw();
            }

            // All map tiles in this layer will need the same blend state
            if (!_mapLayersBuffers[mapLayer].IsEmpty)
            {
                _graphicsDevice.BlendState = BlendState.AlphaBlend;
                _basicEffect.Texture = ContentProvider.UpperLayerSheet.Texture;
                _basicEffect.CurrentTechnique.Passes[0].Apply();
                _mapLayersBuffers[mapLayer].Draw();
            }

            ClientBenchmarks.DrawTiles.Pause();
        }

        /// <summary>
        /// Draws a splat list through the camera transform. It skips splats that are not flagged
        /// always-drawn and fail IsWithinDrawDistance. It returns the number drawn, adds that
        /// number to _totalSplatsDrawn, and resumes and pauses the shared splat benchmark.
        /// </summary>
        private int DrawSplats(List<ISplat> splats, RasterizerState rasterizerState = null)
        {
            ClientBenchmarks.DrawSplats.Start();
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null,
                rasterizerState,
                null, _gameWorld.Camera.TransformMatrix);
            int count = 0;
            foreach (ISplat splat in splats)
            {
                if (!splat.IsAlwaysDrawn && !IsWithinDrawDistance(splat.SimPosition)) continue;
                splat.Draw(_spriteBatch);
                count++;
            }

            _spriteBatch.End();
            _totalSplatsDrawn += count;
            ClientBenchmarks.DrawSplats.Pause();
            return count;
        }

        /// <summary>
        /// Draws enabled, in-range drawable objects in two passes. Shadows go straight into the
        /// sprite batch, while the object sprites are queued into _spriteBatcher. The queued
        /// sprites are sorted and drawn only after End, so every shadow lies beneath every object.
        /// _totalObjectsDrawn counts objects that passed both filters and are drawable.
        /// </summary>
        private void DrawObjects()
        {
            ClientBenchmarks.DrawObjects.Start();
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null,
                RasterizerStateExt.ScissorTestEnabled,
                null, _gameWorld.Camera.TransformMatrix);
            _totalObjectsDrawn = 0;
            foreach (GameObject gameObject in _gameWorld.GameObjects)
            {
                // Objects are culled using Body.Position, the same units IsWithinDrawDistance
                // compares with the player's simulation position.
                if (!gameObject.IsEnabled || !IsWithinDrawDistance(gameObject.Body.Position)) continue;

                if (gameObject is IDrawableObject drawableObject)
                {
                    drawableObject.DrawShadow(_spriteBatch);
                    drawableObject.BatchDraw(_spriteBatcher);
                    _totalObjectsDrawn++;
                }
            }

            _spriteBatch.End();

            _spriteBatcher.Sort(null);
            _spriteBatcher.Draw(_spriteBatch, null, null, null, RasterizerStateExt.ScissorTestEnabled,
                null, _gameWorld.Camera.TransformMatrix);
            ClientBenchmarks.DrawObjects.Finish();
        }

        /// <summary>
        /// Draws per-object debug markers and network rates when either debug option is on. The
        /// batch uses BackToFront sorting, so the layer depths set in
        /// DrawObjectDebugInfo(GameObject) decide which marker is on top.
        /// </summary>
        private void DrawObjectDebugInfo()
        {
            if (!GameOptions.ShowObjectNetworkInfo && !GameOptions.ShowObjectDebugInfo) return;

            _spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null,
                null, _gameWorld.Camera.TransformMatrix);

            foreach (GameObject gameObject in _gameWorld.GameObjects)
            {
                if (GameOptions.ShowObjectNetworkInfo) DrawObjectDebugInfo(gameObject);

                if (GameOptions.ShowObjectDebugInfo) (gameObject as IDebugDraw)?.DrawDebug(_spriteBatch);
            }

            _spriteBatch.End();
        }

        /// <summary>
        /// The direct cast requires every game object passed here to implement ICorrectablePhysics;
        /// otherwise it throws InvalidCastException. It draws four markers per object: green for
        /// the current body, yellow for the last remote state, magenta for the extrapolated state
        /// and cyan for the past local state.
        /// </summary>
        private void DrawObjectDebugInfo(GameObject gameObject)
        {
            var physicsCorrector = ((ICorrectablePhysics)gameObject).PhysicsCorrector;

            Tuple<Vector2, float, Color>[] remoteStates =
            {
                new Tuple<Vector2, float, Color>(gameObject.Body.Position, gameObject.Body.Rotation, Color.Green),
                new Tuple<Vector2, float, Color>(physicsCorrector.RemotePosition, physicsCorrector.RemoteRotation,
                    Color.Yellow),
                new Tuple<Vector2, float, Color>(physicsCorrector.ExtrapolatedPosition,
                    physicsCorrector.ExtrapolatedRotation, Color.Magenta),
                new Tuple<Vector2, float, Color>(physicsCorrector.PastLocalPosition, physicsCorrector.PastLocalRotation,
                    Color.Cyan)
            };

            // Depths run 0.100, 0.101, 0.102, 0.103. Under BackToFront, smaller depth is drawn
            // later, so the green body marker ends up in front and the update-rate text, at depth
            // 0, is in front of everything.
            float drawDepth = 0.1f;

            foreach (var state in remoteStates)
            {
                SpriteRender.Draw(
                    _spriteBatch,
                    ContentProvider.SpriteSheet["Misc/debugmarker"],
                    ConvertUnits.ToDisplayUnits(state.Item1),
                    null,
                    state.Item2,
                    null,
                    state.Item3,
                    SpriteEffects.None,
                    drawDepth
                );
                drawDepth += 0.001f;
            }

            Vector2 position = ConvertUnits.ToDisplayUnits(gameObject.Body.Position);
            float updateFrequency = physicsCorrector.UpdateFrequency;
            // Update rate colour bands: below 1 is gray, 20 and up is green, 10 and up is orange,
            // and anything else is red. For example, 15 updates per second is shown in orange.
            Color updateFrequencyColor =
                updateFrequency < 1f
                    ? Color.Gray
                    : updateFrequency >= 20f
                        ? Color.Green
                        : updateFrequency >= 10f
                            ? Color.Orange
                            : Color.Red;
            _spriteBatch.DrawString(ContentProvider.SmallFontWithOutline, updateFrequency.ToString("0.0"), position,
                updateFrequencyColor);
        }

        private void DrawObjectHighlight()
        {
            // Does nothing unless the current interaction target supports highlighting.
            if (!(_gameWorld.InteractObject is IHighlightable highlightableObject)) return;

            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null,
                null, _gameWorld.Camera.TransformMatrix);

            // Oscillates between 0 and 1 every 60 updates. A counter value of 0 gives (cos 0 + 1)
            // / 2 = 1, and 30 gives (cos π + 1) / 2 = 0.
            float interpolationFactor = (MyMath.FastCos(_gameWorld.UpdateCounter % 60 / 60f * MathHelper.TwoPi) + 1f) / 2f;
            highlightableObject.DrawHighlight(_spriteBatch, interpolationFactor);

            _spriteBatch.End();
        }

        /// <summary>
        /// Draws two hints next to a dragged object: the use input with "Release" and the melee
        /// input with "Throw". The leading and trailing newlines place them on separate lines
        /// around the same anchor. It calls DrawString without Begin, so the caller must already
        /// have a batch open.
        /// </summary>
        public void DrawDragReleaseHoverText(GameObject gameObject)
        {
            var actionHandler = _gameWorld.PlayerInputState.ActionHandler;
            _stringBuilder.Clear()
                .Append(actionHandler.GetActionOriginShortName(ActionInputType.InGameUse))
                .Append(" Release\n");
            DrawHoverText(gameObject, _stringBuilder);
            _stringBuilder.Clear().Append("\n")
                .Append(actionHandler.GetActionOriginShortName(ActionInputType.InGameMelee))
                .Append(" Throw");
            DrawHoverText(gameObject, _stringBuilder);
        }

        /// <summary>
        /// Places text beside an object, pushed away from the local player along the
        /// player-to-object direction. The origin is half the text size minus the direction times
        /// (half size + 16). For text 60×20 and a direction of (1,0), the origin is (−16, 10), so
        /// the text starts 16 px right of the object and is centred vertically. The caller must
        /// have begun the sprite batch.
        /// </summary>
        public void DrawHoverText(GameObject gameObject, StringBuilder text)
        {
            Vector2 dir = gameObject.Body.Position - _gameWorld.LocalPlayer.Body.Position;
            dir.Normalize();

            Vector2 textSize = ContentProvider.SmallFontWithOutline.MeasureString(text) / 2f;
            const float Spacing = 16f;
            Vector2 offset = new Vector2(textSize.X + Spacing, textSize.Y + Spacing);
            _spriteBatch.DrawString(ContentProvider.SmallFontWithOutline, text,
                ConvertUnits.ToDisplayUnits(gameObject.Body.Position), Color.White,
                0f, textSize - dir * offset, 1f, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Labels each enabled touching power-up the local player cannot pick up with its type and
        /// "FULL". The batch is begun only when the first such power-up is found and ended only if
        /// it was begun, so frames with none cost no batch.
        /// </summary>
        private void DrawPowerUpFullMessages()
        {
            SpriteFont font = ContentProvider.SmallFontWithOutline;
            Color TextColor = Color.White;

            bool hasBegun = false;
            foreach (PowerUp powerUp in _gameWorld.TouchingPowerUps)
            {
                if (!powerUp.IsEnabled || _gameWorld.LocalPlayer.CanPickUpPowerUp(powerUp)) continue;

                if (!hasBegun)
                {
                    _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null,
                        null, _gameWorld.Camera.TransformMatrix);
                    hasBegun = true;
                }

                Vector2 position = ConvertUnits.ToDisplayUnits(powerUp.Body.Position);
                string text;
                // Health, armour and pipe-bomb power-ups get their own words. Every other type is
                // labelled as ammo.
                switch (powerUp.Type)
                {
                    case PowerUpType.Health:
                        text = "HEALTH\n";
                        break;
                    case PowerUpType.Armour:
                        text = "ARMOR\n";
                        break;
                    case PowerUpType.PipeBomb:
                        text = "EXPLOSIVE\n";
                        break;
                    default:
                        text = "AMMO\n";
                        break;
                }

                // The label ends in a newline and the second string starts with one, so the two
                // centred strings stack as two lines on the same point.
                _spriteBatch.DrawCenteredString(font, text, position, TextColor);
                _spriteBatch.DrawCenteredString(font, "\nFULL", position, TextColor);
            }

            if (hasBegun) _spriteBatch.End();
        }
        
        private void DrawPlayerLabels()
        {
            // No transform matrix is passed, because DrawPlayerLabel transforms each position
            // itself. The label text and bars therefore stay at their native size whatever the
            // camera transform is.
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null);

            var players = _gameWorld.GameObjects.Players;
            
            // Lower IDs are higher z-index to sort as though rendered back-to-front
            for (int i = players.Count - 1; i >= 0; i--)
            {
                DrawPlayerLabel(players[i]);
            }

            _spriteBatch.End();
        }

        private void DrawPlayerChat()
        {
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null);

            var players = _gameWorld.GameObjects.Players;

            // Lower IDs are higher z-index to sort as though rendered back-to-front
            for (int i = players.Count - 1; i >= 0; i--)
            {
                DrawPlayerChatMessage(players[i]);
            }

            _spriteBatch.End();
        }

        /// <summary>
        /// Builds a label above each other enabled player. From top to bottom it shows ammo-clip
        /// boxes when the player has clips, an armour bar when armour is above 0, a health bar, and
        /// the name. The label is kept fully inside the camera view and fades as it nears the local
        /// player.
        /// </summary>
        private void DrawPlayerLabel(ClientPlayer player)
        {
            // Is disabled or is local player? Don't draw (we may still draw remote/dead players though)
            if (!player.IsEnabled || player == _gameWorld.LocalPlayer) return;

            const float PaddingX = 2f;
            Vector2 paddedBarSize = new Vector2(32f, 4f);
            Vector2 nameSize = ContentProvider.SmallFont.MeasureString(player.NameWithClass);
            // The width is the larger of the name width and 34. The height is the name height plus
            // 7 for the health bar, and 7 more for each of the armour and ammo rows that are
            // present.
            Vector2 labelSize = new Vector2(Math.Max(nameSize.X, paddedBarSize.X + PaddingX), nameSize.Y + paddedBarSize.Y + 3f);
            if (player.Armour > 0) labelSize.Y += paddedBarSize.Y + 3f;

            Vector2 ammoBoxSize = new Vector2(2f, paddedBarSize.Y);
            // Ten boxes 2 px wide give 20 + 9 gaps + 2 border = 31 px.
            float ammoBoxesWidth = GetBoxesWidth(ammoBoxSize.X, 10);
            if (player.TotalAmmoClips > 0)
            {
                labelSize.X = Math.Max(labelSize.X, ammoBoxesWidth);
                labelSize.Y += ammoBoxSize.Y + 3f;
            }

            // The anchor is 24 px above the player. A non-followed player's anchor is first
            // clamped by the camera, and the followed player uses the camera's tracked position.
            Vector2 position = (player == _gameWorld.Camera.FollowPlayer)
                ? _gameWorld.Camera.PlayerPosition - new Vector2(0, 24)
                : _gameWorld.Camera.GetClampedPosition(ConvertUnits.ToDisplayUnits(player.Body.Position) - new Vector2(0, 24));
            
            // Transform from world to local view space
            position = Vector2.Transform(position, _gameWorld.Camera.TransformMatrix);
            // Shifts the anchor so it becomes the bottom-centre of the label.
            position -= new Vector2(labelSize.X / 2f, labelSize.Y);

            Vector2 minPos = _gameWorld.Camera.Position - _gameWorld.Camera.PixelPosition;
            Vector2 maxPos = minPos + _gameWorld.Camera.Size;
            // Clamped to the camera's rectangle within the render target, so a label near an edge
            // slides inward rather than being cut off.
            position.X = MathHelper.Clamp(position.X, minPos.X, maxPos.X - labelSize.X);
            position.Y = MathHelper.Clamp(position.Y, minPos.Y, maxPos.Y - labelSize.Y);

            // Determine opacity from distance to local player (fade out when players are close together)
            const float NormalToZeroAlphaDistance = 48f;
            float alpha = 1f;
            if (_gameWorld.LocalPlayer.IsEnabled)
            {
                Vector2 localPlayerPosition =
                    Vector2.Transform(ConvertUnits.ToDisplayUnits(_gameWorld.LocalPlayer.Body.Position),
                        _gameWorld.Camera.TransformMatrix);
                Vector2 labelCentre = position + 0.5f * labelSize;
                // Distance from the local player to the nearest edge of the label rectangle, which
                // is zero when the player is inside it. Alpha is 0.1 + 0.9 × min(distance / 48,
                // 1). For example, 24 px gives 0.55, and 48 px or more gives full opacity.
                float dx = Math.Max(Math.Abs(localPlayerPosition.X - labelCentre.X) - labelSize.X * 0.5f, 0);
                float dy = Math.Max(Math.Abs(localPlayerPosition.Y - labelCentre.Y) - labelSize.Y * 0.5f, 0);
                float distance = (float) Math.Sqrt(dx * dx + dy * dy);
                alpha = 0.1f + 0.9f * Math.Min(distance / NormalToZeroAlphaDistance, 1f);
            }

            float barPositionY = position.Y;

            if (player.TotalAmmoClips > 0)
            {
                DrawBoxes(new Vector2(position.X + (labelSize.X - ammoBoxesWidth) / 2f, barPositionY), ammoBoxSize, player.TotalAmmoClips, 10,
                    Color.White * 0.75f, Color.White * 0.25f, alpha: alpha);
                barPositionY += ammoBoxSize.Y + 3f;
            }
            
            // The bar is centred in the label and nudged 1 px left, because DrawBar adds a 1 px
            // frame on each side.
            Vector2 barPosition = new Vector2(position.X + (labelSize.X - paddedBarSize.X) / 2f - 1f, barPositionY);
            if (player.Armour > 0)
            {
                DrawBar(barPosition, paddedBarSize, (float) player.Armour / player.PerkDetail.MaxArmour,
                    Color.Blue, alpha: alpha);
                barPositionY += paddedBarSize.Y + 3f;
                barPosition.Y = barPositionY;
            }
            
            DrawBar(barPosition, paddedBarSize, (float) player.Health / player.PerkDetail.MaxHealth,
                Color.Red, alpha: alpha);
            barPositionY += paddedBarSize.Y + 3f;

            Vector2 textPosition = new Vector2(position.X + (labelSize.X - nameSize.X) / 2f, barPositionY);
            _spriteBatch.DrawStringWithOutline(ContentProvider.SmallFont, player.NameWithClass, textPosition,
                player.Color * alpha, origin: Vector2.Zero, depth: 0f, outlineColor: player.ContrastColor * alpha);
        }

        /// <summary>
        /// Draws a player's active chat message centred 16 px above them. The position is converted
        /// to screen space first, so the text is not scaled by the camera.
        /// </summary>
        private void DrawPlayerChatMessage(ClientPlayer player)
        {
            if (!player.IsEnabled || !player.IsChatMessageActive) return;

            const float PaddingY = 16f;
            SpriteFont font = ContentProvider.SmallFont;
            Vector2 size = font.MeasureString(player.ChatMessage);
            Vector2 position = (player == _gameWorld.Camera.FollowPlayer)
                ? _gameWorld.Camera.PlayerPosition
                : ConvertUnits.ToDisplayUnits(player.Body.Position);
            position -= new Vector2(0, PaddingY);
            position = Vector2.Transform(position, _gameWorld.Camera.TransformMatrix);
            _spriteBatch.DrawStringWithOutline(font, player.ChatMessage, position, player.Color, 0f, size / 2f,
                outlineColor: player.ContrastColor);
        }

        /// <summary>
        /// Width of n boxes plus n − 1 one-pixel gaps plus a 2 px border. For example, 5 px boxes ×
        /// 10 gives 50 + 9 + 2 = 61. DrawBoxes uses the same formula for its background, so the two
        /// must change together.
        /// </summary>
        private static float GetBoxesWidth(float boxWidth, int totalCount)
        {
            return boxWidth * totalCount + (totalCount - 1) + 2f;
        }

        /// <summary>
        /// Draws a half-transparent black strip and then totalCount boxes inset by 1 px with 1 px
        /// gaps. The first activeCount boxes are active, or the last activeCount when
        /// right-aligned; for example, 3 of 10 right-aligned lights boxes 7, 8 and 9. Nothing is
        /// drawn when totalCount is 0 or less.
        /// </summary>
        private void DrawBoxes(Vector2 position, Vector2 boxSize, int activeCount, int totalCount,
            Color activeColor, Color inactiveColor, bool isRightAligned = false, float alpha = 1f)
        {
            if (totalCount <= 0) return;
            float totalWidth = boxSize.X * totalCount + (totalCount - 1) + 2f;
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/pixel"], position,
                Vector2.Zero, 0f, new Vector2(totalWidth, boxSize.Y + 2f), Color.Black * (0.5f * alpha),
                SpriteEffects.None, 0f);
            position.X++;
            position.Y++;
            for (int i = 0; i < totalCount; i++)
            {
                bool isActiveBox = isRightAligned ? i >= totalCount - activeCount : i < activeCount;
                SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/pixel"], position,
                    Vector2.Zero, 0f, boxSize, (isActiveBox ? activeColor : inactiveColor) * alpha,
                    SpriteEffects.None, 0f);
                position.X += boxSize.X + 1f;
            }
        }

        /// <summary>
        /// Draws a 60% white frame 2 px larger than size, then a fill of value × width rounded to
        /// whole pixels. For example, 0.375 of 100 becomes 38, after midpoint rounding to even.
        /// When right-aligned, the fill is offset by 1 + (width − fill), so it grows from the right
        /// edge.
        /// </summary>
        private void DrawBar(Vector2 position, Vector2 size, float value, Color color, bool isRightAligned = false, float alpha = 1f)
        {
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/pixel"], position,
                Vector2.Zero, 0f, new Vector2(size.X + 2f, size.Y + 2f), Color.White * (0.6f * alpha),
                SpriteEffects.None, 0f);
            int valueWidth = Convert.ToInt32(value * size.X);
            Vector2 offset = isRightAligned ? new Vector2(1f + (size.X - valueWidth), 1f) : Vector2.One;
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/pixel"], position + offset,
                Vector2.Zero, 0f, new Vector2(valueWidth, size.Y), color * (0.6f * alpha),
                SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Covers the camera view with up to three layers, in this order: a red near-death
        /// vignette, a black fade-out and a coloured flash. Alphas below 0.002 count as off, and
        /// the method returns without a batch when all three are off.
        /// </summary>
        private void DrawScreenFlashEffect()
        {
            const float MinAlphaThreshold = 0.002f;

            // Draw a flash covering the entire screen
            bool shouldDrawScreenFlash = _gameWorld.ScreenFlashAlpha >= MinAlphaThreshold;
            bool shouldDrawFadeOut = _gameWorld.FadeOutAlpha >= MinAlphaThreshold;
            bool shouldDrawDamageIndicator = _gameWorld.LocalPlayer.Health < 34 &&
                                             _gameWorld.Camera.FollowPlayer == _gameWorld.LocalPlayer;

            if (!shouldDrawScreenFlash && !shouldDrawDamageIndicator && !shouldDrawFadeOut) return;

            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null,
                null);

            if (shouldDrawDamageIndicator)
            {
                // Vignette strength is (1 − health/34) × 0.3. For example, 17 health gives 0.15
                // and 0 health gives 0.3. It is shown only while the camera follows the local
                // player.
                float maximumIndicatorAlpha = (1f - _gameWorld.LocalPlayer.Health * 1f / 34) * 0.3f;
                // The texture is stretched to exactly the camera's rectangle within the render
                // target.
                _spriteBatch.Draw(ContentProvider.NearDeathTexture, _gameWorld.Camera.Position - _gameWorld.Camera.PixelPosition, null,
                    Color.Red * maximumIndicatorAlpha, 0f, Vector2.Zero, new Vector2(_gameWorld.Camera.Size.X / ContentProvider.NearDeathTexture.Width,
                        _gameWorld.Camera.Size.Y / ContentProvider.NearDeathTexture.Height), SpriteEffects.None, 0f);
            }

            if (shouldDrawFadeOut)
            {
                _spriteBatch.Draw(ContentProvider.BlankTexture,
                    new Rectangle(0, 0, _gameWorld.Camera.PixelSize.Width, _gameWorld.Camera.PixelSize.Height),
                    Color.Black * _gameWorld.FadeOutAlpha);
            }

            if (shouldDrawScreenFlash)
            {
                _spriteBatch.Draw(ContentProvider.BlankTexture,
                    new Rectangle(0, 0, _gameWorld.Camera.PixelSize.Width, _gameWorld.Camera.PixelSize.Height),
                    _gameWorld.ScreenFlashColor * _gameWorld.ScreenFlashAlpha);
            }

            _spriteBatch.End();
        }

        private void DrawPhysicsDebug()
        {
            if (!GameOptions.ShowPhysicsDebugView) return;

            // Scale of 32 display pixels per physics unit, used to turn pixel coordinates into the
            // physics debug view's units.
            const float DisplayUnitsToSimUnitsRatio = 32f;

            // Maps the current viewport into physics units. For example, 1280×720 becomes 40×22.5
            // units, with y increasing downward like the sprites.
            var projection = Matrix.CreateOrthographicOffCenter(0,
                _graphicsDevice.Viewport.Width / DisplayUnitsToSimUnitsRatio,
                _graphicsDevice.Viewport.Height / DisplayUnitsToSimUnitsRatio, 0f, 0f, 1f);

            var view = Matrix.CreateTranslation(new Vector3(
                -(_gameWorld.Camera.PixelPosition / DisplayUnitsToSimUnitsRatio), 0f)); // 1m / 32px 
            _physicsDebugView.RenderDebugData(ref projection, ref view);
        }

        /// <summary>
        /// Draws the training dialogue only in training mode.
        /// </summary>
        private void DrawTrainingDialogue()
        {
            if (!_gameWorld.IsTrainingMode) return;
            _gameWorld.TrainingDialogue.Draw(_graphicsDevice, _spriteBatch);
        }

        /// <summary>
        /// Dims the whole UI with 50% black and centres the controller help image. The image is
        /// shrunk uniformly only when it is wider than the viewport; for example, 1600 px wide on a
        /// 1280 px viewport gives 0.8. Its height is not considered.
        /// </summary>
        private void DrawHelp()
        {
            if (!_gameWorld.IsHelpVisible) return;

            Texture2D controllerImg = ContentProvider.ControllerHelpImage;
            Viewport viewport = _graphicsDevice.Viewport;
            float controllerImgScale = controllerImg.Width > viewport.Width
                ? viewport.Width / (float) controllerImg.Width
                : 1f;

            _spriteBatch.Begin(SpriteSortMode.Deferred);
            _spriteBatch.Draw(ContentProvider.BlankTexture,
                new Rectangle(0, 0, viewport.Width, viewport.Height), Color.Black * 0.5f);
            _spriteBatch.Draw(controllerImg,
                new Vector2(viewport.Width / 2f, viewport.Height / 2f), null, Color.White, 0f,
                new Vector2(controllerImg.Width / 2f, controllerImg.Height / 2f),
                new Vector2(controllerImgScale, controllerImgScale), SpriteEffects.None, 0f);
            _spriteBatch.End();
        }

        /// <summary>
        /// Opens one batch shared by the chat, big messages, respawn text, stage details and player
        /// stats. Those methods draw without their own Begin, so they may only be called inside
        /// this pair.
        /// </summary>
        private void DrawInfoOverlay()
        {
            ClientBenchmarks.DrawInfo.Start();
            _spriteBatch.Begin(SpriteSortMode.Deferred, null);

            DrawChatMessages();
            DrawBigMessages();
            DrawRespawnMessage();
            DrawStageDetails();
            DrawPlayerStats();

            // Display a different message if the game hasn't started yet
            if (_gameWorld.Map.State == MapLoadState.Changing)
            {
                var textSize = ContentProvider.LargeFont.MeasureString("Loading map...");
                _spriteBatch.DrawString(ContentProvider.LargeFont, "Loading map...",
                    new Vector2(_graphicsDevice.Viewport.Width / 2, _graphicsDevice.Viewport.Height / 2), Color.Yellow,
                    0f, new Vector2((int) (textSize.X / 2f), (int) (textSize.Y / 2f)), 1f, SpriteEffects.None, 0);
            }

            _spriteBatch.End();
            ClientBenchmarks.DrawInfo.Finish();
        }

        /// <summary>
        /// Draws the local player's aiming cone, from 40 to 640 pixels out from the camera centre.
        /// It spans from rotation − AimingAngleVariation to rotation + AimingAngleVariation, split
        /// into 8 divisions. drawArea and drawLines let the filled area and the two edge lines be
        /// drawn separately.
        /// </summary>
        private void DrawAimingIndicator(bool drawArea = true, bool drawLines = true)
        {
            if (!_gameWorld.CanPlayerAttack()) return;

            const float MinRadius = 40f;
            const float MaxLaser = 640f;
            const int Divisions = 8;
            const float MinAreaOpacity = 0.1f;
            const float MaxAreaOpacity = 0.2f;

            // The camera centre minus PixelPosition gives the player's point in render-target
            // coordinates, the space PrimitiveBatch draws in here.
            Vector2 centrePos = _gameWorld.Camera.CentrePosition - _gameWorld.Camera.PixelPosition;
            float angle = _gameWorld.LocalPlayer.Body.Rotation - _gameWorld.LocalPlayer.AimingAngleVariation;
            float arc = _gameWorld.LocalPlayer.AimingAngleVariation * 2f;

            GetAimingIndicatorColors(out Color color1, out Color color2);
                
            // PrimitiveBatch draws with the device's current states, so scissor testing and alpha
            // blending are set before Begin.
            _graphicsDevice.RasterizerState = RasterizerStateExt.ScissorTestEnabled;
            _graphicsDevice.BlendState = BlendState.AlphaBlend;

            _primitiveBatch.Begin();

            if (drawArea)
            {
                _primitiveBatch.DrawSolidRingSegment(centrePos, MinRadius, MaxLaser, angle, arc, Divisions,
                    color1 * MinAreaOpacity, color2 * MaxAreaOpacity);
            }

            if (drawLines)
            {
                // The edge lines reuse the area colours with different strengths: 10% for the
                // first colour and 60% for the second.
                color1 *= MinAreaOpacity;
                color2 *= 0.6f;
                DrawAimingLine(centrePos, MinRadius, MaxLaser, angle, color1, color2);
                // The second line sits at angle + arc, the far edge of the cone.
                DrawAimingLine(centrePos, MinRadius, MaxLaser, angle + arc, color1, color2);
            }

            _primitiveBatch.End();
        }

        /// <summary>
        /// Draws one straight line along the given angle from startDistance to endDistance away
        /// from position.
        /// </summary>
        private void DrawAimingLine(Vector2 position, float startDistance, float endDistance, float angle, Color color1,
            Color color2)
        {
            Vector2 dir = MyMath.AngleToVector(angle, 1f);
            Vector2 startPosition = position + dir * startDistance;
            Vector2 endPosition = position + dir * endDistance;
            _primitiveBatch.DrawSegment(startPosition, endPosition, color1, color2);
        }

        /// <summary>
        /// Shifts from green toward red as the spread grows, using t = tan(AimingAngleVariation).
        /// color2's red amount is clamp(20t / 1.5), and color1's is clamp((20t − 1.5) / 1.5). At t
        /// = 0.0375, color2 is half red and color1 is pure green. From t = 0.15 both are fully red.
        /// A saturation below 1 adds white (1 − saturation) to red and blue and softens the shift.
        /// </summary>
        private void GetAimingIndicatorColors(out Color color1, out Color color2, float saturation = 1f)
        {
            float white = 1f - saturation;
            float aimingAngleTan = MathF.Tan(_gameWorld.LocalPlayer.AimingAngleVariation);

            float greenOffset2 = MathHelper.Clamp(Math.Max(20f * aimingAngleTan - 1.5f, 0) / 1.5f, 0, 1f) * saturation;
            color1 = new Color(white + greenOffset2, 1f - greenOffset2, white);

            float greenOffset1 = MathHelper.Clamp(20f * aimingAngleTan / 1.5f, 0f, 1f) * saturation;
            color2 = new Color(white + greenOffset1, 1f - greenOffset1, white);
        }

        /// <summary>
        /// Blends the two aiming colours by the aim handler's target distance, giving the colour
        /// for that point along the cone.
        /// </summary>
        private Color GetTargetColor(float saturation = 1f)
        {
            GetAimingIndicatorColors(out var color1, out var color2, saturation);
            return Color.Lerp(color1, color2, _gameWorld.AimHandler.TargetDistance);
        }

        /// <summary>
        /// Draws the crosshair into the UI target and, with a keyboard, moves the mouse to match
        /// the crosshair. cameraScale converts camera pixels to UI pixels, so 640 camera pixels of
        /// aim range become lineLength. For a keyboard user it returns only when the screen is
        /// inactive; for other input it also returns while player inputs are disabled.
        /// </summary>
        private void DrawCrosshair()
        {
            var actionHandler = _gameWorld.PlayerInputState.ActionHandler;
            bool isUsingKeyboard = actionHandler is KeyboardActionHandler;

            if (!_gameScreen.IsActive || (!isUsingKeyboard && !_gameWorld.ArePlayerInputsEnabled())) return;
            
            Vector2 cameraScale = new Vector2(_graphicsDevice.Viewport.Width, _graphicsDevice.Viewport.Height) /
                                  _gameWorld.Camera.Size;

            Vector2 centrePos = (_gameWorld.Camera.CentrePosition - _gameWorld.Camera.Position) * cameraScale;
            float lineLength = 640f * cameraScale.X;

            bool isAbleToAttack = _gameWorld.CanPlayerAttack();
            bool hasAutoAim = actionHandler.AutoAimType != AutoAimType.None;
            bool isTargeting = hasAutoAim && _gameWorld.AimHandler.IsTargeting;
            // AimHandler.CrosshairPosition is scaled so that a length of 1 reaches lineLength from
            // the centre.
            Vector2 crosshairPosition = centrePos + _gameWorld.AimHandler.CrosshairPosition * lineLength;

            if (_gameWorld.AmmoMenu.IsOpen)
            {
                // With the ammo menu open, the crosshair stays at least 96 px from every edge.
                // Otherwise it stays within the target's pixel bounds.
                crosshairPosition = Camera.GetClampedPosition(crosshairPosition, centrePos, new Vector2(96),
                    new Vector2(_graphicsDevice.Viewport.Width - 97, _graphicsDevice.Viewport.Height - 97));
            }
            else
            {
                crosshairPosition = Camera.GetClampedPosition(crosshairPosition, centrePos, Vector2.Zero,
                    new Vector2(_graphicsDevice.Viewport.Width - 1, _graphicsDevice.Viewport.Height - 1));
            }

            if (isUsingKeyboard)
            {
                // Converts the clamped crosshair back to window coordinates: viewport offset plus
                // UI position × _uiScale, then × ActualScreenScale, rounded. For example,
                // (400,300) at UI scale 1.5 and screen scale 1 becomes (600,450). This keeps the
                // OS cursor from drifting past the clamp.
                Vector2 viewportOffset = _gameWorld.WorldManager.GetViewportOffset(_gameWorld);
                var oldCrosshairPosition = new Vector2(viewportOffset.X + crosshairPosition.X * _uiScale,
                    viewportOffset.Y + crosshairPosition.Y * _uiScale);
                InputHandler.ForceMouseWindowPosition(new Point(
                    Convert.ToInt32(oldCrosshairPosition.X * GameOptions.ActualScreenScale),
                    Convert.ToInt32(oldCrosshairPosition.Y * GameOptions.ActualScreenScale)));
            }

            crosshairPosition += new Vector2(0.5f, 0.5f); // So it's not halfway between two pixels

            if (_gameWorld.AmmoMenu.IsOpen)
            {
                // While the ammo menu is open, the menu replaces the crosshair, so nothing else
                // below is drawn.
                _gameWorld.AmmoMenu.Draw(_primitiveBatch, _spriteBatch, crosshairPosition);
                return;
            }
            
            Vector2 adjustedCentrePos = crosshairPosition;
            // With auto-aim, the lock and ammo indicators sit along the body rotation at the
            // target distance, not at the raw crosshair.
            if (hasAutoAim)
            {
                Vector2 dir = MyMath.AngleToVector(_gameWorld.LocalPlayer.Body.Rotation,
                    _gameWorld.AimHandler.TargetDistance * lineLength);
                adjustedCentrePos = centrePos + dir;
                adjustedCentrePos = Camera.GetClampedPosition(adjustedCentrePos, centrePos, Vector2.Zero,
                    new Vector2(_graphicsDevice.Viewport.Width - 1, _graphicsDevice.Viewport.Height - 1));
                adjustedCentrePos += new Vector2(0.5f, 0.5f);
            }

            // Called before Begin, because the reload indicator needs its own batch with the
            // gradient mask effect.
            DrawReloadIndicator(adjustedCentrePos);

            _spriteBatch.Begin();

            DrawCrosshairIndicator(centrePos, lineLength);

            if (isTargeting)
            {
                // hand that points at a locked target
                SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/dot_pointer"],
                    crosshairPosition, null, 0f, null, Color.White * 0.5f, SpriteEffects.None, 0f);
            }
            if (_gameWorld.AimHandler.TargetAlpha > 0f)
            {
                // red circle that appears when there's a target within snapping distance
                const float ScalePeriod = 30f;
                // Pulses the lock ring over 30 updates. A counter phase of 0 gives scale 0.5, 15
                // gives 1.0, and the scale falls back toward 0.5 at 29.
                float scale = 0.5f + 0.5f * MyMath.FastSin(
                                  _gameWorld.UpdateCounter % (int) ScalePeriod / ScalePeriod * MathHelper.Pi);
                SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/target_lock"],
                    adjustedCentrePos, null, 0f, new Vector2(scale, scale),
                    Color.Red * _gameWorld.AimHandler.TargetAlpha, SpriteEffects.None, 0f);
            }

            // The open crosshair sprite in white means the player cannot attack. Otherwise the
            // aiming colour at 75% saturation is used.
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet[isAbleToAttack ? "Misc/crosshair" : "Misc/crosshair_open"],
                isTargeting ? adjustedCentrePos : crosshairPosition, null, 0f, null,
                isAbleToAttack ? GetTargetColor(0.75f) : Color.White, SpriteEffects.None, 0f);

            if (isAbleToAttack)
            {
                DrawAmmoIndicator(adjustedCentrePos);
            }

            _spriteBatch.End();
        }

        /// <summary>
        /// Draws a circular progress sprite, masked by ReloadProgress, while the local player
        /// reloads. The shared effect's WorldViewProj is set to the UI projection because this
        /// batch draws in UI pixels.
        /// </summary>
        private void DrawReloadIndicator(Vector2 position)
        {
            if (_gameWorld.LocalPlayer?.IsReloading != true) return;

            var gradientMaskEffect = ContentProvider.GradientMaskEffect;
            gradientMaskEffect.Parameters["CutoffValue"].SetValue(_gameWorld.LocalPlayer.ReloadProgress);
            gradientMaskEffect.Parameters["WorldViewProj"].SetValue(_uiProjectionMatrix);

            Color reloadColor = _gameWorld.LocalPlayer.ReloadFlash > 0
                ? Color.Lerp(ReloadIndicatorColor, ReloadIndicatorFlashColor, _gameWorld.LocalPlayer.ReloadFlash)
                : ReloadIndicatorColor;
            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, gradientMaskEffect);
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/circular_progress"], position,
                null, 0f, null, reloadColor, SpriteEffects.None, 0f);
            _spriteBatch.End();
        }

        /// <summary>
        /// Places the hit indicator along the body rotation at TargetDistance × radius from the
        /// centre. Its scale follows the cone's width at that distance, 2 × tan(variation) ×
        /// distance / 41. For example, tan 0.05 at 410 px gives 1.0. It never drops below the fixed
        /// minimum.
        /// </summary>
        private void DrawCrosshairIndicator(Vector2 centrePosition, float radius)
        {
            if (!_gameWorld.CanPlayerAttack()) return;

            float rearLength = _gameWorld.AimHandler.TargetDistance * radius;

            Vector2 position = centrePosition +
                             MyMath.AngleToVector(_gameWorld.LocalPlayer.Body.Rotation, rearLength);
            position += new Vector2(0.5f, 0.5f); // So it's not halfway between two pixels

            float spread = Math.Max(2 * MathF.Tan(_gameWorld.LocalPlayer.AimingAngleVariation) * rearLength / 41f, 0.6097561f);

            // indicator for where bullets hit
            SpriteRender.Draw(_spriteBatch, ContentProvider.SpriteSheet["Misc/indicator"], position, null,
                _gameWorld.LocalPlayer.IndicatorRotation, new Vector2(spread),
                GetTargetColor() * 0.7f, SpriteEffects.None, 0f);
        }
        
        /// <summary>
        /// Draws the current weapon's ammo text with its bottom-centre 16 px above position,
        /// coloured green, amber or red by GetClipColor.
        /// </summary>
        private void DrawAmmoIndicator(Vector2 position)
        {
            if (_gameWorld.LocalPlayer?.IsEnabled != true) return;

            AmmoSlot weapon = _gameWorld.LocalPlayer.CurrentWeapon;
            
            const float PaddingY = 16f;
            SpriteFont font = ContentProvider.SmallFontWithOutline;
            Vector2 size = font.MeasureString(weapon.AmmoString);
            _spriteBatch.DrawString(font, weapon.AmmoString,
                position + new Vector2(0, -PaddingY), weapon.GetClipColor(AmmoIndicatorGreen, AmmoIndicatorAmber, AmmoIndicatorRed), 0f,
                new Vector2(size.X / 2f, size.Y), 1f, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Chat lines are stacked upward from one line above a 15 px bottom margin of the UI
        /// target, in active or passive style.
        /// </summary>
        private void DrawChatMessages()
        {
            SpriteFont font = ContentProvider.SmallFontWithOutline;
            int lineSpacing = font.LineSpacing;
            int y = _graphicsDevice.Viewport.Height - 15 - lineSpacing;

            if (_gameWorld.ChatMessageEntry.IsActive)
            {
                DrawActiveChat(font, y);
            }
            else
            {
                DrawPassiveChat(font, y);
            }
        }

        /// <summary>
        /// While typing, dims the UI and blinks a "CHAT ACTIVE" title, red for 30 updates and white
        /// for 30. It draws the entry line at the bottom and full chat history above it, newest
        /// first, stopping once y drops below 100.
        /// </summary>
        private void DrawActiveChat(SpriteFont font, int y)
        {
            _spriteBatch.Draw(ContentProvider.BlankTexture,
                    new Rectangle(0, 0, _graphicsDevice.Viewport.Width, _graphicsDevice.Viewport.Height),
                    Color.Black * 0.5f);
            SpriteFont largeFont = ContentProvider.MediumFont;
            Vector2 textSize = largeFont.MeasureString("** CHAT ACTIVE **");
            Color textColor = _gameWorld.UpdateCounter % 60 < 30 ? Color.Red : Color.White;
            _spriteBatch.DrawStringWithBlackOutlineAndShadow(largeFont, "** CHAT ACTIVE **",
                new Vector2((_graphicsDevice.Viewport.Width - textSize.X) / 2f,
                    (_graphicsDevice.Viewport.Height - textSize.Y) / 2f), textColor);

            _gameWorld.ChatMessageEntry.Draw(_spriteBatch, font,
                new Vector2(15, y));
            y -= font.LineSpacing;
            for (int i = _gameWorld.ChatHistory.Count - 1; i >= 0; i--)
            {
                ChatMessage chatMessage = _gameWorld.ChatHistory[i];
                _spriteBatch.DrawString(font, chatMessage.MessageWithTime,
                    new Vector2(15, y), chatMessage.Color);

                y -= font.LineSpacing;
                if (y < 100) break;
            }
        }

        /// <summary>
        /// When not typing, shows only active messages with their fade alpha. Each line's height is
        /// scaled by its LineScale, and drawing stops once y drops below 100.
        /// </summary>
        private void DrawPassiveChat(SpriteFont font, int y)
        {
            for (int i = _gameWorld.ChatMessages.Count - 1; i >= 0; i--)
            {
                ChatMessage chatMessage = _gameWorld.ChatMessages[i];
                if (!chatMessage.IsActive) continue;

                _spriteBatch.DrawString(font, chatMessage.Message,
                    new Vector2(15, y), chatMessage.Color * chatMessage.DisplayAlpha);

                y -= (int) (font.LineSpacing * chatMessage.LineScale);
                if (y < 100) break;
            }
        }

        /// <summary>
        /// Each message is drawn only while set: the primary one 48 px above centre, the secondary
        /// one 48 px below, and the end message at the centre.
        /// </summary>
        private void DrawBigMessages()
        {
            if (_gameWorld.BigMessage != null)
            {
                Vector2 position = new Vector2(_graphicsDevice.Viewport.Width / 2f,
                    _graphicsDevice.Viewport.Height / 2f - 48f);
                _gameWorld.BigMessage.Draw(_spriteBatch, position);
            }

            if (_gameWorld.SecondaryBigMessage != null)
            {
                Vector2 position = new Vector2(_graphicsDevice.Viewport.Width / 2f,
                    _graphicsDevice.Viewport.Height / 2f + 48f);
                _gameWorld.SecondaryBigMessage.Draw(_spriteBatch, position);
            }

            if (_gameWorld.EndMessage != null)
            {
                Vector2 position = new Vector2(_graphicsDevice.Viewport.Width / 2f,
                    _graphicsDevice.Viewport.Height / 2f);
                _gameWorld.EndMessage.Draw(_spriteBatch, position);
            }
        }

        /// <summary>
        /// Shown only while the local player is dead, a respawn time exists and rankings show Top.
        /// It handles the cases in order: an unassigned controller prompt, then waiting for the
        /// next stage, and each of those returns early. Otherwise it shows a countdown or spawn
        /// prompt, plus a spectator-camera hint when available.
        /// </summary>
        private void DrawRespawnMessage()
        {
            if (_gameWorld.LocalPlayer.IsEnabled || _gameWorld.CanRespawnIn == null ||
                _gameWorld.RankingDisplayType != RankingsType.Top) return;
            SpriteFont font = ContentProvider.LargeFont;
            float positionY = _graphicsDevice.Viewport.Height / 2f + 48f;

            if (_gameWorld.PlayerInputState.IsUnassigned)
            {
                const string UnassignedText = "Press something on your desired controller";
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(font, UnassignedText,
                    new Vector2((_graphicsDevice.Viewport.Width - font.MeasureString(UnassignedText).X) / 2f, positionY),
                    Color.White);
                return;
            }

            if (!_gameWorld.StageManager.IsStageInProgress && !_gameWorld.StageManager.IsReadyToStart)
            {
                positionY += font.LineSpacing;
                const string WaitText = "Waiting for next stage...";
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(font, WaitText,
                    new Vector2((_graphicsDevice.Viewport.Width - font.MeasureString(WaitText).X) / 2f, positionY),
                    Color.White);
                return;
            }
            
            var actionHandler = _gameWorld.PlayerInputState.ActionHandler;
            if (GlobalOptions.IsExhibitMode && actionHandler is GamepadActionHandler)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("Press ")
                    .Append(actionHandler.GetActionOriginLongName(ActionInputType.InGameMenu))
                    .Append(" to view controls");
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(font, _stringBuilder,
                    new Vector2((_graphicsDevice.Viewport.Width - font.MeasureString(_stringBuilder).X) / 2f, positionY),
                    Color.White);
                positionY += font.LineSpacing * 2;
            }

            // Rounded up, so 2.1 s shows "3s". A value of 0 or below switches to the spawn input
            // prompt.
            int seconds = (int) Math.Ceiling(_gameWorld.CanRespawnIn.Value);
            _stringBuilder.Clear();
            if (seconds > 0)
            {
                _stringBuilder.Append("Spawn in ")
                    .Append(seconds.ToString())
                    .Append("s...");
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(font, _stringBuilder,
                    new Vector2((_graphicsDevice.Viewport.Width - font.MeasureString(_stringBuilder).X) / 2f,
                        positionY), Color.White);
            }
            else
            {
                string upInput = _gameWorld.PlayerInputState.GetSpawnInput();
                _stringBuilder.Append(upInput).Append(" to spawn");
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(font, _stringBuilder,
                    new Vector2((_graphicsDevice.Viewport.Width - font.MeasureString(_stringBuilder).X) / 2f,
                        positionY), Color.White);
            }
            
            if (_gameWorld.Camera.AreSpectatorControlsAvailable())
            {
                SpriteFont smallFont = ContentProvider.MediumFont;
                positionY += font.LineSpacing + smallFont.LineSpacing;

                _stringBuilder.Clear();
                _stringBuilder.Append(actionHandler.GetActionOriginLongName(ActionInputType.SpectatorPrevCamera))
                    .Append(" and ")
                    .Append(actionHandler.GetActionOriginLongName(ActionInputType.SpectatorNextCamera))
                    .Append(" changes camera");
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(smallFont, _stringBuilder,
                    new Vector2((_graphicsDevice.Viewport.Width - smallFont.MeasureString(_stringBuilder).X) / 2f,
                        positionY), Color.White);
            }
        }

        /// <summary>
        /// Builds the debug text in the shared builder at the chosen detail level. Ping is always
        /// shown. The Network level adds loss and bandwidth. Full adds packet rates, resends,
        /// buffer state and counts of totals against drawn items. The first player also gets
        /// benchmark timings underneath.
        /// </summary>
        private void DrawDebugInfo()
        {
            int y = 20;

            if (GameOptions.DebugDisplay == DebugDisplayType.None) return;
            _stringBuilder.Clear();
            _stringBuilder.Append("Ping: ");

            if (GameOptions.DebugDisplay < DebugDisplayType.Network)
            {
                _stringBuilder.Append(_gameWorld.LocalPlayer.PingString);
            }
            else
            {
                int ping = _gameWorld.LocalPlayer.GetPing(_gameWorld.PingTracker.Current);
                _stringBuilder.Append(ping == 16383 ? "---" : ping + "ms")
                    .Append(" (")
                    .Append(_gameWorld.LocalPlayer.PingString)
                    .Append(")");
            }

            if (GameOptions.DebugDisplay >= DebugDisplayType.Network)
            {
                NetPeerStatistics stats = _gameWorld.Client.Statistics;
                // The meters are given cumulative counters on every call, so rates are derived
                // from the change between the calls that run at this debug level.
                _downSpeed.Measure(stats.ReceivedBytes, stats.ReceivedPackets);
                _upSpeed.Measure(stats.SentBytes, stats.SentPackets);
                _lossMeasurer.Measure(_gameWorld.ServerTickManager.LostTicks, _gameWorld.ServerTickManager.TotalTicks);
                _stringBuilder.Append("\nLoss: ")
                    .Append((_lossMeasurer.Current * 100f).ToString("0.00"))
                    .Append("%");
                _stringBuilder.Append("\nBandwidth (D/U): ")
                    .Append(_downSpeed.Speed.ToString("0.0"))
                    .Append("/")
                    .Append(_upSpeed.Speed.ToString("0.0"))
                    .Append(" kbps");
                if (GameOptions.DebugDisplay >= DebugDisplayType.Full)
                {
                    _stringBuilder.Append(", Packets (D/U): ")
                        .Append(_downSpeed.PacketsPerSecond.ToString("0.0"))
                        .Append("/")
                        .Append(_upSpeed.PacketsPerSecond.ToString("0.0"))
                        .Append(" pps");
                }
            }

            if (GameOptions.DebugDisplay >= DebugDisplayType.Full)
            {
                _stringBuilder.Append("\nResends: ")
                    .Append(_gameWorld.Client.ServerConnection?.Statistics.ResentMessages.ToString() ?? "N/A");
                _stringBuilder.Append("\nDe-jitter buffer: ");
                _gameWorld.PhysicsUpdatesBuffer.AppendStringTo(_stringBuilder);
                _stringBuilder.Append($"\nTotals - Tiles: {_gameWorld.Map.Tiles.Length}, Splats: {_gameWorld.Map.TotalSplats}, Objects: {_gameWorld.GameObjects.Count}, Lights: {_gameWorld.Map.Lights.Count}");
                _stringBuilder.Append($"\nDrawn - Tiles: {_totalTilesDrawn}, TileOverlays: {_totalTileOverlaysDrawn}, Splats: {_totalSplatsDrawn}, Objects: {_totalObjectsDrawn}, Lights: {_lightingRenderer.TotalLightsDrawn}, Shadows: {_lightingRenderer.TotalShadowsDrawn}");
                _stringBuilder.Append($"\nLowerSplats drawn: {_totalLowerSplatsDrawn} (max: {_maxLowerSplatsDrawn})");
            }

            _spriteBatch.Begin();
            _spriteBatch.DrawString(ContentProvider.DebugFont, _stringBuilder,
                new Vector2(10f, y), DebugTextColor);

            if (_gameWorld.IsFirstPlayer && ClientBenchmarks.IsEnabled)
            {
                // Moves below the lines already drawn, so the benchmark block starts directly
                // under the statistics.
                y += _stringBuilder.LineCount() * ContentProvider.DebugFont.LineSpacing;
                _stringBuilder.Clear();
                AppendBenchmarks();
                _spriteBatch.DrawString(ContentProvider.DebugFont, _stringBuilder,
                    new Vector2(10f, y), Color.Olive);
            }

            _spriteBatch.End();
        }

        /// <summary>
        /// Appends benchmarks as a tree, one line each. Every call scans all benchmarks for
        /// children of parent, starting from null as the root, and recurses depth-first, so each
        /// child is listed right after its parent.
        /// </summary>
        private void AppendBenchmarks(Benchmark parent = null)
        {
            foreach (Benchmark benchmark in ClientBenchmarks.Benchmarks.Values)
            {
                if (benchmark.Parent != parent) continue;
                _stringBuilder.Append("\n");
                benchmark.AppendStringTo(_stringBuilder);
                AppendBenchmarks(benchmark);
            }
        }

        /// <summary>
        /// Draws the stage name in the bottom-right corner. When enemy counts are available, it
        /// first draws the remaining count with its "REMAINING:" label and moves the name up by the
        /// count's height.
        /// </summary>
        private void DrawStageDetails()
        {
            if (_gameWorld.StageManager.StageName == null) return;

            int width = _graphicsDevice.Viewport.Width;
            int height = _graphicsDevice.Viewport.Height;

            SpriteFont font;
            string text;
            Vector2 textSize;
            int x = width - 15;
            int y = height - 15;

            if (_gameWorld.StageManager.HasEnemyCounts)
            { // Only display enemy count if round timer has stopped
                font = ContentProvider.LargeFont;
                text = _gameWorld.StageManager.EnemiesRemaining.ToString();
                Vector2 numberSize = font.MeasureString(text);
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(font, text,
                    new Vector2(x - numberSize.X, y - numberSize.Y), Color.White, outlineShadowAlpha: 0.5f);

                font = ContentProvider.MediumFont;
                text = "REMAINING: ";
                textSize = font.MeasureString(text);
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(font, text,
                    new Vector2(x - numberSize.X - textSize.X, y - textSize.Y - 1f), Color.Gray,
                    outlineShadowAlpha: 0.5f);

                y -= (int) (numberSize.Y);
            }

            font = ContentProvider.MediumFont;
            text = _gameWorld.StageManager.StageName;
            textSize = font.MeasureString(text);
            _spriteBatch.DrawStringWithBlackOutlineAndShadow(font, text,
                new Vector2(x - textSize.X, y - textSize.Y), Color.Gray, outlineShadowAlpha: 0.5f);
        }

        /// <summary>
        /// Lays out the right-hand HUD column from the top: health and armour bars, the current
        /// weapon's ammo, the weapon list, ammo clips and pipe bombs. Then it returns to the top
        /// for the centred score, best score and solo bonus. Right-aligned text is drawn at x with
        /// an origin equal to its measured width.
        /// </summary>
        private void DrawPlayerStats()
        {
            var localPlayer = _gameWorld.LocalPlayer;
            int width = _graphicsDevice.Viewport.Width;

            SpriteFont tinyFont = ContentProvider.MediumFont;
            int tinyLineSpacing = ContentProvider.MediumFontHeight;
            SpriteFont bigFont = ContentProvider.LargeFont;
            int height = (int) bigFont.MeasureString("H").Y;

            int x = width - 15;
            int y = 15;

            SpriteFrame icon = ContentProvider.SpriteSheet["Objects/health"];
            int barOffsetX = 3 + (int) icon.Size.X;
            // Bar length is one pixel per point of maximum, so a maximum health of 100 draws a 100
            // px bar plus its 2 px frame. The bar is placed left of the icon.
            int maxBarSize = localPlayer.PerkDetail.MaxHealth;
            int barHeight = (int) icon.Size.Y - 2;
            int barYOffset = barHeight + 2;
            int barX = x - barOffsetX - (maxBarSize + 2);
            DrawBar(new Vector2(barX, y),
                new Vector2(maxBarSize, barHeight), (float) localPlayer.Health / localPlayer.PerkDetail.MaxHealth,
                Color.Red, true);
            string text = localPlayer.Health.ToString();
            _spriteBatch.DrawStringWithBlackOutline(tinyFont, text,
                new Vector2(x - barOffsetX - 1 - 3 - tinyFont.MeasureString(text).X, y + 2),
                Color.White);

            SpriteRender.Draw(_spriteBatch, icon, new Vector2(x - icon.Size.X, y), Vector2.Zero, 0f, null, null,
                SpriteEffects.None, 0f);

            y += barYOffset + 3;
            icon = ContentProvider.SpriteSheet["Objects/armour"];
            maxBarSize = localPlayer.PerkDetail.MaxArmour;
            barX = x - barOffsetX - (maxBarSize + 2);
            DrawBar(new Vector2(barX, y), new Vector2(maxBarSize, barHeight),
                (float) localPlayer.Armour / localPlayer.PerkDetail.MaxArmour, Color.Blue, true);
            text = localPlayer.Armour.ToString();
            _spriteBatch.DrawStringWithBlackOutline(tinyFont, text,
                new Vector2(x - barOffsetX - 1 - 3 - tinyFont.MeasureString(text).X, y + 2),
                Color.White);
            SpriteRender.Draw(_spriteBatch, icon, new Vector2(x - icon.Size.X, y), Vector2.Zero, 0f, null, null,
                SpriteEffects.None, 0f);

            AmmoSlot weapon = localPlayer.CurrentWeapon;

            icon = ContentProvider.SpriteSheet["Objects/" + weapon.Detail.IconSpriteName];
            y += barYOffset + 10;

            text = weapon.AmmoString;
            Color ammoColor = weapon.GetClipColor();
            _spriteBatch.DrawStringWithBlackOutlineAndShadow(bigFont, text,
                new Vector2(x - icon.Size.X - 3 - (int) bigFont.MeasureString(text).X,
                    y), ammoColor, outlineShadowAlpha: 0.5f);
            
            SpriteRender.Draw(_spriteBatch, icon,
                new Vector2(x - icon.Size.X,
                    y + (int) ((height - icon.Size.Y) / 2f)), Vector2.Zero, 0f, null, null,
                SpriteEffects.None, 0f);

            y += height + 5;
            SpriteFont textFont = ContentProvider.SmallFontWithOutline;
            
            AmmoInventory ammoInventory = localPlayer.AmmoInventory;
            var actionHandler = _gameWorld.PlayerInputState.ActionHandler;
            int prevWeaponSlotIndex = localPlayer.GetPreviousWeaponIndex(false);
            int nextWeaponSlotIndex = localPlayer.GetNextWeaponIndex();
            for (int iWeapon = 0; iWeapon < ammoInventory.TotalSlots; iWeapon++)
            {
                if (ammoInventory[iWeapon] == null) continue;

                bool isActive = iWeapon == localPlayer.WeaponIndex;
                ammoColor = isActive ? Color.White : Color.Gray;
                // The active weapon is drawn white and 15% larger, and the line advance grows with
                // it.
                float scale = isActive ? 1.15f : 1f;

                _stringBuilder.Clear();
                if (!isActive)
                {
                    // An unselected slot shows its own select input. If that input is unassigned
                    // and the slot is the previous or next weapon, the previous- or next-weapon
                    // input is shown instead. If nothing is assigned, no key hint appears.
                    ActionInputType action = ActionInputHandler.SelectWeaponActions[iWeapon];
                    bool isActionAssigned = actionHandler.IsActionAssigned(action);
                    if (!isActionAssigned && iWeapon == prevWeaponSlotIndex)
                    {
                        action = ActionInputType.InGamePrevWeapon;
                        isActionAssigned = actionHandler.IsActionAssigned(action);
                    }

                    if (!isActionAssigned && iWeapon == nextWeaponSlotIndex)
                    {
                        action = ActionInputType.InGameNextWeapon;
                        isActionAssigned = actionHandler.IsActionAssigned(action);
                    }

                    if (isActionAssigned)
                    {
                        _stringBuilder.Append(actionHandler.GetActionOriginShortName(action))
                            .Append("  ");
                    }
                }

                _stringBuilder.Append(ammoInventory[iWeapon].Detail.UpperName);
                if (!isActive)
                {
                    _stringBuilder.Append("  ( ")
                        .Append(ammoInventory[iWeapon].AmmoString)
                        .Append(" )");
                }

                _spriteBatch.DrawString(textFont, _stringBuilder, new Vector2(x, y), ammoColor, 0f,
                    new Vector2((int) textFont.MeasureString(_stringBuilder).X, 0f), scale, SpriteEffects.None,
                    0f);
                y += (int) (textFont.LineSpacing * scale);
            }

            int totalClips = localPlayer.AmmoInventory.TotalClips;
            if (totalClips > 0)
            {
                y += 5;
                text = "AMMO CLIPS";
                _spriteBatch.DrawString(textFont, text, new Vector2(x, y), Color.Gray, 0f,
                    new Vector2((int) textFont.MeasureString(text).X, 0f), 0.85f, SpriteEffects.None, 0f);
                y += (int) (textFont.LineSpacing * 0.85f);

                // Ten right-aligned boxes, 5×10, span 61 px and are filled from the right by the
                // total clip count.
                Vector2 ammoBoxSize = new Vector2(5f, 10f);
                float ammoBoxesWidth = GetBoxesWidth(ammoBoxSize.X, 10);
                y -= 1;
                DrawBoxes(new Vector2(x - ammoBoxesWidth, y), ammoBoxSize, totalClips, 10,
                    Color.White * 0.75f, Color.White * 0.25f, true);
                y += (int) (ammoBoxSize.Y + 2f);
            }

            if (localPlayer.PipeBombCount > 0)
            {
                y += textFont.LineSpacing;
                _stringBuilder.Clear()
                    .Append(localPlayer.PipeBombCount)
                    .Append(" x PIPE BOMB");
                _spriteBatch.DrawString(textFont, _stringBuilder, new Vector2(x, y), Color.Gray,
                    0f, new Vector2((int) textFont.MeasureString(_stringBuilder).X, 0f), 1f, SpriteEffects.None, 0);
            }

            y = 15;

            text = "SCORE";
            _spriteBatch.DrawStringWithBlackOutlineAndShadow(tinyFont, text,
                new Vector2((int) ((width - tinyFont.MeasureString(text).X) / 2f), y), Color.Gray,
                outlineShadowAlpha: 0.5f);
            y += tinyLineSpacing;
            text = _gameWorld.ScoreManager.DisplayScore.ToString();
            _spriteBatch.DrawStringWithBlackOutlineAndShadow(bigFont, text,
                new Vector2((int) ((width - bigFont.MeasureString(text).X) / 2f), y), Color.White,
                outlineShadowAlpha: 0.5f);
            y += height;

            if (_gameWorld.ScoreManager.HasBestScores())
            {
                _stringBuilder.Clear()
                    .Append("(BEST: ", _gameWorld.ScoreManager.DisplayBestScore.ToString(), ")");
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(tinyFont, _stringBuilder,
                    new Vector2((int) ((width - tinyFont.MeasureString(_stringBuilder).X) / 2f), y), Color.Gray,
                    outlineShadowAlpha: 0.5f);
                y += tinyLineSpacing;
            }

            if (localPlayer.SoloBonus > 0f)
            {
                _stringBuilder.Clear()
                    .Append("SOLO BONUS +", localPlayer.SoloBonus.ToString("0%"));
                var textDimensions = tinyFont.MeasureString(_stringBuilder);
                const float multiplierScale = 3f;
                // Ease-out of the animation value: 1 − (1 − a)². For example, a = 0.5 gives 0.75,
                // so the text is drawn at 1 + 0.75 × 3 = 3.25 times size and 75% of the way from
                // gold to white.
                float normalised = 1f - MyMath.Sqr(1f - _gameWorld.SoloMultiplierAnim);
                Color animatedColour = normalised > 0 ? Color.Lerp(Color.Gold, Color.White, normalised) : Color.Gold;
                _spriteBatch.DrawStringWithBlackOutlineAndShadow(tinyFont, _stringBuilder,
                    new Vector2(width / 2, y + (int) (textDimensions.Y / 2f)), animatedColour,
                    origin: new Vector2((int) (textDimensions.X / 2f), (int) (textDimensions.Y / 2f)),
                    scale: 1f + normalised * multiplierScale, outlineShadowAlpha: 0.5f);

                y += tinyLineSpacing;
            }
        }

        /// <summary>
        /// Marks the cached tile buffers stale, so the next PopulateMapTilesBuffers rebuilds them.
        /// </summary>
        private void OnMapChanged(object sender, EventArgs e) { _hasMapChanged = true; }

        /// <summary>
        /// Releases the lighting renderer and the render targets. The shadow target may already be
        /// null when shadows are off.
        /// </summary>
        public void Dispose()
        {
            _lightingRenderer.Dispose();
            _renderTarget.Dispose();
            _tempRenderTarget?.Dispose();
            _uiRenderTarget.Dispose();
        }
    }
}
