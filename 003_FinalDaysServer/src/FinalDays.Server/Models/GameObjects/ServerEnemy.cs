/*
 * Server-side enemy that moves through an EnemyBehaviour, takes damage, shares its score among
 * attacking players, and drops power-ups on death. The constructor scales health and damage by the
 * given modifiers, varies speed randomly by up to 5%, and faces the target position or a random
 * angle. Each Update runs base logic, physics correction, behaviour and damage-over-time in that
 * order. Damage first tells the behaviour, then removes health and a matching share of the
 * remaining score, sends effects and credits the attacking player. Damaging players are remembered
 * across hits so that assists can be awarded on the kill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FinalDays.Common;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Server.Services.GameObjects;
using FinalDays.Server.Services.GameObjects.AuthorityManager;
using FinalDays.Server.Services.GameObjects.Behaviours;
using FinalDays.Server.Services.Missions;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Models.GameObjects
{
	internal class ServerEnemy : Npc, IManageableAuthority, ICorrectablePhysics, IDamageable, IFlammable
	{
		/// <summary>
		/// The largest fraction of base speed added or removed per enemy. With 0.05, a walking
		/// speed of 2 becomes anything from 1.9 to 2.1.
		/// </summary>
		private const float MaxSpeedVariation = 0.05f;

		private readonly GameServer _server;
		private readonly DropRateHandler _powerUpDropHandler;
		/// <summary>
		/// Players who have dealt damage since the last kill, used to hand out assists.
		/// </summary>
		private readonly HashSet<ServerPlayer> _damagedByPlayers = new HashSet<ServerPlayer>();

		public IAuthorityManager AuthorityManager { get; }
		public IPhysicsCorrector PhysicsCorrector { get; }
		public EnemyBehaviour Behaviour { get; }
		public DotApplier DotApplier { get; }

		public bool CanBurn => true;
		public float PowerUpDropChance { get; set; }
		/// <summary>
		/// Score not yet paid out. It shrinks in proportion to the health removed, so all the hits
		/// together pay out about the full NpcDetail.Score.
		/// </summary>
		public int RemainingScore { get; set; }

		public ServerEnemy(GameServer server, NpcType type, Vector2 position, Vector2? targetPosition, DropRateHandler powerUpDropHandler, float healthModifier, float damageModifier) : base(server.PhysicsWorld, position, 0, type)
		{
			Id = server.GameObjects.GetNextId();

			_server = server;
			_powerUpDropHandler = powerUpDropHandler;

			AuthorityManager = new AuthorityManager(this);
			PhysicsCorrector = new ServerPhysicsCorrector(this);
			DotApplier = new DotApplier(_server, this);

			// With no target the enemy faces a random angle; otherwise it faces along the vector
			// from its spawn point to the target.
			Body.Rotation = targetPosition == null ? MyRandom.Instance.NextAngle() : MyMath.VectorToAngle((Vector2)targetPosition - position);
			Body.OnCollision += OnCollision;

			Health = Convert.ToInt32(NpcDetail.Health * healthModifier);
			PowerUpDropChance = NpcDetail.DropChance;
			RemainingScore = NpcDetail.Score;

			// One random factor scales both walking and running speed, so their ratio matches
			// NpcDetail.
			var speedVariation = MyRandom.Instance.NextSingleInclusive(-MaxSpeedVariation, MaxSpeedVariation);
			Behaviour = new EnemyBehaviour(_server, this, targetPosition)
			{
				WalkingSpeed = NpcDetail.WalkingSpeed + speedVariation * NpcDetail.WalkingSpeed,
				RunningSpeed = NpcDetail.RunningSpeed + speedVariation * NpcDetail.RunningSpeed,
				RotationSpeed = NpcDetail.RotationSpeed,
				DamageDone = Convert.ToInt32(NpcDetail.Damage * damageModifier)
			};
		}

		public override void Update()
		{
			base.Update();

			PhysicsCorrector.ApplyCorrection();
			Behaviour.Update();
			DotApplier.Update();
		}

		private bool OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
		{
			// Only non-sensor fixtures on bodies whose user data is a GameObject reach the
			// behaviour. Returning true always lets the physics contact proceed.
			if (fixtureB.Body.UserData is GameObject collisionEntity && !fixtureB.IsSensor)
				Behaviour.OnCollision(collisionEntity);

			return true;
		}

		public void Damage(DamageDetail damageDetail)
		{
			if (!IsEnabled) return;

			Behaviour.OnDamage(damageDetail);

			// Damage is capped at the remaining health, and score is taken in the same proportion.
			// With 50 health, 100 remaining score and a 20-damage hit, 20 health and
			// Convert.ToInt32(0.4 * 100) = 40 score are removed.
			var subtractedHealth = Math.Min(Health, damageDetail.Damage);
			var subtractedScore = Convert.ToInt32(((float)subtractedHealth / Health) * RemainingScore);
			Health -= subtractedHealth;
			RemainingScore -= subtractedScore;

			var damagedByPlayer = damageDetail.DamagedBy as ServerPlayer;

			if (Health <= 0)
			{
				this.Kill();
				DropPowerUps();
			}
			else if (damageDetail.Type == DamageType.Shove)
			{
				_server.SendSound(SoundEffectType.Punch, this, damageDetail.DamagedBy);
			}
			else if (!damageDetail.IsFire)
			{
				var packet = new BloodSplatSubpacket(damageDetail.ContactPoint, damageDetail.ContactAngle, damageDetail.Damage);
				// The attacking player is passed only when WasClientEffectDisplayed is set. For a
				// non-player source the value is null either way.
				_server.SendSplat(packet, damageDetail.WasClientEffectDisplayed ? damagedByPlayer : null);
			}

			// Damage from a non-player source still lowers health and score, but it credits no one
			// and does not count as a player kill.
			if (damagedByPlayer == null) return;
			if (WasKilled) _server.StageManager.OnEnemyKilledByPlayer();
			// Score is credited on every player hit, lethal or not; kills and assists are counted
			// only on the killing hit.
			damagedByPlayer.AddKillPoints(subtractedScore, damageDetail, this, Behaviour);
			if (!_damagedByPlayers.Contains(damagedByPlayer)) _damagedByPlayers.Add(damagedByPlayer);
			if (!WasKilled) return;
			damagedByPlayer.IncrementKills(damageDetail);

			// Every other player who damaged this enemy gets an assist. The set is then cleared so
			// a later kill starts fresh.
			foreach (var player in _damagedByPlayers.Where(p => p != damagedByPlayer))
				player.Assists++;

			_damagedByPlayers.Clear();
		}

		private void DropPowerUps()
		{
			// The drop chance may exceed 1. Each pass rolls against the current value and then
			// lowers it by one, so a chance of 1.3 drops once for sure and a second time with
			// probability 0.3. Global chances are raised on the server first and lowered again for
			// each drop.
			var dropChance = NpcDetail.IsDropChanceGlobal ? _server.IncrementGlobalEnemyDropChance(PowerUpDropChance) : PowerUpDropChance;
			for (; dropChance > 0; dropChance--)
			{
				if (MyRandom.Instance.NextSingle() >= dropChance) continue;

				_server.SpawnPowerUp(_powerUpDropHandler.GetNextDrop(), Body.Position, NpcDetail.Radius);
				if (NpcDetail.IsDropChanceGlobal) _server.DecrementGlobalEnemyDropChance();
			}
		}

		public void Enrage()
		{
			// Enraging happens once: it lifts running speed by 0.75, turns damage 20 into 25, and
			// sets flags that let the enemy break walls and see every player.
			if (HasEnraged) return;

			Behaviour.CanDestroyWalls = true;
			Behaviour.CanSeeAllPlayers = true;
			Behaviour.RunningSpeed += 0.75f;
			Behaviour.DamageDone = Convert.ToInt32(Behaviour.DamageDone * 1.25f);
			_server.NotifyOfSound(SoundEffectType.ZombieSnarl, this);
			_server.GameObjects.NotifyOfEvent(this, ReliableObjectEventType.EnemyEnraged);
			HasEnraged = true;
		}

		public void Hurry()
		{
			Behaviour.IsHurrying = true;
		}

		public override void Dispose()
		{
			// Clears the damaging-player set and disposes the behaviour before the base disposal.
			_damagedByPlayers.Clear();
			Behaviour.Dispose();
			base.Dispose();
		}
	}
}
