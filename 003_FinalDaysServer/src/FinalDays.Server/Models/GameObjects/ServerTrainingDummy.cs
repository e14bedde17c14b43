/*
 * Server-side training dummy that players can drag, burn and hit. It breaks after 100 hit points
 * of damage and gives the same sounds and splats as a box. Unlike a box it does not scale shoves
 * and drops nothing. Every hit from a player is reported with zero kill points.
 */
using FinalDays.Common;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Server.Services.GameObjects.AuthorityManager;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Models.GameObjects
{
	internal class ServerTrainingDummy : TrainingDummy, IManageableAuthority, ICorrectablePhysics, IDamageable, IDraggable, IFlammable
	{
		private readonly GameServer _server;

		/// <summary>
		/// A private pool kept apart from the base Health; it starts at 100.
		/// </summary>
		private int HitPoints { get; set; } = 100;

		public ServerPlayer Dragger { get; set; }
		public IAuthorityManager AuthorityManager { get; }
		public IPhysicsCorrector PhysicsCorrector { get; }
		public bool CanBurn => true;

		public ServerTrainingDummy(GameServer server, Vector2 position, float rotation) : base(server.PhysicsWorld, position, rotation)
		{
			_server = server;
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
			// Once HitPoints reaches zero, later hits return at once, so the kill runs a single
			// time.
			if (!IsEnabled || HitPoints <= 0) return;

			HitPoints -= damageDetail.Damage;

			if (HitPoints <= 0)
			{
				this.Kill();

				if (!damageDetail.IsExplosion)
					_server.NotifyOfSound(SoundEffectType.BoxSmash, Body.Position, damageDetail.DamagedBy);
			}
			else
			{
				if (!damageDetail.IsExplosion)
					_server.NotifyOfSound(SoundEffectType.BoxHit, Body.Position, damageDetail.DamagedBy);

				_server.SendSplat(new AngledSplatSubpacket(SplatType.BloodAlt, damageDetail.ContactPoint, damageDetail.ContactAngle));
			}

			// Zero points are credited, but the hit is still passed to the player along with its
			// DamageDetail.
			if (damageDetail.DamagedBy is ServerPlayer damagedByPlayer)
				damagedByPlayer.AddKillPoints(0, damageDetail, this);
		}

		public override void Dispose()
		{
			// Ends any active drag before the base disposal runs.
			Dragger?.EndDrag();
			base.Dispose();
		}
	}
}
