/*
 * Server-side power-up pickup that is either spawned in place or thrown by a player, and counts
 * down a lifespan while the server is not paused. A thrown pickup flies with a narrowed collision
 * mask and ignores its thrower for one second. It lands once its speed falls below 4, after which
 * its mask widens and its speed is damped and capped. Touching a player who can take it hands it
 * over and removes it.
 */
using System;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Stats;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Models.GameObjects
{
	class ServerPowerUp : PowerUp
	{
		private readonly GameServer _server;
		/// <summary>
		/// A rough timestamp taken at construction, which Age measures from in seconds.
		/// </summary>
		private readonly long _creationTime;
		private readonly string _owner;

		private ServerPlayer _thrower;
		private ServerPlayer _ignorePlayer;
		private DateTime _ignorePlayerExpiry;

		public int Value { get; }

		public float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);

		private const float MinFlyingSpeed = 4;
		private const float MaxLandingSpeed = 2;

		public ServerPowerUp(GameServer server, Vector2 position, PowerUpType type, int lifespan = 60, string owner = null, int value = 0) : base(server.PhysicsWorld, position, type)
		{
			Id = server.GameObjects.GetNextId();

			_server = server;
			_owner = owner;

			// A lifespan of zero or less leaves RemainingLifespan as the base set it; Update
			// counts down only when it is non-null.
			if (lifespan > 0) RemainingLifespan = lifespan;
			Value = value;

			_creationTime = RoughTimerHelper.GetTimestamp();
		}

		public static ServerPowerUp CreateThrown(GameServer server, Vector2 position, PowerUpType type, ServerPlayer owner, Vector2 targetPosition, int ammoCount)
		{
			var powerUp = new ServerPowerUp(server, position, type, owner: owner.Name, value: ammoCount);
			powerUp.Throw(owner, targetPosition);
			return powerUp;
		}

		private void Throw(ServerPlayer owner, Vector2 targetPosition)
		{
			_thrower = owner;
			_ignorePlayer = owner;
			// The thrower cannot pick the item straight back up; Update clears this block after
			// one second.
			_ignorePlayerExpiry = DateTime.UtcNow.AddSeconds(1);

			// While flying, the pickup collides only with these two categories.
			Body.CollidesWith = Category.Cat4 | Category.Cat31;
			Body.ThrowTowards(targetPosition, MinFlyingSpeed);
			IsFlying = true;
		}

		public override void Update()
		{
			if (_ignorePlayer != null && DateTime.UtcNow >= _ignorePlayerExpiry)
				_ignorePlayer = null;

			// On landing the mask widens to everything except categories 3 and 4. Strong damping
			// plus a speed cap of 2 make the pickup settle quickly.
			if (IsFlying && Body.LinearVelocity.Length() < MinFlyingSpeed)
			{
				IsFlying = false;
				Body.CollidesWith = ~(Category.Cat3 | Category.Cat4);
				Body.LinearDamping = 5f;
				Body.LinearVelocity = Body.LinearVelocity.Truncated(MaxLandingSpeed);
			}

			if (RemainingLifespan != null && !IsRemoved)
			{
				// Each unpaused update takes one frame's time off the lifespan. At a framerate of
				// 60, a 60-second pickup lasts 3600 unpaused updates.
				if (!_server.IsPaused) RemainingLifespan -= (1f / GameServer.Framerate);
				if (RemainingLifespan <= 0) Remove();
			}

			base.Update();
		}

		protected override bool OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
		{
			if (fixtureB.Body.UserData is ServerPlayer player)
			{
				if (!IsRemoved && player != _ignorePlayer && player.IsEnabled && player.CanPickUpPowerUp(this))
				{
					player.PickUpPowerUp(this, _owner);

					// A thrown item picked up by a different player earns the thrower an
					// achievement.
					if (_thrower != null && player != _thrower)
						_thrower?.SetAchievement(AchievementType.SharingIsCaring);

					Remove();
				}

				// Contacts with players never collide physically, whether or not the pickup was
				// taken; other bodies collide normally.
				return false;
			}

			return true;
		}
	}
}
