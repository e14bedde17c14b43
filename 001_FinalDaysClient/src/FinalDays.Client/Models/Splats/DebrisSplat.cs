/*
 * Pieces of broken material, tinted with a caller-supplied colour such as the brick, metal or pipe
 * presets. They fly off a point, slow to a stop and fade out by the end of a minute. Initialise
 * randomises size, rotation, speed and spin. Draw advances the motion by the game time passed
 * since the previous draw, applying drag so the result matches fixed 60-per-second steps.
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
	class DebrisSplat : ISplat
	{
		public static readonly Color BrickColor = new Color(108, 76, 43);
		public static readonly Color MetalColor = new Color(67, 76, 85);
		public static readonly Color PipeColor = new Color(103, 30, 28);

		private const float Lifetime = 60;
		private const float DeathTime = 15;

		private readonly GameWorld _gameWorld;

		private bool _isMoving;

		private Vector2 _velocity;
		private float _angularVelocity;

		private SpriteFrame _sprite;
		private TimeSpan _lastDrawTime;
		private Color _color;

		private TimeSpan _creationTime;

		public Vector2 SimPosition => ConvertUnits.ToSimUnits(this.Position);
		private Vector2 Position { get; set; }
		private Vector2 Scale { get; set; }
		private float Rotation { get; set; }

		private float Age => (float)(this._gameWorld.TotalGameTime - this._creationTime).TotalSeconds;
		public bool IsActive => this.Age < Lifetime;

		public bool IsAlwaysDrawn => false;

		public DebrisSplat(GameWorld gameWorld, string spriteName, Color color,
						   Vector2 position, float? angle = null)
		{
			this._gameWorld = gameWorld;
			this.Initialise(spriteName, color, position, angle);
		}

		public void Initialise(string spriteName, Color color,
							   Vector2 position, float? angle = null)
		{
			this._sprite = ContentProvider.SpriteSheet["Splats/Debris/" + spriteName];
			this._color = color;
			this.Position = ConvertUnits.ToDisplayUnits(position);

			// Each axis is scaled independently, between 0.5 and 1.
			this.Scale = new Vector2(MyRandom.Instance.NextSingleInclusive(0.5f, 1), MyRandom.Instance.NextSingleInclusive(0.5f, 1));

			// With an angle, the debris flies within 30 degrees of it. Without one, it gets any
			// rotation and a small random offset from the point.
			if (angle != null)
			{
				float angleOffset = MathHelper.ToRadians(30);

				this.Rotation = angle.Value + MyRandom.Instance.NextSingleInclusive(-angleOffset, angleOffset);
			}
			else
			{
				this.Rotation = MyRandom.Instance.NextAngle();
				this.Position += new Vector2(MyRandom.Instance.Next(-8, 8), MyRandom.Instance.Next(-8, 8));
			}

			this._isMoving = true;
			// Velocity is built from the rotation, so each piece starts moving in the direction it
			// faces, at 2.5 to 5 display units per tick.
			this._velocity = MyMath.AngleToVector(this.Rotation, MyRandom.Instance.NextSingleInclusive(2.5f, 5));
			this._angularVelocity = MyRandom.Instance.NextSingleInclusive(-1.5f, 1.5f);

			this._creationTime = this._gameWorld.TotalGameTime;
			this._lastDrawTime = this._creationTime;
		}

		public void Draw(SpriteBatch spriteBatch)
		{
			float age = this.Age;
			if (age >= Lifetime)
				return;

			if (this._isMoving)
			{
				float elapsedTime = (float)(this._gameWorld.TotalGameTime - this._lastDrawTime).TotalSeconds;
				elapsedTime /= ClientConstants.DeltaTime; // Target 60fps

				// For n elapsed ticks, drag = 0.9ⁿ and stepTime = 1 + 0.9 + … + 0.9ⁿ⁻¹, the
				// distance n damped steps would cover. For example, n = 2 gives drag 0.81 and
				// stepTime 1.9.
				float drag = MathF.Pow(0.9f, elapsedTime);

				float stepTime = (1 - drag) / (1 - 0.9f);

				this.Position += stepTime * this._velocity;
				this.Rotation += stepTime * this._angularVelocity;

				this._velocity *= drag;
				this._angularVelocity *= drag;

				this._lastDrawTime = this._gameWorld.TotalGameTime;

				// Below this speed the piece stops, and no further motion is applied.
				if (this._velocity.LengthSquared() < 0.001f * 0.001f)
				{
					this._isMoving = false;
				}
			}

			// Full opacity until the last fifteen seconds, then a linear fade to zero at Lifetime.
			float alpha = age > Lifetime - DeathTime ? (Lifetime - age) / DeathTime : 1;

			SpriteRender.Draw(spriteBatch, this._sprite, this.Position,
			                  rotation: this.Rotation, scale: this.Scale, color: this._color * alpha);
		}

		public void Deactivate()
		{
		}
	}
}
