/*
 * Floating bonus text that drifts away from an owner object or a fixed point while growing and
 * fading out. A static table maps each BonusSplatTypes value to a BonusDetail holding text,
 * colour, size and lifetime. Callers fetch a detail through GetBonusDetail and pass it to one of
 * the Initialise overloads. Draw recomputes everything from the age on the game clock and follows
 * the owner's body while the owner is enabled.
 */
using System;
using System.Collections.Generic;
using FarseerPhysics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
	class BonusSplat : ISplat
	{
		private static readonly SpriteFont Font = ContentProvider.SmallFontWithOutline;

		/// <summary>
		/// Each label ends with its bonus formatted by "0%", which multiplies the number by 100 and
		/// adds a percent sign; for example, 0.25f becomes 25%.
		/// </summary>
		private static readonly Dictionary<BonusSplatTypes, BonusDetail> BonusStrategy = new Dictionary<BonusSplatTypes, BonusDetail>
		{
			{ BonusSplatTypes.CrackShot, new BonusDetail("CRACK SHOT! +" + 0.25f.ToString("0%"), new Color(255, 64, 64), 1.5f, 1.25f) },
			{ BonusSplatTypes.GoodShot, new BonusDetail("GOOD SHOT +" + 0.1f.ToString("0%"), Color.Orange, 1.25f, 1f) },
			{ BonusSplatTypes.Stealth, new BonusDetail("STEALTH +" + 0.25f.ToString("0%"), new Color(48, 144, 48), 1.25f, 1f) },
			{ BonusSplatTypes.Assist, new BonusDetail("ASSIST +" + 0.3f.ToString("0%"), new Color(48, 144, 48), 1.25f, 1f) },

			{ BonusSplatTypes.Boom, new BonusDetail("BOOM! +" + 0.1f.ToString("0%"), new Color(255, 255, 0), 1.25f, 1.25f) },
			{ BonusSplatTypes.LongShot, new BonusDetail("LONG SHOT +" + 0.15f.ToString("0%"), new Color(255, 112, 32), 1.25f, 1f) },
			{ BonusSplatTypes.Toasty, new BonusDetail("TOASTY! +" + 0.1f.ToString("0%"), new Color(255, 255, 0), 1.25f, 1.25f) },
		};

		private readonly GameWorld _gameWorld;

		private GameObject _owner;
		private BonusDetail _detail;

		private Vector2 _origin;
		private Vector2 _movement;
		private TimeSpan _creationTime;

		private Vector2 _position;

		private float Age => (float)(this._gameWorld.TotalGameTime - this._creationTime).TotalSeconds;

		public bool IsActive => this.Age < this._detail.Lifetime;

		public Vector2 SimPosition { get; private set; }

		public bool IsAlwaysDrawn => true;

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for any type not in the table.
		/// </summary>
		public static BonusDetail GetBonusDetail(BonusSplatTypes type) => BonusStrategy[type];

		public BonusSplat(GameWorld gameWorld)
		{
			this._gameWorld = gameWorld;
		}

		public void Initialise(GameObject owner, float angle, BonusDetail detail)
		{
			this._owner = owner;
			this.InternalInitialise(this._owner.Body.Position, angle, detail);
		}

		public void Initialise(Vector2 position, float angle, BonusDetail detail)
		{
			this._owner = null;
			this.InternalInitialise(position, angle, detail);
		}

		private void InternalInitialise(Vector2 position, float angle, BonusDetail detail)
		{
			this.SetPosition(position);

			this._detail = detail;

			// Half the measured text size, used as the origin so the text is drawn centred on its
			// position.
			this._origin = Font.MeasureString(this._detail.Text) / 2;

			// Drift direction: the angle's direction vector converted to display units.
			this._movement = ConvertUnits.ToDisplayUnits(MyMath.AngleToVector(angle));

			this._creationTime = this._gameWorld.TotalGameTime;
		}

		private void SetPosition(Vector2 position)
		{
			this.SimPosition = position;
			this._position = ConvertUnits.ToDisplayUnits(position);
		}

		public void Draw(SpriteBatch spriteBatch)
		{
			float age = this.Age;
			if (age >= this._detail.Lifetime)
				return;

			// The text tracks the owner only while it is enabled; otherwise it stays at the last
			// position it was set to.
			if (this._owner?.IsEnabled == true)
			{
				this.SetPosition(this._owner.Body.Position);
			}

			// With p = age / lifetime, alpha = 1 − p², and an eased progress of 1 − (1 − p)²
			// drives both size and drift. At p = 0.5, alpha and eased progress are both 0.75, and
			// the text sits 1.4375 drift vectors from its anchor.
			float progress = age / this._detail.Lifetime;
			float alpha = 1 - MathF.Pow(progress, 2);
			progress = 1 - MathF.Pow(1 - progress, 2);

			float scale = progress * this._detail.Size;

			Vector2 position = this._position + this._movement * (0.5f + progress * 1.25f);
			spriteBatch.DrawString(Font, this._detail.Text, position, this._detail.Color * alpha, 0, this._origin, scale, SpriteEffects.None, 0);
		}

		public void Deactivate()
		{
			// Dropping the owner stops the splat from tracking that object.
			this._owner = null;
		}
	}
}
