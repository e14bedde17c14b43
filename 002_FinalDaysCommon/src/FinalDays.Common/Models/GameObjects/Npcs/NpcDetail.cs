/*
 * Builds the stat, physics, drawing and sound profile for every enemy type in three families
 * (zombie, darter or stalker, bloat), each in a base, tank, mini-boss and boss tier. Callers
 * cannot construct the class directly; they call one of the static Create methods. Each factory
 * starts from the defaults set by the private constructor and overrides them with an object
 * initializer. Factories that need the finished Radius or WalkingSpeed attach Charge or Dash
 * settings afterwards. Colours come from delegates that roll new random shades on each call, and
 * the legs and head delegates build their arrays from the torso array.
 */
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics;
using FarseerPhysics.Collision.Shapes;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;

namespace FinalDays.Common.Models.GameObjects.Npcs
{
	public class NpcDetail
	{
		/// <summary>
		/// Bosses subtract small amounts from this value: mini-bosses use 0.39 and bosses 0.38.
		/// This gives the larger enemies a depth value distinct from ordinary ones when sprites are
		/// sorted by layer.
		/// </summary>
		const float BaseLayerDepth = 0.4f;

		/// <summary>
		/// These are converted with the same Farseer ConvertUnits helper as the collision radii.
		/// Tank, mini-boss and boss variants multiply them by 1.24, 1.65 and 4, the same factors
		/// applied to the bloat shape offset.
		/// </summary>
		static readonly float ZombieAnimationSpeed = ConvertUnits.ToSimUnits(10.5f);
		static readonly float StalkerAnimationSpeed = ConvertUnits.ToSimUnits(10f);
		static readonly float BloatAnimationSpeed = ConvertUnits.ToSimUnits( 9f);

		/// <summary>
		/// A tank's drop chance is three times the constructor default of 1, and a mini-boss's is
		/// ten times it. Bosses use their own values with IsDropChanceGlobal cleared.
		/// </summary>
		const float TankDropChance = 3f;
		const float MiniBossBaseDropChance = 10f;

		/// <summary>
		/// Tank and mini-boss zombies, darters and stalkers share these multipliers. Bloats set
		/// larger literal values of their own, and bosses keep the default of 1.
		/// </summary>
		const float TankObjectDamageMultiplier = 1.07f;
		const float MiniBossObjectDamageMultiplier = 1.23f;

		/// <summary>
		/// The mini-boss zombie, darter and stalker share this value. The mini-boss bloat sets
		/// 1900, twice this amount.
		/// </summary>
		const int MiniBossBaseHealth = 950;

		public CircleShape PhysicsShape { get; private set; }
		/// <summary>
		/// This reads straight through to PhysicsShape, so it throws until a shape has been
		/// assigned. The private constructor assigns none, but every factory does, so the Charge
		/// and Dash code after each initializer can use it safely.
		/// </summary>
		public float Radius { get { return PhysicsShape.Radius; } }
		public float Height { get; private set; }
		public int Score { get; private set; }
		public int Health { get; private set; }
		public int Damage { get; private set; }
		public float WalkingSpeed { get; private set; }
		public float RunningSpeed { get; private set; }
		public float RotationSpeed { get; private set; }
		public float ObjectDamageMultiplier { get; private set; }
		public float KnockbackForce { get; private set; }
		public float SecondsBetweenAttacks { get; private set; }
		public float StunFactor { get; private set; }
		public bool IsDropChanceGlobal { get; private set; }
		public float DropChance { get; private set; }
		public bool CanDestroyWalls { get; private set; }
		public bool CanFlank { get; private set; }
		/// <summary>
		/// This is derived rather than stored. Assigning Charge after construction is enough to
		/// switch it on, and there is no separate flag to keep in step. CanDash below works the
		/// same way with Dash.
		/// </summary>
		public bool CanCharge { get { return Charge != null; } }
		public ChargeProperties Charge { get; private set; }
		/// <summary>
		/// This is an independent flag and is not tied to Dash. The base darter sets it without any
		/// Dash properties, while the tank and mini-boss darters set both.
		/// </summary>
		public bool CanDart { get; private set; }
		public bool CanDash { get { return Dash != null; } }
		public DashProperties Dash { get; private set; }
		public string SpriteName { get; private set; }
		public string TorsoSpriteName { get; private set; }
		public string LegsSpriteName { get; private set; }
		public string HeadSpriteName { get; private set; }
		public float Scale { get; private set; }
		public float ShadowScaleMultiplier { get; private set; }
		/// <summary>
		/// This is the collision diameter times the multiplier, so a radius of 0.5 with the default
		/// multiplier of 1.625 gives a shadow scale of 0.5 × 2 × 1.625 = 1.625.
		/// </summary>
		public float ShadowScale { get { return Radius * 2f * ShadowScaleMultiplier; } }
		public float AnimationSpeed { get; private set; }
		/// <summary>
		/// This is a public field, not a property. Each call returns a new array, and the legs and
		/// head delegates then receive that array and copy entries from it. When the head delegate
		/// reads index 2, the torso delegate has to return at least three colours.
		/// </summary>
		public Func<Color[]> GetTorsoColorsInstance;
		/// <summary>
		/// The constructor defaults this to a delegate that returns null. The bloat factories never
		/// replace it, so for bloats it yields null instead of an array.
		/// </summary>
		public Func<Color[], Color[]> GetLegsColorsInstance;
		public Func<Color[], Color[]> GetHeadColorsInstance;
		/// <summary>
		/// Index 1 selects the second head colour. In every factory that slot holds a fixed colour
		/// and is never passed through GetRandomColourShade.
		/// </summary>
		public int EyeColorIndex { get; private set; }
		public float LayerDepth { get; private set; }
		public float SlitherAmount { get; private set; }
		public SoundEffectType IdleSound { get; private set; }
		public SoundEffectType SnarlSound { get; private set; }

		/// <summary>
		/// The factories' object initializers run after this body, so any property a factory sets
		/// overrides the value here. Anything a factory leaves out keeps its default, such as a
		/// boss's ObjectDamageMultiplier of 1.
		/// </summary>
		private NpcDetail()
		{
			Health = 100;
			WalkingSpeed = 2f;
			RunningSpeed = 4f;
			// This equals GetRotationSpeed(0.4f), which is Pi / 24: a half turn over 24 updates.
			RotationSpeed = 0.1308997f;

			Damage = 10;
			ObjectDamageMultiplier = 1f;
			KnockbackForce = 0f;
			SecondsBetweenAttacks = 1f;

			StunFactor = 1f;

			IsDropChanceGlobal = true;
			DropChance = 1f;

			CanDestroyWalls = false;
			CanFlank = false;
			SlitherAmount = 0f;

			TorsoSpriteName = "Torso";
			LegsSpriteName = "Legs";
			HeadSpriteName = "Head";
			Scale = 1f;
			ShadowScaleMultiplier = 1.625f;

			AnimationSpeed = 20f;

			// GetTorsoColorsInstance and GetHeadColorsInstance have no default and stay null
			// unless a factory sets them. Every factory does set both.
			GetLegsColorsInstance = (torsoColors) => null;

			EyeColorIndex = 1;
			LayerDepth = BaseLayerDepth;

			IdleSound = SoundEffectType.ZombieIdle;
			SnarlSound = SoundEffectType.ZombieSnarl;
		}

		/// <summary>
		/// The legs and head colours reuse torso entry 0. The head also reuses torso entry 2, so
		/// legs, head and body share one randomly shaded colour.
		/// </summary>
		public static NpcDetail CreateZombie()
		{
			return new NpcDetail
			{
				SpriteName = "Zombie",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 17f), 1f),
				Height = 1.7f,
				Score = 100,
				Health = 100,
				WalkingSpeed = 2f,
				RunningSpeed = 4.4f,
				RotationSpeed = GetRotationSpeed(0.6f),
				Damage = 11,
				SecondsBetweenAttacks = 1f,
				AnimationSpeed = ZombieAnimationSpeed,
				GetTorsoColorsInstance = () => {
					// The first shade is called with 6 steps, so it can darken by up to five steps
					// of 16. The other two shades use 3 steps and darken by up to two.
					return new Color[]
					{
						GetRandomColourShade(new Color(255, 254, 248), 6),
						GetRandomColourShade(new Color(149, 139, 129), 3),
						GetRandomColourShade(new Color(140, 62, 60), 3)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						GetRandomColourShade(new Color(70, 94, 150), 3)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(239, 239, 237),
						torsoColors[2]
					};
				}
			};
		}

		/// <summary>
		/// This uses the stalker body sprite with the alternate legs and head sprites, and it keeps
		/// the zombie animation speed. CanDart is set here but no Dash properties are, so CanDash
		/// stays false for this type.
		/// </summary>
		public static NpcDetail CreateDarter()
		{
			return new NpcDetail
			{
				SpriteName = "Stalker",
				LegsSpriteName = "Legs2",
				HeadSpriteName = "Head2",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 15f), 1f),
				Height = 1.4f,
				Score = 100,
				Health = 80,
				WalkingSpeed = 2.3f,
				RunningSpeed = 5f,
				RotationSpeed = GetRotationSpeed(0.4f),
				Damage = 6,
				SecondsBetweenAttacks = 0.6f,
				CanDart = true,
				AnimationSpeed = ZombieAnimationSpeed,
				GetTorsoColorsInstance = () => {
					return new Color[]
					{
						GetRandomColourShade(new Color(218, 226, 242), 6)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						GetRandomColourShade(new Color(150, 70, 70), 3)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(239, 239, 237)
					};
				}
			};
		}

		/// <summary>
		/// This has the same stats as the darter apart from Height, AnimationSpeed, the sprite
		/// parts and CanFlank, which replaces CanDart.
		/// </summary>
		public static NpcDetail CreateStalker()
		{
			return new NpcDetail
			{
				SpriteName = "Stalker",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 15f), 1f),
				Height = 1f,
				Score = 100,
				Health = 80,
				WalkingSpeed = 2.3f,
				RunningSpeed = 5f,
				RotationSpeed = GetRotationSpeed(0.4f),
				Damage = 6,
				SecondsBetweenAttacks = 0.6f,
				CanFlank = true,
				AnimationSpeed = StalkerAnimationSpeed,
				GetTorsoColorsInstance = () => {
					return new Color[]
					{
						GetRandomColourShade(new Color(194, 210, 242), 6)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0]
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(160, 0, 0)
					};
				}
			};
		}

		/// <summary>
		/// The collision circle is offset 7 display units up the negative y axis, and its density
		/// is 1.3 instead of 1. Bloats also slither by Pi / 8 radians (22.5 degrees) and take
		/// reduced stun. No legs delegate is set, so legs colours stay null.
		/// </summary>
		public static NpcDetail CreateBloat()
		{
			return new NpcDetail
			{
				SpriteName = "Bloat",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 19f), 1.3f) { Position = new Vector2(0f, ConvertUnits.ToSimUnits( -7f)) },
				Height = 1.6f,
				Score = 100,
				Health = 160,
				WalkingSpeed = 1.3f,
				RunningSpeed = 3.5f,
				RotationSpeed = GetRotationSpeed(1f),
				Damage = 19,
				ObjectDamageMultiplier = 1.69f,
				KnockbackForce = 11.25f,
				SecondsBetweenAttacks = 1.6f,
				SlitherAmount = 0.3926991f,
				StunFactor = 0.75f,
				AnimationSpeed = BloatAnimationSpeed,
				GetTorsoColorsInstance = () => {
					return new Color[]
					{
						GetRandomColourShade(new Color(238, 255, 189), 6)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(255, 255, 0)
					};
				}
			};
		}

		/// <summary>
		/// Tier-one upgrade of the zombie: three times the score and four times the health, scale
		/// 0.62, 1.24 times the animation speed, and a charge attack.
		/// </summary>
		public static NpcDetail CreateTankZombie()
		{
			NpcDetail n = new NpcDetail
			{
				SpriteName = "Zombie_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 21f), 1f),
				Height = 1.8f,
				Score = 300,
				Health = 400,
				WalkingSpeed = 2f,
				RunningSpeed = 4.4f,
				RotationSpeed = GetRotationSpeed(0.6f),
				Damage = 16,
				ObjectDamageMultiplier = TankObjectDamageMultiplier,
				KnockbackForce = 11.25f,
				SecondsBetweenAttacks = 1.1f,
				StunFactor = 0.75f,
				DropChance = TankDropChance,
				Scale = 0.62f,
				AnimationSpeed = ZombieAnimationSpeed * 1.24f,
				GetTorsoColorsInstance = () => {
					return new Color[]
					{
						GetRandomColourShade(new Color(179, 170, 115), 3),
						GetRandomColourShade(new Color(134, 149, 129), 3),
						GetRandomColourShade(new Color(140, 76, 60), 3)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						GetRandomColourShade(new Color(54, 67, 116), 3)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(239, 239, 157),
						torsoColors[2]
					};
				}
			};

			// The charge range is measured from the edge of the enemy's own circle plus a margin
			// of 0.5. It has to be computed after construction because the initializer cannot read
			// n.Radius. BuildUpSpeed reads WalkingSpeed for the same reason, so the enemy keeps
			// walking at 2 during the build-up.
			float dashBaseDistance = n.Radius + 0.5f;
			n.Charge = new ChargeProperties
			{
				MinDistance = dashBaseDistance + 0.85f,
				MaxDistance = dashBaseDistance + 3.35f,
				SecondsToBuildUp = 0.75f,
				BuildUpSpeed = n.WalkingSpeed,
				Duration = 1.6f,
				Speed = 8.8f,
				KnockbackForce = 22.5f,
				DamageMultiplier = 1.5f,
				SecondsBetweenCharges = 3f
			};

			return n;
		}

		/// <summary>
		/// This darter variant gets a Dash, so it is the first darter with CanDash true.
		/// </summary>
		public static NpcDetail CreateTankDarter()
		{
			NpcDetail n = new NpcDetail
			{
				SpriteName = "Stalker_2x",
				LegsSpriteName = "Legs2",
				HeadSpriteName = "Head2",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 18.5f), 1f),
				Height = 1.5f,
				Score = 300,
				Health = 320,
				WalkingSpeed = 2.3f,
				RunningSpeed = 5f,
				RotationSpeed = GetRotationSpeed(0.4f),
				Damage = 9,
				ObjectDamageMultiplier = TankObjectDamageMultiplier,
				KnockbackForce = 7.5f,
				SecondsBetweenAttacks = 0.7f,
				CanDart = true,
				StunFactor = 0.75f,
				DropChance = TankDropChance,
				Scale = 0.62f,
				AnimationSpeed = ZombieAnimationSpeed * 1.24f,
				GetTorsoColorsInstance = () => {
					return new Color[]
					{
						GetRandomColourShade(new Color(132, 164, 155), 3)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						GetRandomColourShade(new Color(125, 94, 58), 3)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(238, 244, 109)
					};
				}
			};

			// The dash cooldown between attacks is 90% of the normal interval: 0.7 × 0.9 = 0.63
			// seconds. The value is read from n, so changing SecondsBetweenAttacks above also
			// changes this.
			float dashBaseDistance = n.Radius + 0.5f;
			n.Dash = new DashProperties
			{
				MinDistance = dashBaseDistance + 1f,
				MaxDistance = dashBaseDistance + 5f,
				BuildUpDuration = 1.2f,
				Duration = 2.5f,
				Speed = 10f,
				SecondsBetweenAttacks = n.SecondsBetweenAttacks * 0.9f,
				SecondsBetweenDashes = 3f
			};

			return n;
		}

		/// <summary>
		/// Here the colour delegates are assigned after the initializer instead of inside it, and
		/// the result is the same. This charge stands still while building up (BuildUpSpeed 0),
		/// then lunges briefly and fast with an attack animation.
		/// </summary>
		public static NpcDetail CreateTankStalker()
		{
			NpcDetail n = new NpcDetail
			{
				SpriteName = "Stalker_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 18.5f), 1f),
				Height = 1.1f,
				Score = 300,
				Health = 320,
				WalkingSpeed = 2.3f,
				RunningSpeed = 5f,
				RotationSpeed = GetRotationSpeed(0.4f),
				Damage = 9,
				ObjectDamageMultiplier = TankObjectDamageMultiplier,
				KnockbackForce = 7.5f,
				SecondsBetweenAttacks = 0.7f,
				CanFlank = true,
				StunFactor = 0.75f,
				DropChance = TankDropChance,
				Scale = 0.62f,
				AnimationSpeed = StalkerAnimationSpeed * 1.24f
			};

			n.GetTorsoColorsInstance = () => {
				return new Color[]
				{
					GetRandomColourShade(new Color(90, 125, 156), 3)
				};
			};

			n.GetLegsColorsInstance = (torsoColors) => {
				return new Color[]
				{
					torsoColors[0]
				};
			};

			n.GetHeadColorsInstance = (torsoColors) => {
				return new Color[]
				{
					torsoColors[0],
					new Color(96, 0, 0)
				};
			};

			// With the tank stalker's radius r, the charge triggers at distances from r + 1.5 to r
			// + 4.
			float dashBaseDistance = n.Radius + 0.5f;
			n.Charge = new ChargeProperties
			{
				MinDistance = dashBaseDistance + 1f,
				MaxDistance = dashBaseDistance + 3.5f,
				SecondsToBuildUp = 1f,
				BuildUpSpeed = 0f,
				Duration = 0.35f,
				Speed = 17.5f,
				KnockbackForce = 22.5f,
				DamageMultiplier = 2f,
				SecondsBetweenCharges = 3f,
				HasAttackAnim = true
			};

			return n;
		}

		/// <summary>
		/// The bloat's -7 offset is scaled by 1.24, the tier's animation factor, so the circle
		/// moves up along with the larger sprite.
		/// </summary>
		public static NpcDetail CreateTankBloat()
		{
			NpcDetail n = new NpcDetail
			{
				SpriteName = "Bloat_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 23.5f), 1.3f) { Position = new Vector2(0f, ConvertUnits.ToSimUnits( -7f) * 1.24f) },
				Height = 1.7f,
				Score = 300,
				Health = 640,
				WalkingSpeed = 1.3f,
				RunningSpeed = 3.5f,
				RotationSpeed = GetRotationSpeed(1f),
				Damage = 28,
				ObjectDamageMultiplier = 1.79f,
				KnockbackForce = 15f,
				SecondsBetweenAttacks = 1.7f,
				SlitherAmount = 0.3926991f,
				StunFactor = 0.65f,
				DropChance = TankDropChance,
				Scale = 0.62f,
				AnimationSpeed = BloatAnimationSpeed * 1.24f
			};

			n.GetTorsoColorsInstance = () => {
				return new Color[]
				{
					GetRandomColourShade(new Color(144, 164, 86), 3)
				};
			};

			n.GetHeadColorsInstance = (torsoColors) => {
				return new Color[]
				{
					torsoColors[0],
					new Color(255, 255, 0)
				};
			};

			// This is a short-range charge: from r + 0.75 to r + 2, with a 0.5 second build-up and
			// no movement during it.
			float dashBaseDistance = n.Radius + 0.5f;
			n.Charge = new ChargeProperties
			{
				MinDistance = dashBaseDistance + 0.25f,
				MaxDistance = dashBaseDistance + 1.5f,
				SecondsToBuildUp = 0.5f,
				BuildUpSpeed = 0f,
				Duration = 0.35f,
				Speed = 7f,
				KnockbackForce = 22.5f,
				DamageMultiplier = 1.25f,
				SecondsBetweenCharges = 3f,
				HasAttackAnim = true
			};

			return n;
		}

		/// <summary>
		/// The mini-boss tier uses scale 0.825, 1.65 times the animation speed, a drop chance of
		/// 10, wall destruction, a layer depth of 0.39 and boss sounds.
		/// </summary>
		public static NpcDetail CreateMiniBossZombie()
		{
			NpcDetail n = new NpcDetail
			{
				SpriteName = "Zombie_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 28f), 1f),
				Height = 2f,
				Score = 1000,
				Health = MiniBossBaseHealth,
				WalkingSpeed = 1.75f,
				RunningSpeed = 3.8f,
				RotationSpeed = GetRotationSpeed(0.7f),
				Damage = 35,
				ObjectDamageMultiplier = MiniBossObjectDamageMultiplier,
				KnockbackForce = 22.5f,
				SecondsBetweenAttacks = 1.5f,
				StunFactor = 0.45f,
				DropChance = MiniBossBaseDropChance,
				CanDestroyWalls = true,
				Scale = 0.825f,
				AnimationSpeed = ZombieAnimationSpeed * 1.65f,
				GetTorsoColorsInstance = () => {
					// This dark shade uses 2 steps, so it varies by only 0 or 16 before jitter.
					return new Color[]
					{
						GetRandomColourShade(new Color(110, 119, 137), 3),
						GetRandomColourShade(new Color(149, 139, 129), 3),
						GetRandomColourShade(new Color(82, 36, 35), 2)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						GetRandomColourShade(new Color(70, 94, 150), 3)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(255, 0, 0),
						torsoColors[2]
					};
				},
				LayerDepth = BaseLayerDepth - 0.01f,
				IdleSound = SoundEffectType.BossIdle,
				SnarlSound = SoundEffectType.BossSnarl
			};

			// The range runs from r + 1.5 to r + 5. BuildUpSpeed takes the slower mini-boss
			// walking speed of 1.75, and the cooldown between charges is 5 seconds instead of 3.
			float dashBaseDistance = n.Radius + 0.5f;
			n.Charge = new ChargeProperties
			{
				MinDistance = dashBaseDistance + 1f,
				MaxDistance = dashBaseDistance + 4.5f,
				SecondsToBuildUp = 0.9f,
				BuildUpSpeed = n.WalkingSpeed,
				Duration = 1.95f,
				Speed = 7.8f,
				KnockbackForce = 26.25f,
				DamageMultiplier = 1.25f,
				SecondsBetweenCharges = 5f
			};

			return n;
		}

		/// <summary>
		/// The dash mirrors the tank darter's, with a longer duration, a lower speed, a 5 second
		/// cooldown, and an attack interval of 1.1 × 0.9 = 0.99 seconds.
		/// </summary>
		public static NpcDetail CreateMiniBossDarter()
		{
			NpcDetail n = new NpcDetail
			{
				SpriteName = "Stalker_2x",
				LegsSpriteName = "Legs2",
				HeadSpriteName = "Head2",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 25f), 1f),
				Height = 1.7f,
				Score = 1000,
				Health = MiniBossBaseHealth,
				WalkingSpeed = 2.05f,
				RunningSpeed = 4.4f,
				RotationSpeed = GetRotationSpeed(0.45f),
				Damage = 25,
				ObjectDamageMultiplier = MiniBossObjectDamageMultiplier,
				KnockbackForce = 15f,
				SecondsBetweenAttacks = 1.1f,
				CanDart = true,
				StunFactor = 0.45f,
				DropChance = MiniBossBaseDropChance,
				CanDestroyWalls = true,
				Scale = 0.825f,
				AnimationSpeed = ZombieAnimationSpeed * 1.65f,
				GetTorsoColorsInstance = () => {
					return new Color[]
					{
						GetRandomColourShade(new Color(110, 119, 137), 3)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						GetRandomColourShade(new Color(150, 70, 70), 3)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(255, 0, 0)
					};
				},
				LayerDepth = BaseLayerDepth - 0.01f,
				IdleSound = SoundEffectType.BossIdle,
				SnarlSound = SoundEffectType.BossSnarl
			};

			float dashBaseDistance = n.Radius + 0.5f;
			n.Dash = new DashProperties
			{
				MinDistance = dashBaseDistance + 1f,
				MaxDistance = dashBaseDistance + 5f,
				BuildUpDuration = 1.2f,
				Duration = 2.75f,
				Speed = 8.8f,
				SecondsBetweenAttacks = n.SecondsBetweenAttacks * 0.9f,
				SecondsBetweenDashes = 5f
			};

			return n;
		}

		/// <summary>
		/// This repeats the mini-boss settings by assigning properties after construction, then
		/// adds a standing charge. With a speed of 20 over 0.35 seconds, it is the fastest charge
		/// defined here.
		/// </summary>
		public static NpcDetail CreateMiniBossStalker()
		{
			NpcDetail n = new NpcDetail
			{
				SpriteName = "Stalker_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 25f), 1f),
				Height = 1.3f,
				Score = 1000,
				Health = MiniBossBaseHealth,
				WalkingSpeed = 2.05f,
				RunningSpeed = 4.4f,
				RotationSpeed = GetRotationSpeed(0.45f),
				Damage = 25,
				ObjectDamageMultiplier = MiniBossObjectDamageMultiplier,
				KnockbackForce = 15f,
				SecondsBetweenAttacks = 1.1f,
				CanFlank = true,
				StunFactor = 0.45f,
				DropChance = MiniBossBaseDropChance,
				CanDestroyWalls = true,
				Scale = 0.825f,
				AnimationSpeed = StalkerAnimationSpeed * 1.65f
			};

			n.GetTorsoColorsInstance = () => {
				return new Color[]
				{
					GetRandomColourShade(new Color(110, 119, 137), 3)
				};
			};

			n.GetHeadColorsInstance = (torsoColors) => {
				return new Color[]
				{
					torsoColors[0],
					new Color(255, 0, 0)
				};
			};

			n.GetLegsColorsInstance = (torsoColors) => {
				return new Color[]
				{
					torsoColors[0]
				};
			};

			// These three assignments match what the other mini-boss factories set inside their
			// initializers. Without them this stalker would keep the base layer depth and the
			// zombie sounds.
			n.LayerDepth = BaseLayerDepth - 0.01f;
			n.IdleSound = SoundEffectType.BossIdle;
			n.SnarlSound = SoundEffectType.BossSnarl;

			float dashBaseDistance = n.Radius + 0.5f;
			n.Charge = new ChargeProperties
			{
				MinDistance = dashBaseDistance + 1f,
				MaxDistance = dashBaseDistance + 4.25f,
				SecondsToBuildUp = 1f,
				BuildUpSpeed = 0f,
				Duration = 0.35f,
				Speed = 20f,
				KnockbackForce = 26.25f,
				DamageMultiplier = 1.5f,
				SecondsBetweenCharges = 5f,
				HasAttackAnim = true
			};

			return n;
		}

		/// <summary>
		/// The health is double MiniBossBaseHealth, and the shape offset is scaled by 1.65.
		/// </summary>
		public static NpcDetail CreateMiniBossBloat()
		{
			NpcDetail n = new NpcDetail
			{
				SpriteName = "Bloat_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 31f), 1.3f) { Position = new Vector2(0f, ConvertUnits.ToSimUnits( -7f) * 1.65f) },
				Height = 1.9f,
				Score = 1000,
				Health = 1900,
				WalkingSpeed = 1.1f,
				RunningSpeed = 3f,
				RotationSpeed = GetRotationSpeed(1.2f),
				Damage = 45,
				ObjectDamageMultiplier = 2.23f,
				KnockbackForce = 30f,
				SecondsBetweenAttacks = 2f,
				SlitherAmount = 0.3926991f,
				StunFactor = 0.35f,
				DropChance = MiniBossBaseDropChance,
				CanDestroyWalls = true,
				Scale = 0.825f,
				AnimationSpeed = BloatAnimationSpeed * 1.65f
			};

			n.GetTorsoColorsInstance = () => {
				return new Color[]
				{
					GetRandomColourShade(new Color(110, 119, 137), 3)
				};
			};

			n.GetHeadColorsInstance = (torsoColors) => {
				return new Color[]
				{
					torsoColors[0],
					new Color(255, 0, 0)
				};
			};

			n.LayerDepth = BaseLayerDepth - 0.01f;
			n.IdleSound = SoundEffectType.BossIdle;
			n.SnarlSound = SoundEffectType.BossSnarl;

			float dashBaseDistance = n.Radius + 0.5f;
			n.Charge = new ChargeProperties
			{
				MinDistance = dashBaseDistance + 0.25f,
				MaxDistance = dashBaseDistance + 1.75f,
				SecondsToBuildUp = 0.75f,
				BuildUpSpeed = 0f,
				Duration = 0.35f,
				Speed = 10f,
				KnockbackForce = 30f,
				DamageMultiplier = 1.25f,
				SecondsBetweenCharges = 5f,
				HasAttackAnim = true
			};

			return n;
		}

		/// <summary>
		/// Bosses give no score and use no global drop chance; their drop chance is their own fixed
		/// value. They have no Charge or Dash and keep ObjectDamageMultiplier at 1. They use scale
		/// 2, four times the animation speed and layer depth 0.38.
		/// </summary>
		public static NpcDetail CreateBossZombie()
		{
			return new NpcDetail
			{
				SpriteName = "Zombie_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 68f), 1f),
				Height = 2.3f,
				Score = 0,
				Health = 4500,
				WalkingSpeed = 1.75f,
				RunningSpeed = 3.8f,
				RotationSpeed = GetRotationSpeed(0.7f),
				Damage = 70,
				KnockbackForce = 30f,
				SecondsBetweenAttacks = 1.5f,
				StunFactor = 0.1f,
				IsDropChanceGlobal = false,
				DropChance = 5.05f,
				CanDestroyWalls = true,
				Scale = 2f,
				AnimationSpeed = ZombieAnimationSpeed * 4f,
				GetTorsoColorsInstance = () => {
					// Only entry 0 is randomised here. The boss's other body, legs and head
					// colours are fixed.
					return new Color[]
					{
						GetRandomColourShade(new Color(110, 119, 137), 3),
						new Color(182, 166, 152),
						new Color(140, 62, 60)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(70, 94, 150)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(255, 0, 0),
						torsoColors[2]
					};
				},
				LayerDepth = BaseLayerDepth - 0.02f,
				IdleSound = SoundEffectType.BossIdle,
				SnarlSound = SoundEffectType.BossSnarl
			};
		}

		/// <summary>
		/// This boss is built from the stalker sprite but does not set CanFlank, so unlike the
		/// smaller stalkers it leaves flanking off.
		/// </summary>
		public static NpcDetail CreateBossStalker()
		{
			return new NpcDetail
			{
				SpriteName = "Stalker_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 60f), 1f),
				Height = 1.6f,
				Score = 0,
				Health = 3600,
				WalkingSpeed = 2.05f,
				RunningSpeed = 4.4f,
				RotationSpeed = GetRotationSpeed(0.45f),
				Damage = 50,
				KnockbackForce = 30f,
				SecondsBetweenAttacks = 1.1f,
				StunFactor = 0.1f,
				IsDropChanceGlobal = false,
				DropChance = 4.95f,
				CanDestroyWalls = true,
				Scale = 2f,
				AnimationSpeed = StalkerAnimationSpeed * 4f,
				GetTorsoColorsInstance = () => {
					return new Color[]
					{
						GetRandomColourShade(new Color(110, 119, 137), 3)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(255, 0, 0)
					};
				},
				GetLegsColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0]
					};
				},
				LayerDepth = BaseLayerDepth - 0.02f,
				IdleSound = SoundEffectType.BossIdle,
				SnarlSound = SoundEffectType.BossSnarl
			};
		}

		/// <summary>
		/// The shape offset is scaled by 4 to match this tier's animation factor. Unlike the
		/// smaller bloats, SlitherAmount is not set, so it stays 0 from the constructor.
		/// </summary>
		public static NpcDetail CreateBossBloat()
		{
			return new NpcDetail
			{
				SpriteName = "Bloat_2x",
				PhysicsShape = new CircleShape(ConvertUnits.ToSimUnits( 76f), 1.3f) { Position = new Vector2(0f, ConvertUnits.ToSimUnits( -7f) * 4f) },
				Height = 2.2f,
				Score = 0,
				Health = 7200,
				WalkingSpeed = 1.1f,
				RunningSpeed = 3f,
				RotationSpeed = GetRotationSpeed(1.2f),
				Damage = 90,
				KnockbackForce = 30f,
				SecondsBetweenAttacks = 2f,
				StunFactor = 0.35f,
				IsDropChanceGlobal = false,
				DropChance = 6.05f,
				CanDestroyWalls = true,
				Scale = 2f,
				AnimationSpeed = BloatAnimationSpeed * 4f,
				GetTorsoColorsInstance = () => {
					return new Color[]
					{
						GetRandomColourShade(new Color(110, 119, 137), 3)
					};
				},
				GetHeadColorsInstance = (torsoColors) => {
					return new Color[]
					{
						torsoColors[0],
						new Color(255, 0, 0)
					};
				},
				LayerDepth = BaseLayerDepth - 0.02f,
				IdleSound = SoundEffectType.BossIdle,
				SnarlSound = SoundEffectType.BossSnarl
			};
		}

		/// <summary>
		/// This darkens all three channels by the same multiple of 16, then adds separate jitter
		/// between -3 and 3 to each channel. The factories pass 2, 3 or 6 as shadingSteps; larger
		/// values allow deeper shades.
		/// </summary>
		static Color GetRandomColourShade(Color color, int shadingSteps = 6)
		{
			// For example, a roll of 2 gives a shade of 32, so (149, 139, 129) with zero jitter
			// becomes (117, 107, 97).
			int colourShade = MyRandom.Instance.Next(shadingSteps) * 16;
			// Sums can leave the byte range. For example, 255 - 0 + 3 = 258, which the XNA Color
			// integer constructor clamps to 255.
			return new Color(color.R - colourShade + MyRandom.Instance.NextInclusive(-3, 3),
				color.G - colourShade + MyRandom.Instance.NextInclusive(-3, 3),
				color.B - colourShade + MyRandom.Instance.NextInclusive(-3, 3));
		}

		/// <summary>
		/// This converts a time in seconds to turn a half circle into radians per update, assuming
		/// 60 updates per second.
		/// </summary>
		static float GetRotationSpeed(float secondsFor180)
		{
			// For example, 0.6 seconds gives Pi / 36 ≈ 0.0873 radians per update.
			return MathHelper.Pi / (secondsFor180 * 60f);
		}
	}
}
