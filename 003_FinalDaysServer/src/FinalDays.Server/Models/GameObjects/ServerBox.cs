/*
 * Server-side breakable box that takes damage, breaks, and may drop a power-up. Construction takes
 * an id from the server's object registry and attaches authority and physics-correction helpers.
 * Each Update runs the base logic first and the correction second. Damage lowers health and then
 * either kills the box, playing a smash sound and spawning any drop, or plays a hit sound and
 * sends a splat.
 */
using System.Collections.Generic;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Server.Services.GameObjects.AuthorityManager;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Models.GameObjects
{
	internal class ServerBox : Box, IManageableAuthority, ICorrectablePhysics, IDamageable, IDraggable, IFlammable
	{
		private readonly GameServer _server;
		private readonly Dictionary<PowerUpType, float> _powerUpDropRates;

		/// <summary>
		/// A box carries a power-up only when drop rates were passed to the constructor, and those
		/// rates pick the drop type when it breaks.
		/// </summary>
		public bool HasPowerup => _powerUpDropRates != null;
		public bool CanBurn => true;
		public ServerPlayer Dragger { get; set; }
		public IAuthorityManager AuthorityManager { get; }
		public IPhysicsCorrector PhysicsCorrector { get; }

		public ServerBox(GameServer server, Vector2 position, float rotation, BoxType boxType = BoxType.Standard, Dictionary<PowerUpType, float> powerUpDropRates = null) : base(server.PhysicsWorld, position, rotation, boxType)
		{
			_server = server;
			_powerUpDropRates = powerUpDropRates;
			Id = server.GameObjects.GetNextId();

			AuthorityManager = new AuthorityManager(this);
			PhysicsCorrector = new ServerPhysicsCorrector(this);
		}

		public override void Update()
		{
			base.Update();
			PhysicsCorrector.ApplyCorrection();
		}

		public void Damage(DamageDetail damageDetail)
		{
			if (!IsEnabled) return;

			// Shoves are scaled by 3.4 and truncated, so a 10-point shove deals 34. The scaled
			// value is written back into the caller's DamageDetail.
			if (damageDetail.Type == DamageType.Shove)
				damageDetail.Damage = (int)(damageDetail.Damage * 3.4);

			// Health is not clamped, so it can go below zero.
			Health -= damageDetail.Damage;

			if (Health <= 0)
			{
				this.Kill();

				// Explosion damage skips both the smash and the hit sound.
				if (!damageDetail.IsExplosion)
					_server.NotifyOfSound(SoundEffectType.BoxSmash, Body.Position, damageDetail.DamagedBy);

				if (HasPowerup)
				{
					_server.SpawnPowerUp(PowerUpDetails.GetRandomDropType(_powerUpDropRates), Body.Position);
					return;
				}
			}
			else
			{
				if (!damageDetail.IsExplosion)
					_server.NotifyOfSound(SoundEffectType.BoxHit, Body.Position, damageDetail.DamagedBy);

				_server.SendSplat(new AngledSplatSubpacket(SplatType.BloodAlt, damageDetail.ContactPoint, damageDetail.ContactAngle));
			}
		}

		public override void Dispose()
		{
			// Ends any active drag before the base disposal runs.
			Dragger?.EndDrag();
			base.Dispose();
		}
	}
}
