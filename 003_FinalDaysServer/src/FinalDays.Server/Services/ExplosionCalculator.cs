/*
 * Resolves one explosion on the server: it finds the physics bodies within its radius and applies
 * knockback, damage, stun and fire to each. It then records what was killed for the player who set
 * it off and collapses pipes near the centre. Explode drives the sequence, and
 * PopulateAffectedBodies fills the shared _affectedBodies set through an AABB query whose callback
 * reads the current explosion from _explosionDetail. ApplyExplosion and ApplyFire then process
 * each body, with ApplyFire counting ignitions in _enemiesIgnited. Strength falls off with
 * distance through GetForceUnit.
 */
using System;
using System.Collections.Generic;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Models;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Models.MapTiles;
using FinalDays.Server.Services.Server;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services
{
    internal class ExplosionCalculator
    {
        private readonly GameServer _server;
        private readonly World _physicsWorld;
        /// <summary>
        /// Reused between explosions and cleared by each query. It is a set because the query
        /// callback can report the same body once per fixture.
        /// </summary>
        private readonly HashSet<Body> _affectedBodies = new HashSet<Body>();
        /// <summary>
        /// Cached once so every QueryAABB call passes the same delegate instead of converting the
        /// method group again.
        /// </summary>
        private readonly Func<Fixture, bool> _addBodyIfAffectedFunc;

        /// <summary>
        /// Non-null only while PopulateAffectedBodies runs its query; it carries the explosion into
        /// the callback.
        /// </summary>
        private ExplosionDetail _explosionDetail;
        /// <summary>
        /// Enemies set burning by incendiary damage during the current Explode call. It is reset
        /// before the loop and read afterwards for the HotShot stat and achievements.
        /// </summary>
        private int _enemiesIgnited;

        public ExplosionCalculator(GameServer server)
        {
            _server = server;
            _physicsWorld = server.PhysicsWorld;
            _addBodyIfAffectedFunc = AddBodyIfAffected;
        }

        public void Explode(ExplosionDetail explosionDetail)
        {
            Logger.Instance.Debug($"Calculating explosion (Type: {explosionDetail.DamageType})");

            ServerPlayer explodedBy = explosionDetail.ExplodedBy as ServerPlayer;
            // Captured before any damage is dealt, so it tells whether the player was alive when
            // the blast went off. A non-player or missing source counts as not alive.
            bool isPlayerAlive = explodedBy?.IsEnabled ?? false;

            PopulateAffectedBodies(explosionDetail);
            _enemiesIgnited = 0;

            // Stat tracking counters
            int enemyKillCount = 0;
            int tilesDestroyedCount = 0;
            bool playerKilled = false;

            foreach (Body body in _affectedBodies)
            {
                // Capture target state for tracking
                var unit = body.UserData as IPhysicsObject;
                // A body whose UserData is not an IPhysicsObject gets false here and is never
                // counted.
                bool wasUnitAlive = unit?.IsEnabled ?? false;

                ApplyExplosion(body, explosionDetail);

                // If unit was alive before and dead now, explosion killed it
                if (wasUnitAlive && !unit.IsEnabled)
                {
                    // The branches are exclusive and ordered: the exploding player's own death
                    // sets playerKilled, and only other units are counted as enemy kills or
                    // destroyed tiles.
                    if (explodedBy != null && unit == explodedBy)
                    {
                        playerKilled = true;
                    }
                    else if (unit is ServerEnemy)
                    {
                        enemyKillCount++;
                    }
                    else if (unit is DestructibleTile)
                    {
                        tilesDestroyedCount++;
                    }
                }
            }

            // Update stats if a player caused the explosion
            if (explodedBy != null)
            {
                // Exploding objects that are neither grenades nor barrels still reach the tile and
                // HotShot checks below.
                bool isGrenade = explosionDetail.ExplodingObject is Grenade;
                bool isBarrel = explosionDetail.ExplodingObject is Barrel;

                // Count enemies killed by the player's grenade
                if (isGrenade && enemyKillCount > 0)
                {
                    // For example, a grenade that kills 12 enemies updates both grenade stats by
                    // 12 and grants FireInTheHole but not BangForBuck. If the thrower was already
                    // dead, it also grants RevengeFromTheGrave.
                    explodedBy.UpdateStat(StatType.TotalKillsPipeBombs, enemyKillCount);
                    explodedBy.UpdateStat(StatType.MaxSinglePipeBombKills, enemyKillCount);
                }

                // Grenade detonation that killed at least 10 enemies
                if (isGrenade && enemyKillCount >= 10)
                {
                    explodedBy.SetAchievement(AchievementType.FireInTheHole);
                }

                // Grenade detonation that killed at least 20 enemies
                if (isGrenade && enemyKillCount >= 20)
                {
                    explodedBy.SetAchievement(AchievementType.BangForBuck);
                }

                // Grenade killed enemies after the player had already died
                if (isGrenade && !isPlayerAlive && enemyKillCount > 0)
                {
                    explodedBy.SetAchievement(AchievementType.RevengeFromTheGrave);
                }

                // Player killed themself while also killing enemies
                if (isPlayerAlive && playerKilled && enemyKillCount > 0)
                {
                    // Requires the player to be alive at detonation and killed by this same blast,
                    // plus at least one enemy kill.
                    explodedBy.SetAchievement(AchievementType.ImTakingYouWithMe);
                }

                // Count enemies killed by a barrel the player set off
                if (isBarrel && enemyKillCount > 0)
                {
                    // For example, a barrel that kills 6 enemies updates both barrel stats by 6
                    // and grants ThinkingOutsideTheBarrel and BarrelOFun, but not BarrelOfDoom.
                    explodedBy.UpdateStat(StatType.TotalKillsBarrels, enemyKillCount);
                    explodedBy.UpdateStat(StatType.MaxSingleBarrelKills, enemyKillCount);
                }

                // Barrel explosion that killed at least 1 enemy
                if (isBarrel && enemyKillCount > 0)
                {
                    explodedBy.SetAchievement(AchievementType.ThinkingOutsideTheBarrel);
                }

                // Barrel explosion that killed at least 5 enemies
                if (isBarrel && enemyKillCount >= 5)
                {
                    explodedBy.SetAchievement(AchievementType.BarrelOFun);
                }

                // Barrel explosion that killed at least 10 enemies
                if (isBarrel && enemyKillCount >= 10)
                {
                    explodedBy.SetAchievement(AchievementType.BarrelOfDoom);
                }

                // Achievement: destroyed a tile with explosive
                if (tilesDestroyedCount > 0)
                {
                    // Granted for any destroyed tile, whatever the exploding object was.
                    explodedBy.SetAchievement(AchievementType.Remodelling);
                }

                // If a flamethrower was used
                if (explosionDetail.AssociatedWeapon == WeaponType.HotShot && _enemiesIgnited > 0)
                {
                    // _enemiesIgnited counts every enemy given a burn in ApplyFire, including ones
                    // the same blast killed. So 12 ignitions record 12 and grant Toasty but not
                    // BarbecuePit.
                    explodedBy.UpdateStat(StatType.MaxSingleHotShotIgnitions, _enemiesIgnited);
                }

                // Achievement: Ignited at least 10 enemies with flamethrower
                if (explosionDetail.AssociatedWeapon == WeaponType.HotShot && _enemiesIgnited >= 10)
                {
                    explodedBy.SetAchievement(AchievementType.Toasty);
                }

                // Achievement: Ignited at least 20 enemies with flamethrower
                if (explosionDetail.AssociatedWeapon == WeaponType.HotShot && _enemiesIgnited >= 20)
                {
                    explodedBy.SetAchievement(AchievementType.BarbecuePit);
                }
            }

            // Destroy hanging pipes
            DestroyPipes(explosionDetail);

            Logger.Instance.Debug("Explosion complete");
        }

        private void PopulateAffectedBodies(ExplosionDetail explosionDetail)
        {
            // A square with sides twice MaxRadius, centred on the explosion. It only narrows the
            // search; IsBodyAffected trims the corners with a circle test.
            var aabb = new AABB(
                explosionDetail.Position - new Vector2(explosionDetail.MaxRadius),
                explosionDetail.Position + new Vector2(explosionDetail.MaxRadius));

            _affectedBodies.Clear();

            _explosionDetail = explosionDetail; // Setting parameter through instance variable so it doesn't need to be a closure

            // The callback returns true for every fixture, so the query never stops early.
            _physicsWorld.QueryAABB(_addBodyIfAffectedFunc, ref aabb);

            // Cleared so nothing outside the query reads a stale explosion.
            _explosionDetail = null;
        }

        private bool AddBodyIfAffected(Fixture fixture)
        {
            Body body = fixture.Body;

            if (IsBodyAffected(body))
            {
                if (!_affectedBodies.Contains(body)) // Needed since the method may be run multiple times affecting the same body
                    _affectedBodies.Add(body);
            }

            return true;
        }

        private bool IsBodyAffected(Body body)
        {
            // The exploding object's own body is left out, so it is not caught in its own blast.
            if (!body.Enabled || body == _explosionDetail.ExplodingObject?.Body)
                return false;

            // Incendiary blasts only reach IFlammable objects.
            if (_explosionDetail.DamageType == DamageType.Incendiary && !(body.UserData is IFlammable))
                return false;

            // Compares squared distances between body origins, avoiding a square root. With
            // MaxRadiusSquared 9, an offset of (2.5, 2.5) lies inside the box, but its squared
            // distance of 12.5 excludes it.
            return Vector2.DistanceSquared(body.Position, _explosionDetail.Position) <= _explosionDetail.MaxRadiusSquared;
        }

        private void ApplyExplosion(Body body, ExplosionDetail explosionDetail)
        {
            // Checked again here because the body set was gathered before any damage was dealt in
            // the loop.
            var physicsObject = body.UserData as IPhysicsObject;

            // Skip if it the object was destroyed or was the one that exploded
            if (physicsObject == null || !physicsObject.IsEnabled)
                return;

            if (physicsObject == explosionDetail.ExplodingObject)
                return;

            // Skip if it the object is the power-up - they do stuff funny when they are moved when picking up
            if (physicsObject is PowerUp)
                return;

            // Work out the force unit
            Vector2 distanceVector = body.Position - explosionDetail.Position;
            float distance        = distanceVector.Length();
            float forceUnit       = GetForceUnit(distance, explosionDetail);

            // Apply knockback
            Vector2 appliedForce = distanceVector.Resized(explosionDetail.MaxForce * forceUnit);
            // The force is distanceVector resized to MaxForce × forceUnit, pointing away from the
            // centre. It is applied before the damage checks, so non-damageable objects and other
            // players are still pushed.
            physicsObject.ApplyKnockback(appliedForce);

            // Apply damage
            if (!(physicsObject is IDamageable damageable))
                return;

            // Check to make sure players don't deal damage to other players
            if (explosionDetail.ExplodedBy is Player && physicsObject is Player && physicsObject != explosionDetail.ExplodedBy)
                return;

            // Damage and stun scale by the same falloff. Convert.ToInt32 rounds ties to even, so
            // forceUnit 0.25 with MaxDamage 50 gives 12, not 13. ContactAngle points from the
            // centre toward the body.
            var damageDetail = new DamageDetail(explosionDetail.DamageType, Convert.ToInt32(forceUnit * explosionDetail.MaxDamage))
            {
                AssociatedWeapon = explosionDetail.AssociatedWeapon,
                StunLength = forceUnit * explosionDetail.MaxStunLength,
                DamagedBy = explosionDetail.ExplodedBy,
                ContactPoint = body.Position,
                ContactAngle = MyMath.VectorToAngle(distanceVector)
            };

            damageable.Damage(damageDetail);

            // Fire follows damage without checking whether the object survived it.
            ApplyFire(explosionDetail, forceUnit, physicsObject);
        }

        private void ApplyFire(ExplosionDetail explosionDetail, float forceUnit, IPhysicsObject physicsObject)
        {
            if (!(physicsObject is IFlammable flammableObject))
                return;

            // Burn length scales with forceUnit: incendiary on an enemy lasts its hit count plus
            // 0.5 seconds, incendiary on other flammables 1.5 to 3.5 seconds, and other blasts 1
            // to 2 seconds.
            float seconds;
            if (explosionDetail.DamageType == DamageType.Incendiary)
            {
                // Set the burning length
                var serverEnemy = physicsObject as ServerEnemy;
                if (serverEnemy != null)
                {
                    // For example, forceUnit 0.25 gives round(1.25) + 1 = 2 hits and 2.5 seconds
                    // of flames.
                    int dotHits = Convert.ToInt32(forceUnit * 5) + 1; // Result should between 1 and 6
                    serverEnemy.DotApplier.Initialise(20, dotHits, explosionDetail.ExplodedBy, explosionDetail.AssociatedWeapon);

                    seconds = (dotHits + 0.5f);

                    // Counted even when the enemy's CanBurn is false, since this runs before that
                    // check.
                    _enemiesIgnited++;
                }
                else
                {
                    seconds = 1.5f + (forceUnit * 2);
                }
            }
            else
            {
                seconds = 1f + (forceUnit * 1);
            }

            // Visually set the flames
            if (flammableObject.CanBurn)
            {
                // Sent to every client, since no exemptee is given. Flammable objects that are not
                // GameObjects get no flames shown.
                var gameObject = physicsObject as GameObject;
                if (gameObject != null)
                    _server.SendSplat(new FireSplatSubpacket(gameObject, seconds), exemptee: null);
            }
        }

        private float GetForceUnit(float distance, ExplosionDetail explosionDetail)
        {
            // The distance's linear position between MinRadius and MaxRadius is clamped, inverted
            // and squared, so anything within MinRadius gets 1 and anything at or past MaxRadius
            // gets 0. For example, MinRadius 1, MaxRadius 3 and distance 2 give 0.5, then 0.5,
            // then 0.25. MaxRadius must be greater than MinRadius.
            float unit = (distance - explosionDetail.MinRadius) / (explosionDetail.MaxRadius - explosionDetail.MinRadius);

            unit = 1 - MathHelper.Clamp(unit, 0f, 1f);

            return MathF.Pow(unit, 2);
        }

        private void DestroyPipes(ExplosionDetail explosionDetail)
        {
            // Incendiary blasts leave pipes intact.
            if (explosionDetail.DamageType == DamageType.Incendiary)
                return;

            // The centre is shifted by half a unit and the radius shrunk by half a unit, then both
            // are truncated to integers to give a square of cells. For example, Position (10.2,
            // 4.7) with MinRadius 2 gives centre (10.7, 5.2) and radius 1.5, so x runs 9 to 12 and
            // y 3 to 6.
            Vector2 centeredPosition = explosionDetail.Position + new Vector2(0.5f, 0.5f);
            // A MinRadius below 0.5 clamps the radius to 0, so only the cell holding the shifted
            // centre is tried.
            float radius = Math.Max(explosionDetail.MinRadius - 0.5f, 0);

            int top = (int)(centeredPosition.Y - radius);
            int bottom = (int)(centeredPosition.Y + radius);
            int left = (int)(centeredPosition.X - radius);
            int right = (int)(centeredPosition.X + radius);

            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    _server.MapManager.CollapsePipe(x, y); // CollapsePipe works out if the tile is in bounds
                }
            }
        }
    }
}
