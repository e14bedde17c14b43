/*
 * Short-lived tracer drawn between a shot's start and end points, with an optional flare at the
 * end. Initialise builds the trail quad once from the weapon's trail width and colour, and picks
 * the small or big flare set. Draw turns the age into a tick number. It fades the trail by
 * recolouring two vertices and steps through the flare frames.
 */
using System;
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Weapons;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
	class BulletTrail : ISplat
	{
		public static readonly string[] SmallFlareFrames = new[]
		{
			"Splats/MuzzleFlare/smallflare1",
			"Splats/MuzzleFlare/smallflare2",
			"Splats/MuzzleFlare/smallflare3",
		};

		public static readonly string[] BigFlareFrames = new[]
		{
			"Splats/MuzzleFlare/bigflare1",
			"Splats/MuzzleFlare/bigflare2",
			"Splats/MuzzleFlare/bigflare3",
		};

		private const int FrameDuration = 9;
		private const float Lifetime = 0.14166668f;
		private const string FlareFolder = "Splats/MuzzleFlare/";

		private readonly GameWorld _gameWorld;

		private bool _isVisible;
		private bool _hasEnd;

		private Vector2 _endPosition;

		private SpriteFrame _trailSprite;

		private readonly VertexPositionColorTexture[] _trailVertices = new VertexPositionColorTexture[4];

		private float _angle;

		private string[] _frames;

		private Vector2 _flareOrigin;

		private Color _color;

		private TimeSpan _creationTime;

		private float Age => (float)(this._gameWorld.TotalGameTime - this._creationTime).TotalSeconds;

		public bool IsActive => this._isVisible && this.Age < Lifetime;
		public Vector2 SimPosition { get; private set; }

		public bool IsAlwaysDrawn => true;

		public BulletTrail(GameWorld gameWorld)
		{
			this._gameWorld = gameWorld;
		}

		public void Initialise(Vector2 startPosition, Vector2 endPosition, float angle,
							   WeaponDetail weaponDetail, bool hasEnd)
		{
			// The first 1.25 simulation units in front of the start are left out. A shot shorter
			// than that gives an invisible trail that is inactive at once.
			float distance = Vector2.Distance(endPosition, startPosition) - 1.25f;
			if (distance <= 0)
			{
				this._isVisible = false;
				return;
			}

			this._isVisible = true;

			this._hasEnd = hasEnd;

			// Moving the start forward by the same 1.25 makes the quad span exactly the computed
			// distance.
			startPosition += MyMath.AngleToVector(angle, 1.25f);
			this.SimPosition = (startPosition + endPosition) / 2;
			this._trailSprite = ContentProvider.SpriteSheet["Misc/pixel"];
			// A one-pixel sprite is stretched to the weapon's trail width and the trail length,
			// centred on the midpoint and turned by the shot angle.
			SpriteRender.SetVertices(this._trailVertices, this._trailSprite, ConvertUnits.ToDisplayUnits(this.SimPosition),
									 origin: null, angle: angle, scale: new Vector2(weaponDetail.TrailWidth, ConvertUnits.ToDisplayUnits(distance)),
									 color: weaponDetail.TrailColor);
			// Two corners are transparent, so the colour fades across the quad from the other two
			// corners to these.
			this._trailVertices[2].Color = Color.Transparent;
			this._trailVertices[3].Color = Color.Transparent;

			if (this._hasEnd)
			{
				this._endPosition = ConvertUnits.ToDisplayUnits(endPosition);
				this._frames = weaponDetail.TrailWidth >= 4 ? BigFlareFrames : SmallFlareFrames;

				SpriteFrame sprite = ContentProvider.SpriteSheet[this._frames[0]];
				// The bottom-centre of the first frame serves as the origin for every flare frame.
				this._flareOrigin = new Vector2(sprite.Centre.X, sprite.Size.Y);
			}

			this._angle = angle;

			this._color = weaponDetail.TrailColor;

			this._creationTime = this._gameWorld.TotalGameTime;
		}

		public void Draw(SpriteBatch spriteBatch)
		{
			if (!this.IsActive)
				return;

			// Age counted in client ticks and rounded to the nearest whole tick.
			int frame = Convert.ToInt32(this.Age / ClientConstants.DeltaTime);

			// From tick three the opaque corners fade by a sixth per tick; for example, tick 6
			// gives alpha 0.5.
			if (frame >= 3)
			{
				float alpha = 1f - (frame - 3) * (1 / 6f);

				Color color = this._color * alpha;
				this._trailVertices[0].Color = color;
				this._trailVertices[1].Color = color;
			}

			spriteBatch.Draw(this._trailSprite.Texture, this._trailVertices, 0);

			if (!this._hasEnd)
				return;

			// The flare shows only while the tick indexes one of its frames, so it lasts three
			// ticks.
			if (frame >= this._frames.Length)
				return;

			// The flare is rotated half a turn from the shot angle.
			SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet[this._frames[frame]], this._endPosition,
							  origin: this._flareOrigin, rotation: this._angle + MathHelper.Pi,
							  color: this._color);
		}

		public void Deactivate()
		{
		}
	}
}
