/*
 * Draws a minimap in the bottom-right of the screen from a per-tile colour buffer, with an
 * optional fog-of-war window centred on the player, animated sonar rings, and markers for players,
 * power-ups and sound waves. Initialise must run first to size the texture and buffers. Then
 * SetTile and SetDoors fill the colour buffer, and Update and Draw run each frame. The Texture
 * property uploads the buffer to the GPU lazily. SonarRange instances are recycled as a three-slot
 * ring by DrawSonarRangeFinder. Each one traces up to 32 ray distances from the player, one
 * opposite pair per Enhance call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Graphics;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Models.Splats;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
// ReSharper disable ImpureMethodCallOnReadonlyValueField

namespace FinalDays.Client.Services.Map
{
    internal class MiniMap
    {
        private readonly World.GameWorld _gameWorld;
        private readonly MapManager _mapManager;
        private readonly GraphicsDevice _graphicsDevice;

        /// <summary>
        /// Tile ids drawn in the lighter opening colour rather than as floor, when the tile is not
        /// collidable.
        /// </summary>
        private static readonly HashSet<byte> OpeningTiles = new() { 13, 131, 132, 41, 42, 43, 44, 73, 74, 75, 76, 89, 90, 91, 92 };

        private static readonly Color WallColor = Color.White;
        private static readonly Color OpeningColor = new(160, 160, 160);
        private static readonly Color FloorColor = new(64, 64, 64);
        private static readonly Color DoorColor = new(0, 255, 0);

        /// <summary>
        /// One colour per map tile, in row-major order. It is reused between maps when already
        /// large enough, so only the first _dataLength entries are meaningful.
        /// </summary>
        private Color[] _miniMapData;
        private Color[] _compositeData;
        private int _dataLength;

        private Texture2D _miniMapTexture;
        private bool _hasTextureBeenSet;

        private FogOfWar _fogOfWar;
        private bool _hasFogOfWar;

        /// <summary>
        /// Uploads pixel data only when needed. With fog, the map is blended towards the fog colour
        /// by each cell's fog amount whenever the fog reports a change. Without fog, the plain map
        /// is uploaded once after each Initialise.
        /// </summary>
        private Texture2D Texture
        {
            get
            {
                if (_hasFogOfWar)
                {
                    if (_fogOfWar.IsDirty)
                    {
                        for (var i = 0; i < _dataLength; i++)
                            _compositeData[i] = Color.Lerp(_miniMapData[i], FogOfWar.FogColor, _fogOfWar.FogMap[i]);
                        _miniMapTexture.SetData(_compositeData, 0, _dataLength);
                        _fogOfWar.IsDirty = false;
                    }
                }
                else if (!_hasTextureBeenSet)
                {
                    _miniMapTexture.SetData(_miniMapData, 0, _dataLength);
                    _hasTextureBeenSet = true;
                }
                return _miniMapTexture;
            }
        }

        public const int Scale = 3;
        /// <summary>
        /// Side in screen pixels of the square window shown when fog of war is on.
        /// </summary>
        private const int Length = 216;

        private static readonly Vector2 ScaleVector = new(Scale, Scale);
        private static readonly Vector2 PositionOffset = ScaleVector / 2;

        /// <summary>
        /// Ring buffer of sonar ranges: _rangeIndex is the newest slot and _rangeCount is how many
        /// slots hold a live range (at most RangeCount).
        /// </summary>
        private readonly SonarRange[] _sonarRanges = new SonarRange[RangeCount];

        private const int RangeCount = 3;
        private int _rangeCount;
        private int _rangeIndex;
        private int _lastTick;

        public MiniMap(World.GameWorld gameWorld, MapManager mapManager)
        {
            _gameWorld = gameWorld;
            _mapManager = mapManager;

            _graphicsDevice = _gameWorld.GameScreen.ScreenManager.GraphicsDevice;
            for (var i = 0; i < RangeCount; i++)
                _sonarRanges[i] = new SonarRange(_gameWorld);
        }

        public void Initialise(int width, int height, bool hasFogOfWar)
        {
            // The texture is recreated only when its size changes; the colour arrays only ever
            // grow.
            if (_miniMapTexture == null || _miniMapTexture.Width != width || _miniMapTexture.Height != height)
            {
                _miniMapTexture?.Dispose();
                _miniMapTexture = new Texture2D(_graphicsDevice, width, height);
            }
            _hasTextureBeenSet = false;

            _dataLength = width * height;
            if (_miniMapData == null || _miniMapData.Length < _dataLength)
                _miniMapData = new Color[_dataLength];

            _hasFogOfWar = hasFogOfWar;
            if (_hasFogOfWar)
            {
                if (_compositeData == null || _compositeData.Length < _dataLength)
                    _compositeData = new Color[_dataLength];

                _fogOfWar ??= new FogOfWar(_gameWorld);
                _fogOfWar.Initialise(_mapManager);
            }

            // With no live ranges and the index at -1, the next sonar draw starts a fresh range in
            // slot 0.
            _rangeCount = 0;
            _rangeIndex = -1;
        }

        public void SetTile(int index)
        {
            _miniMapData[index] = GetTileColor(_mapManager.Tiles[index]);
        }

        /// <summary>
        /// Checks run in order: ids 15 and 255 are transparent before any wall test, and a
        /// collidable tile is a wall even if its id is in OpeningTiles.
        /// </summary>
        private static Color GetTileColor(MapTile tile)
        {
            if (tile.TileId is 15 or 255)
                return Color.Transparent;
            if (tile is CollidableTile)
                return WallColor;
            if (OpeningTiles.Contains(tile.TileId))
                return OpeningColor;
            return FloorColor;
        }

        /// <summary>
        /// Overwrites tile colours, so it must run after SetTile for the affected cells; door map
        /// coordinates index the buffer row-major by texture width.
        /// </summary>
        public void SetDoors()
        {
            foreach (var door in _gameWorld.GameObjects.OfType<ClientDoor>().Where(d => d.IsEnabled))
            {
                var index = door.MapPosition.Y * _miniMapTexture.Width + door.MapPosition.X;
                _miniMapData[index] = DoorColor;
            }
        }

        public void Update()
        {
            if (_hasFogOfWar)
                _fogOfWar.Update(_gameWorld.LocalPlayer);
        }

        public void Draw(SpriteBatch spriteBatch, PrimitiveBatch primitiveBatch)
        {
            var screenBounds = _graphicsDevice.Viewport.Bounds;
            // Keeps a 15-pixel margin from the right and bottom edges and reserves height for a
            // medium font line, plus a large font line when enemy counts are shown.
            var screenWidth = screenBounds.Width - 15;
            var screenHeight = screenBounds.Height - 15 - ContentProvider.MediumFontHeight - 5;
            if (_gameWorld.StageManager.HasEnemyCounts)
                screenHeight -= (int)ContentProvider.LargeFont.MeasureString("H").Y;

            Vector2 origin, centrePosition;
            RasterizerState rasterizerState;
            Rectangle scissorRectangle = Rectangle.Empty;
            // Without fog the whole map is drawn with its bottom-right corner at the margin, and
            // centrePosition is the player's pixel relative to that origin.
            if (!_hasFogOfWar)
            {
                origin = new Vector2(screenWidth - (Texture.Width * Scale), screenHeight - (Texture.Height * Scale));
                centrePosition = _gameWorld.Camera.PlayerSimPosition * Scale + PositionOffset;
                rasterizerState = RasterizerState.CullCounterClockwise;
            }
            else
            {
                // With fog, the map is shifted so the player's pixel lands at the centre of the
                // 216-pixel window. Subtracting origin afterwards makes centrePosition relative to
                // origin, like the other branch.
                centrePosition = new Vector2(screenWidth - Length / 2, screenHeight - Length / 2);
                origin = centrePosition - _gameWorld.Camera.PlayerSimPosition * Scale - PositionOffset;
                centrePosition -= origin;

                rasterizerState = RasterizerStateExt.ScissorTestEnabled;
                scissorRectangle = new Rectangle(screenWidth - Length, screenHeight - Length, Length, Length);
                _graphicsDevice.ScissorRectangle = scissorRectangle;
            }

            spriteBatch.Begin(samplerState: SamplerState.PointClamp, rasterizerState: rasterizerState);
            spriteBatch.Draw(Texture, origin, null, Color.White * 0.5f, 0, Vector2.Zero, ScaleVector, SpriteEffects.None, 0);
            spriteBatch.End();

            // Resets the rasterizer so the sonar primitives and the window outline are not clipped
            // by the scissor test.
            _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            primitiveBatch.Begin();
            if (_gameWorld.Camera.FollowPlayer == _gameWorld.LocalPlayer && _gameWorld.LocalPlayer.IsEnabled)
                DrawSonarRangeFinder(primitiveBatch, origin, centrePosition);

            if (_hasFogOfWar)
                primitiveBatch.DrawRectangle(scissorRectangle, Color.White * 0.5f);
            primitiveBatch.End();

            spriteBatch.Begin(rasterizerState: rasterizerState);
            // PositionOffset moves markers to the middle of each 3×3 scaled tile cell.
            DrawMarkers(spriteBatch, origin + PositionOffset);
            spriteBatch.End();
        }

        private void DrawSonarRangeFinder(PrimitiveBatch primitiveBatch, Vector2 origin, Vector2 centrePosition)
        {
            // Position within a 60-tick cycle; a wrap (value lower than last time) starts a new
            // range, and every other call refines the newest one.
            var modifier = _gameWorld.UpdateCounter % 60;
            if (modifier < _lastTick || _rangeCount == 0)
            {
                _rangeIndex = (_rangeIndex + 1) % RangeCount;
                if (_rangeCount < RangeCount)
                    _rangeCount++;
                _sonarRanges[_rangeIndex].Initialise(centrePosition, _gameWorld.Camera.PlayerSimPosition);
            }
            else
            {
                _sonarRanges[_rangeIndex].Enhance();
            }
            _lastTick = modifier;

            // The newest ring fades from alpha 1 towards about 0.67 and grows to 8.33 units over
            // the cycle. Each older ring is a third less opaque and 8.33 units further out. At
            // modifier 30 the alphas are 0.83, 0.5 and 0.17 and the radii about 4.3, 12.6 and
            // 21.0.
            var alpha = 1 - modifier / 60f * 0.33333334f;
            var maxDistance = (modifier + 1) / 60f * 8.333333f;
            for (var i = 0; i < _rangeCount; i++)
            {
                // Walks back from the newest slot, wrapping below zero to the end of the ring.
                var index = _rangeIndex - i;
                if (index < 0)
                    index += RangeCount;
                _sonarRanges[index].Draw(primitiveBatch, origin, maxDistance, alpha);
                alpha -= 0.33333334f;
                maxDistance += 8.333333f;
            }
        }

        private void DrawMarkers(SpriteBatch spriteBatch, Vector2 origin)
        {
            var starMarker = ContentProvider.SpriteSheet["MiniMap/marker"];

            foreach (var splat in _gameWorld.Map.TopMostSplats)
            {
                // Only coloured sound waves that are still visible and not white get a marker.
                if (splat is not SoundWave { Color: { } soundWaveColor, Alpha: >= 0.002f } soundWave)
                    continue;

                if (soundWaveColor != Color.White)
                {
                    SpriteRender.Draw(spriteBatch, starMarker, origin + soundWave.Position.ToSimUnits() * Scale,
                                      scale: soundWave.Scale, color: soundWaveColor * soundWave.Alpha);
                }
            }

            // Pulses marker scale over each 60-tick cycle: the cosine goes 0 → 1 → 0, so the scale
            // goes 1 → 1.5 → 1.
            var factor = MyMath.FastCos((_gameWorld.UpdateCounter % 60 / 60f - 0.5f) * MathHelper.Pi);
            var scaleFactor = 1f + 0.5f * factor;
            var scale = new Vector2(scaleFactor);
            foreach (var gameObject in _gameWorld.GameObjects)
            {
                if (gameObject is ClientPlayer player)
                {
                    if (player != _gameWorld.LocalPlayer && player.IsEnabled)
                    {
                        SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["MiniMap/directional_marker"],
                                          origin + player.Body.Position * Scale, rotation: player.Body.Rotation, scale: scale,
                                          color: Color.LightSeaGreen);
                    }
                    continue;
                }
                if (gameObject is PowerUp powerUp)
                {
                    SpriteRender.Draw(spriteBatch, starMarker, origin + powerUp.Body.Position * Scale, scale: scale,
                                      color: powerUp.PowerUpDetail.Color);
                }
            }

            // Drawn after the loop so the local player's marker sits on top of all others.
            if (_gameWorld.LocalPlayer.IsEnabled)
            {
                SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["MiniMap/directional_marker"],
                                  origin + _gameWorld.LocalPlayer.Body.Position * Scale, rotation: _gameWorld.LocalPlayer.Body.Rotation,
                                  scale: scale, color: Color.LimeGreen);
            }
        }
    }

    /// <summary>
    /// Holds one sonar sweep. Initialise sets a coarse shape from two rays, and each Enhance casts
    /// another pair until all 32 directions are measured.
    /// </summary>
    internal class SonarRange
    {
        private readonly Common.Services.Physics.AudioPhysicsCalculator _audioPhysicsCalc;

        private const int RangePoints = 32;
        private const int PointsPerUpdate = 2;
        private const int PointStep = 16;
        private const float RangeAngleStep = MathHelper.TwoPi / RangePoints;

        private static readonly Color RangeColor = new(80, 255, 255);
        private static readonly Vector2[] RangeUnitVectors = new Vector2[RangePoints];

        static SonarRange()
        {
            var angle = 0f;
            for (var i = 0; i < RangePoints; i++)
            {
                RangeUnitVectors[i] = MyMath.AngleToVector(angle, 1f);
                angle += RangeAngleStep;
            }
        }

        private readonly float[] _distances = new float[RangePoints];
        /// <summary>
        /// Triangle-fan vertices: the centre, the 32 edge points, then the first edge point again
        /// to close the fan.
        /// </summary>
        private readonly Vector2[] _vertices = new Vector2[RangePoints + 2];
        private readonly Vector2[] _outline = new Vector2[RangePoints];

        private Vector2 _centre;
        private Vector2 _sonarOrigin;

        private int _step;

        public SonarRange(World.GameWorld gameWorld)
        {
            _audioPhysicsCalc = new Common.Services.Physics.AudioPhysicsCalculator(gameWorld.PhysicsWorld);
        }

        public void Initialise(Vector2 centrePosition, Vector2 sonarOrigin)
        {
            _centre = centrePosition;
            _sonarOrigin = sonarOrigin;
            // Starting at -1 lets the Enhance call below measure step 0, the rays at index 0
            // (angle 0) and index 16 (angle π).
            _step = -1;

            Enhance();

            // Fills the unmeasured directions with the nearest measured one below: indices 1–15
            // copy index 0 and 17–31 copy index 16, so the first draw shows two half-discs.
            for (var i = 0; i < RangePoints; i++)
            {
                var index = i / PointStep * PointStep;
                if (i != index)
                    _distances[i] = _distances[index];
            }
        }

        public void Enhance()
        {
            // Stops once step 15 is done; by then steps 0–15, each with its opposite ray 16 apart,
            // have covered all 32 directions.
            if (_step >= (RangePoints / 2 - 1))
                return;
            _step++;

            var angle = _step * RangeAngleStep;
            // Exactly two iterations: the ray at _step and the opposite ray at _step + 16, half a
            // turn apart.
            for (var i = _step; i < RangePoints; i += PointStep)
            {
                _distances[i] = _audioPhysicsCalc.GetMaxDistance(_sonarOrigin, angle);
                angle += MathHelper.Pi;
            }
        }

        public void Draw(PrimitiveBatch primitiveBatch, Vector2 origin, float maxDistance, float alpha)
        {
            UpdatePolygons(origin, maxDistance);

            primitiveBatch.DrawCircle(origin + _centre, maxDistance * MiniMap.Scale, Color.Gray * (0.4f * alpha));
            primitiveBatch.DrawSolidPolygon(_vertices, RangeColor * (0.2f * alpha), false);
            primitiveBatch.DrawPolygon(_outline, RangeColor * (0.4f * alpha), true);
        }

        private void UpdatePolygons(Vector2 origin, float maxDistance)
        {
            var centre = origin + _centre;

            _vertices[0] = centre;
            for (var i = 0; i < RangePoints; i++)
            {
                // Each ray is clipped to the ring's current radius, so the polygon grows outward
                // until it meets the measured distance.
                _vertices[i + 1] = centre + RangeUnitVectors[i] * (Math.Min(_distances[i], maxDistance) * MiniMap.Scale);
                _outline[i] = _vertices[i + 1];
            }
            _vertices[RangePoints + 1] = _vertices[1];
        }
    }
}
