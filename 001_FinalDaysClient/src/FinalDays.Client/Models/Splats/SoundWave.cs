/*
 * Visual cue for a sound: a pulsing ring at or near the source, plus a faint shadow disc whose
 * size grows with the source's distance from the player. Initialise takes timing, colour and scale
 * from the sound's detail or from defaults, and measures that distance once. Draw replays the ring
 * once per animation duration and moves it to the owner's body at each new repeat. Marker waves
 * compute Alpha but draw nothing, leaving Position, Color and Alpha for other code to read.
 */
using System;
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
	class SoundWave : ISplat
	{
		public const float FastAnimationDuration = 0.333f;
		public const float SlowAnimationDuration = 0.667f;

		private GameWorld _gameWorld;

		private Vector2 _simPosition;

		private Vector2 _position;
		private Vector2 _positionOffset;
		private GameObject _owner;

		private Color _color;
		private float _scale;

		private float _distance;
		private float _maxDistance;

		private float _radius;
		private bool _isAreaEffectVisible;

		private bool _isMarker;

		private TimeSpan _creationTime;
		private float _lifetime;
		private float _animationDuration;
		private int _animationFrame;

		public Vector2 Scale { get; private set; }

		private float Age => (float)(this._gameWorld.TotalGameTime - this._creationTime).TotalSeconds;

		/// <summary>
		/// Ends at the lifetime, or as soon as a tracked owner becomes disabled.
		/// </summary>
		public bool IsActive => this.Age < this._lifetime && (this._owner == null || this._owner.IsEnabled);

		public Vector2 SimPosition => this._simPosition;

		public Vector2 Position => this._position + this._positionOffset;

		public bool IsAlwaysDrawn => true;

		public Color Color => this._color;
		public float Alpha { get; private set; }

		public SoundWave(GameWorld gameWorld)
		{
			this._gameWorld = gameWorld;
		}

		public void Initialise(Vector2 simPosition, GameObject owner, SoundEffectDetail soundEffectDetail, float maxDistance, bool isMarker)
		{
			this._maxDistance = maxDistance;
			this._isMarker = isMarker;
			
			if (soundEffectDetail != null)
			{
				this._color = soundEffectDetail.Color;
				this._animationDuration = soundEffectDetail.VisualDuration;
				// The ring plays VisualRepeat times, one animation duration each.
				this._lifetime = this._animationDuration * soundEffectDetail.VisualRepeat;
				this._scale = soundEffectDetail.VisualScale;
			}
			else
			{
				this._color = Color.White;
				this._animationDuration = FastAnimationDuration;
				this._lifetime = this._animationDuration;
				this._scale = 1;
			}

			this._owner = owner;

			this.SetPositionAndScale(this._owner?.Body.Position ?? simPosition);

			this._animationFrame = 0;

			this._creationTime = this._gameWorld.TotalGameTime;
		}

		public void Draw(SpriteBatch spriteBatch)
		{
			// Cleared first, so Alpha reads zero whenever Draw returns early.
			this.Alpha = 0;

			float age = this.Age;

			if (!this.IsActive)
				return;

			if (this._owner != null)
			{
				if (!this._owner.IsEnabled)
					return;

				// Index of the current repeat. The wave jumps to the owner's position and re-rolls
				// its offset only when this index changes.
				int frame = (int)(age / this._animationDuration);
				if (frame != this._animationFrame)
				{
					// Update position if animation frame has changed
					this.UpdatePosition(this._owner.Body.Position);
					this._animationFrame = frame;
				}
			}

			// Non-marker waves at or beyond maxDistance are not drawn.
			if (!this._isMarker && this._distance >= this._maxDistance)
				return;

			float distanceInverseScale = 1 - Math.Min(this._distance / this._maxDistance, 1);

			float frameProgress = age % this._animationDuration / this._animationDuration;

			// Brighter when nearer, and fading within each repeat. At half of maxDistance and
			// halfway through a repeat, Alpha is (0.3 + 0.35) × 0.5 = 0.325.
			this.Alpha = (0.3f + 0.7f * distanceInverseScale) * (1 - frameProgress);

			if (this.Alpha < 1 / 255f || this._isMarker)
				return;

			// The ring grows from a quarter to full size within each repeat and is smaller for
			// distant sounds.
			float scale = this._scale * (0.5f + 0.5f * distanceInverseScale) * (frameProgress * 0.75f + 0.25f);

			string spriteName;
			// Small scales use a smaller texture drawn at four or two times its size; for example,
			// 0.2 uses the quarter texture at 0.8.
			if (scale <= 0.25f)
			{
				spriteName = "Splats/Sound/soundwave_quarter";
				scale *= 4;
			}
			else if (scale <= 0.5f)
			{
				spriteName = "Splats/Sound/soundwave_half";
				scale *= 2;
			}
			else
			{
				spriteName = "Splats/Sound/soundwave";
			}

			SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet[spriteName], this.Position,
							  scale: new Vector2(scale, scale), color: this._color * this.Alpha);

			if (this._isAreaEffectVisible)
			{
				SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Misc/shadow"], this.Position,
								  scale: this.Scale, color: this._color * (this.Alpha * 0.4f));
			}
		}

		private void SetPositionAndScale(Vector2 simPosition)
		{
			this.SetPosition(simPosition);

			// Distance and radius are set only here, so they keep their initial values while
			// UpdatePosition moves the wave.
			this._distance = Vector2.Distance(this._simPosition, this._gameWorld.Camera.PlayerSimPosition);
			float distanceScale = Math.Min(this._distance / this._maxDistance, 1);

			// The radius reaches 2.5 simulation units at maxDistance. For example, maxDistance 20
			// at distance 10 gives radius 1.25, so the shadow disc is drawn at 2.5 × _scale.
			this._radius = distanceScale * 2.5f;
			this.SetPositionOffset();

			if (this._radius < 0.5f)
			{
				this._isAreaEffectVisible = false;
				this.Scale = new Vector2(this._scale, this._scale);
				return;
			}

			this._isAreaEffectVisible = true;
			float scale = this._radius * 2 * this._scale;
			this.Scale = new Vector2(scale, scale);
		}

		private void UpdatePosition(Vector2 simPosition)
		{
			this.SetPosition(simPosition);
			this.SetPositionOffset();
		}

		private void SetPosition(Vector2 simPosition)
		{
			this._simPosition = simPosition;
			this._position = ConvertUnits.ToDisplayUnits(simPosition);
		}

		private void SetPositionOffset()
		{
			// At a radius of 0.5 or more, the ring is shifted by NextUnitVector scaled to radius −
			// 0.25; for example, by 1.0 at radius 1.25.
			this._positionOffset = this._radius < 0.5f
									   ? Vector2.Zero
									   : ConvertUnits.ToDisplayUnits(MyRandom.Instance.NextUnitVector() * (this._radius - 0.25f));
		}

		public void Deactivate()
		{
			this._owner = null;
		}
	}
}
