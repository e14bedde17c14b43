/*
 * Builds the splat types below for the client world, reusing recycled instances where it can. Each
 * Create method asks the base pool for a pooled instance of the concrete type. If none comes back
 * it constructs a new one; otherwise it re-runs that type's Initialise with the new arguments, so
 * the caller receives a ready-to-draw object either way. Types that need the world are given the
 * GameWorld passed to the constructor. Methods ending in In append several splats to a
 * caller-supplied list instead of returning one, and recycled items are deactivated before the
 * base pool stores them.
 */
using FarseerPhysics;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services;
namespace FinalDays.Client.Models.Splats
{
    internal class SplatPool : DerivedObjectPool<ISplat>
    {
        /// <summary>
        /// Passed to splats that work with the map, for example StaticSplat gibs, which add a floor
        /// blood splat of their own.
        /// </summary>
        private readonly GameWorld _gameWorld;
        
        public SplatPool(GameWorld gameWorld)
            : base()
        {
            _gameWorld = gameWorld;
        }

        public void CreateBloodParticleExplosionEffectIn(List<ISplat> destination, Vector2 position, float scale)
        {
            // Scale 1 gives 75 particles and scale 2 gives 150. The cast truncates, so a scale
            // below 1/75 produces none.
            var particleCount = (int)(75 * scale);

            for (var i = 0; i < particleCount; i++)
            {
                var movementAngle = MyRandom.Instance.NextAngle();

                // Each particle starts up to half the scale away from the centre along its own
                // random angle. It then moves further out along that same angle, with a maximum
                // travel of 1.25 times the scale.
                destination.Add(CreateBloodParticle(position + MyMath.AngleToVector(movementAngle, MyRandom.Instance.NextSingle(scale / 2)), movementAngle, scale * 1.25f));
            }
        }

        public void CreateBloodParticleSprayEffectIn(List<ISplat> destination, Vector2 position, float angle, int count)
        {
            // A stationary full-size drop is placed at the impact point, followed by count moving
            // drops within 30 degrees either side of the angle.
            destination.Add(CreateBloodParticle(position));

            var maxSpread = MathHelper.ToRadians(30f);

            for (var i = 0; i < count; i++)
            {
                destination.Add(CreateBloodParticle(position, angle + MyRandom.Instance.NextSingleInclusive(-maxSpread, maxSpread)));
            }
        }

        private BloodParticle CreateBloodParticle(Vector2 position, float? movementAngle = null, float maxMovement = 2f)
        {
            // When the pool yields nothing, the constructor does the setup; otherwise the reused
            // particle is re-initialised with the same arguments.
            var result = GetPooled<BloodParticle>();
            
            if (result is null)
                return new BloodParticle(position, movementAngle, maxMovement);
            
            result.Initialise(position, movementAngle, maxMovement);
            return result;
        }

        public void CreateBloodSquirtsIn(List<ISplat> destination, Vector2 position, float angle, int count)
        {
            // Unlike the spray, no stationary centre drop is added here. Each squirt gets its own
            // angle within 30 degrees of the given one.
            var maxSpread = MathHelper.ToRadians(30f);

            for (var i = 0; i < count; i++)
            {
                destination.Add(CreateBloodSquirt(position, angle + MyRandom.Instance.NextSingleInclusive(-maxSpread, maxSpread)));
            }
        }

        public BloodSplat CreateBloodSplash(Vector2 position, float scale)
        {
            var result = GetPooled<BloodSplat>();

            if (result is null)
                return BloodSplat.CreateSplash(_gameWorld, position, scale);

            result.InitialiseSplash(position, scale);
            return result;
        }

        private BloodSplat CreateBloodSquirt(Vector2 position, float angle)
        {
            var result = GetPooled<BloodSplat>();

            if (result is null)
                return BloodSplat.CreateSquirt(_gameWorld, position, angle);

            result.InitialiseSquirt(position, angle);
            return result;
        }

        private BonusSplat CreateBonusSplat()
        {
            // Shared by both public overloads, which differ only in how they initialise the
            // instance.
            return GetPooled<BonusSplat>() ?? new BonusSplat(_gameWorld);
        }

        public BonusSplat CreateBonusSplat(Vector2 position, float angle, BonusSplatTypes type)
        {
            var result = CreateBonusSplat();
            // The enum is turned into its detail here, so callers pass only the type.
            result.Initialise(position, angle, BonusSplat.GetBonusDetail(type));
            return result;
        }

        public BonusSplat CreateBonusSplat(GameObject owner, float angle, BonusDetail detail)
        {
            var result = CreateBonusSplat();
            result.Initialise(owner, angle, detail);
            return result;
        }

        public BulletTrail CreateBulletTrail(Vector2 startPosition, Vector2 endPosition, float angle, WeaponDetail weaponDetail, bool hasEnd)
        {
            // Start and end positions, angle, weapon detail and hasEnd are forwarded unchanged to
            // the trail's Initialise.
            var result = GetPooled<BulletTrail>() ?? new BulletTrail(_gameWorld);
            result.Initialise(startPosition, endPosition, angle, weaponDetail, hasEnd);
            return result;
        }

        public DebrisSplat CreateWoodDebris(Vector2 position, float? angle = null)
        {
            // Wood debris uses a light shade of white, from 0.7 to 1, and a randomly numbered
            // wooddebris sprite. The metal, brick and pipe variants below shade their base colour
            // between 0.5 and 1.
            return CreateDebrisSplat("wooddebris" + MyRandom.Instance.NextInclusive(1, 2), Color.White.GetShade(MyRandom.Instance.NextSingleInclusive(0.7f, 1f)), position, angle);
        }
        
        public DebrisSplat CreateMetalDebris(Vector2 position)
        {
            return CreateDebrisSplat("debris" + MyRandom.Instance.NextInclusive(1, 2), DebrisSplat.MetalColor.GetShade(MyRandom.Instance.NextSingleInclusive(0.5f, 1f)), position);
        }
        
        public DebrisSplat CreateBrickDebris(Vector2 position)
        {
            return CreateDebrisSplat("debris" + MyRandom.Instance.NextInclusive(1, 2), DebrisSplat.BrickColor.GetShade(MyRandom.Instance.NextSingleInclusive(0.5f, 1f)), position);
        }
        
        public DebrisSplat CreatePipeDebris(Vector2 position)
        {
            return CreateDebrisSplat("debris" + MyRandom.Instance.NextInclusive(1, 2), DebrisSplat.PipeColor.GetShade(MyRandom.Instance.NextSingleInclusive(0.5f, 1f)), position);
        }

        private DebrisSplat CreateDebrisSplat(string spriteName, Color color, Vector2 position, float? angle = null)
        {
            var result = GetPooled<DebrisSplat>();
            
            if (result is null)
                return new DebrisSplat(_gameWorld, spriteName, color, position, angle);
            
            result.Initialise(spriteName, color, position, angle);
            return result;
        }

        public Explosion CreateExplosion(Vector2 position, float scale = 1f)
        {
            var result = GetPooled<Explosion>() ?? new Explosion();
            result.Initialise(position, scale);
            return result;
        }

        public FireParticle CreateFireParticle(GameObject owner, Vector2 position, float radius)
        {
            var result = GetPooled<FireParticle>() ?? new FireParticle();
            result.Initialise(owner, position, radius);
            return result;
        }

        public FireSplat CreateFire(GameObject owner, float lifetime = 0f, float? radius = null)
        {
            var result = GetPooled<FireSplat>() ?? new FireSplat(_gameWorld);
            result.Initialise(owner, lifetime, radius);
            return result;
        }

        public FireSplat CreateFire(Vector2 position, float delay = 0f, float lifetime = 0f, float radius = 0.5f)
        {
            var result = GetPooled<FireSplat>() ?? new FireSplat(_gameWorld);
            result.Initialise(position, delay, lifetime, radius);
            return result;
        }
        
        public FlashSplat CreateFlashSplat(Vector2 position, float radius)
        {
            var result = GetPooled<FlashSplat>() ?? new FlashSplat();
            result.Initialise(position, radius);
            return result;
        }

        public FlyingPowerUpSplat CreateFlyingPowerUpSplat(Player owner, PowerUpType powerUpType)
        {
            var result = GetPooled<FlyingPowerUpSplat>() ?? new FlyingPowerUpSplat(_gameWorld);
            result.Initialise(owner, powerUpType);
            return result;
        }

        /// <summary>
        /// Its constructor already takes the position and score, so a fresh instance needs no
        /// separate Initialise call.
        /// </summary>
        public FlyingScoreSplat CreateFlyingScoreSplat(Vector2 position, int score)
        {
            var result = GetPooled<FlyingScoreSplat>();
            
            if (result is null)
                return new FlyingScoreSplat(_gameWorld, position, score);
            
            result.Initialise(position, score);
            return result;
        }

        public FlyingTextSplat CreateFlyingTextSplat(Vector2 position, string text, Color color)
        {
            var result = GetPooled<FlyingTextSplat>() ?? new FlyingTextSplat(_gameWorld);
            result.Initialise(position, text, color);
            return result;
        }

        public GibSplat CreateGibSplat(Vector2 position, float rotation, Vector2 offset, string spriteId, Color[] colors, float scale)
        {
            var result = GetPooled<GibSplat>() ?? new GibSplat(_gameWorld);
            result.Initialise(position, rotation, offset, spriteId, colors, scale);
            return result;
        }

        public void CreateScorchEffectIn(List<ISplat> destination, Vector2 position, float scale = 1f)
        {
            // Scale 1 places 25 scorches at angles 2π/25 apart, starting from a random angle, so
            // they ring the point evenly. A scale below 0.04 gives a count of zero and the loop
            // does not run.
            var scorchCount = (int)(25 * scale);
            var startAngle = MyRandom.Instance.NextAngle();
            var angleVariation = MathHelper.TwoPi / scorchCount;

            for (var i = 0; i < scorchCount; i++)
            {
                // The angle is advanced before use, so the first scorch sits one step past the
                // random start. The ring is still complete because the steps add up to a full
                // turn.
                startAngle += angleVariation;
                
                destination.Add(CreateScorch(position, startAngle, scale));
            }
        }
        
        private Scorch CreateScorch(Vector2 position, float angle, float scale)
        {
            var result = GetPooled<Scorch>();
            
            if (result is null)
                return new Scorch(position, angle, scale);
            
            result.Initialise(position, angle, scale);
            return result;
        }

        public SoundWave CreateSoundWave(Vector2 simPosition, GameObject? owner = null, SoundEffectDetail? soundEffectDetail = null, float maxDistance = 25f, bool isMarker = false)
        {
            var result = GetPooled<SoundWave>() ?? new SoundWave(_gameWorld);
            result.Initialise(simPosition, owner, soundEffectDetail, maxDistance, isMarker);
            return result;
        }

        private StaticSplat CreateStaticSplat()
        {
            return GetPooled<StaticSplat>() ?? new StaticSplat(_gameWorld);
        }

        /// <summary>
        /// The clone comes from the pool like any other static splat and copies the source's
        /// appearance; the source itself is only read.
        /// </summary>
        public StaticSplat CreateStaticClone(StaticSplat source)
        {
            var result = CreateStaticSplat();
            result.InitialiseClone(source);
            return result;
        }

        /// <summary>
        /// The defaults give a base scale of 0.85 with up to 0.3 added per axis, and reduce alpha
        /// by up to 25 percent.
        /// </summary>
        public StaticSplat CreateStaticBloodSplat(Vector2 position, float scale = 0.85f, float scaleVariation = 0.3f, float alphaVariation = 0.25f)
        {
            var result = CreateStaticSplat();
            result.InitialiseBloodSplat(position, scale, scaleVariation, alphaVariation);
            return result;
        }

        public StaticSplat CreateStaticDebris(Vector2 position)
        {
            var result = CreateStaticSplat();
            result.InitialiseDebris(position);
            return result;
        }

        public StaticSplat CreateStaticGib(Vector2 position)
        {
            var result = CreateStaticSplat();
            result.InitialiseGib(position);
            return result;
        }

        public StaticSplat CreateStaticStain(Vector2 position)
        {
            var result = CreateStaticSplat();
            result.InitialiseStain(position);
            return result;
        }

        public Teleport CreateTeleport(GameObject owner)
        {
            var result = GetPooled<Teleport>();

            // Teleport's constructor takes the owner directly; the pooled path re-initialises with
            // the same owner argument.
            if (result is null)
                return new Teleport(owner);
            
            result.Initialise(owner);
            return result;
        }
        
        /// <summary>
        /// Each item's Deactivate runs before the base pool stores it. BloodParticle, Scorch and
        /// StaticSplat implement it as a no-op.
        /// </summary>
        protected override void InternalRecycle<T>(Stack<ISplat> objectPool, T item)
        {
            item.Deactivate();
            
            base.InternalRecycle(objectPool, item);
        }
    }
}
