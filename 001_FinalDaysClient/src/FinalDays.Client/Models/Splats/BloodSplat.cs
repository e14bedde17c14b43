/*
 * Blood decals that lie on the ground for a minute. A splash is a randomly rotated sprite. A
 * squirt is a sprite anchored at its bottom-centre and pointed along a hit direction. Both go
 * through the shared Initialise, which sets position, random scale, shade and the creation time
 * that Age is measured from. Draw grows and fades the splat in over its first eighth of a second.
 * It then caches the drawn quad and reuses it, changing only the vertex colours as it fades out
 * over the last fifteen seconds.
 */
using System;
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
	class BloodSplat : ISplat
	{
		private const float Lifetime = 60;
		private const float GrowthTime = 0.125f;
		private const float DeathTime = 15;

		private readonly GameWorld _gameWorld;

		private Vector2 _scale;
		private Vector2 _startScale;

		private SpriteFrame _sprite;
		private Vector2? _spriteOrigin;
		private Color _color;
		private Color _sourceColor;
		private float _rotation;

		/// <summary>
		/// Set once the quad's vertices have been copied into _vertices. From then on Draw submits
		/// that cached quad instead of calling SpriteRender again.
		/// </summary>
		private bool _hasVertices;

		private readonly VertexPositionColorTexture[] _vertices = new VertexPositionColorTexture[4];

		private TimeSpan _creationTime;

		private float Age => (float)(this._gameWorld.TotalGameTime - this._creationTime).TotalSeconds;
		public bool IsActive => this.Age < Lifetime;

		public Vector2 SimPosition { get; private set; }
		private Vector2 Position { get; set; }

		public bool IsAlwaysDrawn => false;

		/// <summary>
		/// Private, so instances come only from CreateSplash or CreateSquirt, and both initialise
		/// them.
		/// </summary>
		private BloodSplat(GameWorld gameWorld)
		{
			this._gameWorld = gameWorld;
		}

		private void Initialise(Vector2 position, float scale, float scaleVariation)
		{
			this.SimPosition = position;
			this.Position = ConvertUnits.ToDisplayUnits(position);

			this._scale = new Vector2(scale + MyRandom.Instance.NextSingleInclusive(scaleVariation),
											   scale + MyRandom.Instance.NextSingleInclusive(scaleVariation));
			this._startScale = this._scale * 0.5f;

			this.SetColor();

			this._creationTime = this._gameWorld.TotalGameTime;
			// Clearing the flag drops any quad cached by an earlier use of this instance, so a
			// re-initialised splat is laid out afresh.
			this._hasVertices = false;
		}

		private void SetColor()
		{
			this._sourceColor = GameOptions.BloodColor;
			this._color = this._sourceColor.GetShade(MyRandom.Instance.NextSingleInclusive(0.25f, 0.32f));
		}

		public static BloodSplat CreateSplash(GameWorld gameWorld, Vector2 position, float scale)
		{
			BloodSplat splat = new BloodSplat(gameWorld);
			splat.InitialiseSplash(position, scale);
			return splat;
		}

		public void InitialiseSplash(Vector2 position, float scale)
		{
			this.Initialise(position, scale, scale * 0.1f);

			this._sprite = ContentProvider.SpriteSheet[$"Splats/Blood/splash{MyRandom.Instance.NextInclusive(1, 5)}"];

			this._spriteOrigin = null;

			this._rotation = MyRandom.Instance.NextAngle();
		}

		public static BloodSplat CreateSquirt(GameWorld gameWorld, Vector2 position, float angle)
		{
			BloodSplat splat = new BloodSplat(gameWorld);
			splat.InitialiseSquirt(position, angle);
			return splat;
		}

		public void InitialiseSquirt(Vector2 position, float angle)
		{
			// Both offsets lie on the squirt's own axis: one backwards by a random amount in
			// [-0.125, 0.125], one forwards by NextSingleInclusive(0.25f). The start point
			// therefore slides only along the direction.
			position += MyMath.AngleToVector(angle + MathHelper.Pi, MyRandom.Instance.NextSingleInclusive(-0.125f, 0.125f))
						+ MyMath.AngleToVector(angle, MyRandom.Instance.NextSingleInclusive(0.25f));

			this.Initialise(position, 1, 0.25f);

			this._sprite = ContentProvider.SpriteSheet[$"Splats/Blood/squirt{MyRandom.Instance.NextInclusive(1, 5)}"];

			// The bottom-centre origin puts the base of the sprite on the hit point, with the
			// sprite turned by the squirt angle.
			this._spriteOrigin = new Vector2(this._sprite.Centre.X, this._sprite.Size.Y);

			this._rotation = angle;
		}

		public void Draw(SpriteBatch spriteBatch)
		{
			if (GameOptions.IsBloodDisabled)
				return;
			if (!this.IsActive)
				return;

			// When the blood colour option changes, a new shade is picked and any cached vertices
			// are repainted, so they do not keep the old colour.
			if (this._sourceColor != GameOptions.BloodColor)
			{
				this.SetColor();

				if (this._hasVertices)
				{
					for (int i = 0; i < this._vertices.Length; i++)
					{
						this._vertices[i].Color = this._color;
					}
				}
			}

			float age = this.Age;

			float alpha = 1;
			Vector2 scale = this._scale;

			bool isCacheable = true;

			// During growth, age 0.0625 gives factor 0.5, alpha 0.75 and a scale halfway between
			// the start and final scale. These frames are not cached because the quad changes on
			// every draw.
			if (age < GrowthTime)
			{
				float growthFactor = age / GrowthTime;

				alpha = 0.5f + 0.5f * growthFactor;
				scale = Vector2.Lerp(this._startScale, this._scale, growthFactor);

				isCacheable = false;
			}
			else if (age > Lifetime - DeathTime)
			{
				// Linear fade over the last fifteen seconds; for example, age 52.5 gives alpha
				// 0.5.
				alpha = (Lifetime - age) / DeathTime;
			}

			if (this._hasVertices)
			{
				if (alpha < 1)
				{
					Color color = this._color * alpha;

					for (int i = 0; i < 4; i++)
					{
						this._vertices[i].Color = color;
					}
				}

				spriteBatch.Draw(this._sprite.Texture, this._vertices, 0);
				return;
			}

			SpriteRender.Draw(spriteBatch, this._sprite, this.Position, this._spriteOrigin,
							  this._rotation, scale, this._color * alpha);

			if (isCacheable)
			{
				// Captures the quad that SpriteRender just built, so later draws skip rebuilding
				// it.
				SpriteRender.CopyLastDrawnVerticesInto(this._vertices);
				this._hasVertices = true;
			}
		}

		public void Deactivate()
		{
		}
	}
}
