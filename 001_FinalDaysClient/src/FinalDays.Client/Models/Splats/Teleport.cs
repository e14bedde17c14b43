/*
 * Teleport effect drawn on an owner object for two seconds, stepping through a fixed sequence of
 * sprite frames at one random rotation. It times itself with RoughTimerHelper timestamps rather
 * than the game world clock. Each draw reads the owner's current body position.
 */
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
	public class Teleport : ISplat
	{
		/// <summary>
		/// 31 entries in which each new frame alternates with the one before it.
		/// </summary>
		private static readonly string[] Frames = {
													  "00", "01", "00", "01",
													  "02", "01", "02",
													  "03", "02", "03",
													  "04", "03", "04",
													  "05", "04", "05",
													  "06", "05", "06",
													  "07", "06", "07",
													  "08", "07", "08",
													  "09", "08", "09",
													  "10", "09", "10",
												  };
		private static readonly int FrameCount = Frames.Length;
		/// <summary>
		/// Each of the 31 entries lasts 2/31 seconds, so TotalDuration comes to two seconds.
		/// </summary>
		private static readonly float FrameDuration = 2f / FrameCount;
		private static readonly float TotalDuration = FrameCount * FrameDuration;

		private GameObject _owner;
		private long _startTime;

		private float _rotation;

		private double ElapsedTime => RoughTimerHelper.GetSecondsElapsedSince(this._startTime);

		public bool IsActive => this.ElapsedTime < TotalDuration;
		public Vector2 SimPosition => this._owner.Body.Position;
		private Vector2 Position => ConvertUnits.ToDisplayUnits(this._owner.Body.Position);

		public bool IsAlwaysDrawn => false;

		public Teleport(GameObject owner)
		{
			this.Initialise(owner);
		}

		public void Initialise(GameObject owner)
		{
			this._startTime = RoughTimerHelper.GetTimestamp();
			this._rotation = MyRandom.Instance.NextAngle();
			this._owner = owner;
		}

		public void Draw(SpriteBatch spriteBatch)
		{
			// For example, one second elapsed gives index 15, which shows "05".
			int frame = (int)(this.ElapsedTime / FrameDuration);
			if (frame >= FrameCount)
				return;

			SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Splats/Teleport/" + Frames[frame]],
			                  this.Position, rotation: this._rotation);
		}

		public void Deactivate()
		{
			// Releases the reference to the owner.
			this._owner = null;
		}
	}
}
