/*
 * A persistent decal that never expires on its own, because IsActive is always true: a blood
 * splash, stain, debris piece or layered gib. One of the Initialise methods sets it up after
 * InitialiseCommon resets the shared state, and Draw renders it while honouring the blood and gib
 * options. For single-sprite decals, the first Draw copies the vertices SpriteRender produced, and
 * later frames submit those four vertices directly. Layered gibs go through SpriteRender every
 * frame. Blood decals re-derive their colour when the blood colour option changes, including the
 * cached vertex colours.
 */
using System;
using System.Linq;
using FarseerPhysics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects.Npcs;
namespace FinalDays.Client.Models.Splats
{
    internal class StaticSplat : ISplat
    {
        private readonly GameWorld _gameWorld;

        /// <summary>
        /// InitialiseGib picks one entry of this array uniformly at random.
        /// </summary>
        private static readonly string[] GibSprites =
        [
            "Zombie/Gibs/arm",
            "Zombie/Gibs/hand",
            "Zombie/Gibs/chunk1",
            "Zombie/Gibs/chunk1"
        ];

        public Vector2 SimPosition { get; private set; }

        private SpriteFrame? _sprite;
        private SpriteLayers? _spriteLayers;
        private Vector2 _displayPosition;
        private float _rotation;
        private Color _color;
        /// <summary>
        /// The option colour that _color was shaded from. Draw compares it with the current option
        /// to detect a change.
        /// </summary>
        private Color _sourceColor;
        private Color[]? _colors;
        private Vector2 _scale;
        private bool _isBlood;
        private bool _isGib;
        private float _alphaVariation;
        /// <summary>
        /// Set once the first Draw has cached the sprite's quad in _vertices. Every initialiser
        /// resets it, so a reused or cloned splat rebuilds its own quad.
        /// </summary>
        private bool _hasVertices;
        
        private readonly VertexPositionColorTexture[] _vertices = new VertexPositionColorTexture[4];
        
        public bool IsActive => true;
        public bool IsAlwaysDrawn => false;

        public StaticSplat(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
        }

        public void InitialiseClone(StaticSplat source)
        {
            SimPosition = source.SimPosition;
            _displayPosition = source._displayPosition;
            _rotation = source._rotation;
            _sprite = source._sprite;
            _spriteLayers = source._spriteLayers;
            _scale = source._scale;
            _color = source._color;
            _colors = source._colors;
            _isBlood = source._isBlood;
            // The clone shares the source's sprite and colour array, but it must capture its own
            // quad on first draw because _vertices belongs to each instance.
            _hasVertices = false;
        }

        private void InitialiseCommon(Vector2 position)
        {
            SimPosition = position;
            _displayPosition = ConvertUnits.ToDisplayUnits(position);
            _rotation = MyRandom.Instance.NextAngle();
            _sprite = null;
            _spriteLayers = null;
            _colors = null;
            _isBlood = false;
            _isGib = false;
            // _scale and _color are not reset here; each initialiser assigns them after this call.
            _hasVertices = false;
        }

        public void InitialiseBloodSplat(Vector2 position, float scale, float scaleVariation, float alphaVariation)
        {
            InitialiseCommon(position);

            _sprite = ContentProvider.SpriteSheet["Splats/Blood/splash" + MyRandom.Instance.NextInclusive(1, 5)];
            _scale = new Vector2(scale + MyRandom.Instance.NextSingleInclusive(scaleVariation), scale + MyRandom.Instance.NextSingleInclusive(scaleVariation));
            _alphaVariation = alphaVariation;

            SetBloodColor();
            
            _isBlood = true;
        }

        private void SetBloodColor()
        {
            _sourceColor = GameOptions.BloodColor;
            // First a dark shade of the option colour, then alpha scaled by a factor between 1 −
            // _alphaVariation and 1. With a variation of 0 the alpha is left unchanged.
            _color = _sourceColor.GetShade(MyRandom.Instance.NextSingleInclusive(0.25f, 0.32f));
            _color *= MyRandom.Instance.NextSingleInclusive(1f - _alphaVariation, 1f);
        }

        public void InitialiseStain(Vector2 position)
        {
            InitialiseCommon(position);

            _sprite = ContentProvider.SpriteSheet["Splats/Blood/splash" + MyRandom.Instance.NextInclusive(1, 5)];
            _scale = new Vector2(MyRandom.Instance.NextSingleInclusive(0.5f, 1f), MyRandom.Instance.NextSingleInclusive(0.5f, 1f));
            // Stains are not flagged as blood, so they stay visible when blood is disabled and
            // ignore blood colour changes.
            _color = Color.White.GetShade(MyRandom.Instance.NextSingleInclusive(0f, 0.1f));
            _color *= MyRandom.Instance.NextSingleInclusive(0.25f, 0.75f);
        }

        public void InitialiseDebris(Vector2 position)
        {
            InitialiseCommon(position);
            string debrisType;
            Color color;

            // A quarter of debris is white wood. The rest is grey debris tinted by Next(3): 0
            // gives brick, 1 gives metal and any other value gives dark grey.
            if (MyRandom.Instance.NextSingle() < 0.25f)
            {
                debrisType = "wooddebris" + MyRandom.Instance.NextInclusive(1, 2);
                color = Color.White;
            }
            else
            {
                debrisType = "debris" + MyRandom.Instance.NextInclusive(1, 2);
                
                switch (MyRandom.Instance.Next(3))
                {
                    case 0:
                        color = DebrisSplat.BrickColor;
                        break;
                    case 1:
                        color = DebrisSplat.MetalColor;
                        break;
                    default:
                        color = Color.DarkGray;
                        break;
                }
            }

            _sprite = ContentProvider.SpriteSheet["Splats/Debris/" + debrisType];
            _scale = new Vector2(MyRandom.Instance.NextSingleInclusive(0.5f, 1f), MyRandom.Instance.NextSingleInclusive(0.5f, 1f));
            _color = color.GetShade(MyRandom.Instance.NextSingleInclusive(0.5f, 1f));
        }

        public void InitialiseGib(Vector2 position)
        {
            InitialiseCommon(position);

            var spriteId = GibSprites[MyRandom.Instance.Next(GibSprites.Length)];
            _spriteLayers = ContentProvider.SpriteSheet.GetLayersFor(spriteId);
            _scale = Vector2.One;
            // Uses the zombie torso colour and a fixed red blood shade, so a gib stays red even
            // when the blood colour option differs.
            _colors = [NpcDetails.Get(NpcType.Zombie).GetTorsoColorsInstance()[0], GameOptions.RedBloodColor.GetShade(0.32f)];
            _isGib = true;

            // The gib also spawns a blood splat beneath itself, offset by up to 0.125 sim units.
            // It is sized to the smaller side of the first sprite in the gib's layers, with 10
            // percent scale variation and no alpha variation, and is added straight to the map's
            // static floor list.
            var bloodSplatPosition = position + new Vector2(MyRandom.Instance.NextSingleInclusive(-0.125f, 0.125f), MyRandom.Instance.NextSingleInclusive(-0.125f, 0.125f));
            var sprite = _spriteLayers.Sprites.Values.First();
            var simSize = ConvertUnits.ToSimUnits(Math.Min(sprite.Size.X, sprite.Size.Y));
            var bloodSplat = _gameWorld.Map.SplatPool.CreateStaticBloodSplat(bloodSplatPosition, simSize, simSize * 0.1f, 0);
            _gameWorld.Map.StaticFloorSplats.Add(bloodSplat);
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (GameOptions.IsBloodDisabled && _isBlood)
                return;
            
            if (GameOptions.AreGibsDisabled && _isGib)
                return;
            
            // Re-shading picks a new random shade. If a quad is cached, the new colour is written
            // into all four vertices so the cached path shows it too.
            if (_isBlood && _sourceColor != GameOptions.BloodColor)
            {
                SetBloodColor();
                
                if (_hasVertices)
                {
                    for (var i = 0; i < _vertices.Length; i++)
                    {
                        _vertices[i].Color = _color;
                    }
                }
            }
            
            if (_hasVertices)
            {
                // _hasVertices is only set in the branch below, where _sprite is non-null.
                spriteBatch.Draw(_sprite!.Texture, _vertices, 0f);
                return;
            }

            if (_sprite is not null)
            {
                SpriteRender.Draw(spriteBatch, _sprite, _displayPosition, rotation: _rotation, scale: _scale, color: _color);
                // Captures the quad just drawn, so later frames skip recalculating position,
                // rotation and scale.
                SpriteRender.CopyLastDrawnVerticesInto(_vertices);
                _hasVertices = true;
            }
            else
            {
                SpriteRender.Draw(spriteBatch, _spriteLayers!, _displayPosition, null, _rotation, _scale, _colors!);
            }
        }

        public void Deactivate()
        {
        }
    }
}
