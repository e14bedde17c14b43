using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Factories;
using FinalDays.Common;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Models.Perks;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Server.Services.GameObjects;
using FinalDays.Server.Services.GameObjects.AuthorityManager;
using FinalDays.Server.Services.GameObjects.Behaviours;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Models.GameObjects
{
    internal abstract class ServerPlayer: Player, IDamageable, ICorrectablePhysics, IFlammable
    {   
        protected event EventHandler ShoveFinished;

        protected event EventHandler Damaged;

        protected event EventHandler Killed;

        public event EventHandler VitalsChanged;

        protected event EventHandler AmmoAcquired;

        protected readonly GameServer Server;

        protected readonly ObjectDamager ObjectDamager;

        protected bool IsShoving { get; private set; }

        private bool _hasShoved;
        
        private DateTime _shoveFinishTime;

        private DateTime _shoveExecuteTime;

        private GameObject _objectToThrow;

        private bool _isThrowing;

        private int _throwCountdown;

        private Vector2 _throwTarget;

        protected float TargetRotation;

        private IDraggable DraggedObject { get; set; }

        private WeldJoint _draggedObjectJoint;

        public List<BotPlayer> Followers { get; } = new List<BotPlayer>();

        public override bool IsDragging => DraggedObject != null;

        public bool CanBurn => true;

        public IPhysicsCorrector PhysicsCorrector { get; protected set; }

        public Vector2 CameraPosition { get; set; }

        public bool IsReadyToJoin { get; private set; }

        public bool HasJoined { get; private set; }

        public bool HasSentMap { get; set; }

        private DateTime _lastHurtSound;

        public PlayerState PlayerState { get; private set; }

        public bool IsWaitingToSpawn =>
            PlayerState == PlayerState.RespawnDelay || PlayerState == PlayerState.ReadyToRespawn;

        private long _disabledAt;

        private float _canSpawnIn;

        public override float CanSpawnIn => PlayerState == PlayerState.RespawnDelay ? _canSpawnIn : 0f;

        private long? _firstSpawnedAt;

        public float? SecondsSinceFirstSpawn =>
            _firstSpawnedAt.HasValue
                ? (float)RoughTimerHelper.GetSecondsElapsedSince(_firstSpawnedAt.Value)
                : (float?)null;

        private float _invincibleFor;

        public bool IsInvincible => _invincibleFor > 0f;

        public int StageScore { get; set; }

        public bool WasDamagedThisStage { get; set; }

        public bool WasKilledThisStage { get; set; }

        public int StagesSurvived { get; set; }

        public override int Health
        {
            get => base.Health;
            set
            {
                if (Health == value)
                    return;

                base.Health = value;
                VitalsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override int Armour
        {
            get => base.Armour;
            set
            {
                if (Armour == value)
                    return;

                base.Armour = value;
                VitalsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private readonly IDictionary<PowerUpType, Action<ServerPowerUp>> _pickUpPowerUpStrategy;

        protected const int HealthPowerUpIncrement = 20;

        protected const int ArmourPowerUpIncrement = 10;

        public override int Ping { get => PingUnavailable; set { } }

        public override int Jitter { get => 0; set { } }

        public string DebugHeader => $"[ServerPlayer #{Id}]";

        protected ServerPlayer(GameServer server, string name): this(server, name, false, default) { }

        protected ServerPlayer(GameServer server, string name, bool isDemoUser, PerkType perkType)
            : base(server.PhysicsWorld, Vector2.Zero, 0f, perkType)
        {
            Server = server;

            Id = server.GameObjects.GetNextId();

            ForceEnable(false);

            IsDemoUser = isDemoUser;

            Name = name;

            ObjectDamager = new ObjectDamager(Server, this);

            PhysicsCorrector = new ServerPhysicsCorrector(this);

            AmmoInventory.TotalClipsChanged += (sender, args) => VitalsChanged?.Invoke(this, EventArgs.Empty);

            PlayerState = PlayerState.RespawnDelay;

            _canSpawnIn = GlobalOptions.RespawnDelay;

            _pickUpPowerUpStrategy = new Dictionary<PowerUpType, Action<ServerPowerUp>>
            {
                [PowerUpType.Health] = powerUp => PickUpHealth(),
                [PowerUpType.Armour] = powerUp => PickUpArmour(),
                [PowerUpType.RapidFire] = powerUp => PickUpWeapon(powerUp, WeaponType.RapidFire),
                [PowerUpType.SpreadShot] = powerUp => PickUpWeapon(powerUp, WeaponType.SpreadShot),
                [PowerUpType.PowerShot] = powerUp => PickUpWeapon(powerUp, WeaponType.PowerShot),
                [PowerUpType.HeavyAuto] = powerUp => PickUpWeapon(powerUp, WeaponType.HeavyAuto),
                [PowerUpType.HighEx] = powerUp => PickUpWeapon(powerUp, WeaponType.HighEx),
                [PowerUpType.SpreadAuto] = powerUp => PickUpWeapon(powerUp, WeaponType.SpreadAuto),
                [PowerUpType.HotShot] = powerUp => PickUpWeapon(powerUp, WeaponType.HotShot),
                [PowerUpType.PipeBomb] = powerUp => PickUpPipeBomb(powerUp)
            };
        }

        #region Damage

        private readonly HashSet<Body> _otherBodies = new HashSet<Body>();

        public void Damage(DamageDetail damageDetail)
        {
            if (!IsEnabled || IsInvincible)
                return;

            if (damageDetail.DamagedBy is ServerPlayer playerDamager && playerDamager != this)
            {
                if (damageDetail.Type == DamageType.Shove)
                    Server.SendSound(SoundEffectType.Punch, this, playerDamager);
                else if (Armour <= 0)
                    Server.SendSplat(new BloodSplatSubpacket(damageDetail.ContactPoint, damageDetail.ContactAngle, damageDetail.Damage), playerDamager);
                
                return;
            }

            if (damageDetail.IsExplosion)
                damageDetail.Damage /= 4;
            else if (damageDetail.Type == DamageType.Incendiary)
                damageDetail.Damage /= 3;

            if (damageDetail.Damage <= 0)
                return;

            WasDamagedThisStage = true;

            var damageReceived = damageDetail.Damage;
            var showsBlood = false;

            if (Armour > 0)
            {
                var damageAfterArmour = Math.Min(damageReceived, Armour * 2);
                Armour -= damageAfterArmour / 2;
                damageReceived -= damageAfterArmour;
            }

            if (damageReceived > 0 && Health > ArmourPowerUpIncrement)
            {
                var hurtableHealth = Health - ArmourPowerUpIncrement;
                var damageAfterHealth = Math.Min(damageReceived, hurtableHealth);
                Health -= damageAfterHealth;
                damageReceived -= damageAfterHealth;
                showsBlood = true;
            }

            if (damageReceived > 0 && Health > 0)
            {
                var damageAfterFinalHealth = Math.Min(damageReceived, Health * 2);
                Health -= damageAfterFinalHealth / 2;
                showsBlood = true;
            }

            if (Health <= 0)
            {
                WasKilledThisStage = true;
                StagesSurvived = 0;

                KillPlayer();
                DropPowerUps();
                ResetWeapons(null);
                Deaths++;
            }
            else
            {
                if ((DateTime.UtcNow - _lastHurtSound).TotalSeconds >= 0.3)
                {
                    Server.SendSound(showsBlood ? SoundEffectType.MaleGrunt : SoundEffectType.MetalHit, this, damageDetail.DamagedBy);

                    _lastHurtSound = DateTime.UtcNow;
                }

                if (showsBlood && !damageDetail.IsFire)
                    Server.SendSplat(new BloodSplatSubpacket(damageDetail.ContactPoint, damageDetail.ContactAngle, damageDetail.Damage));
            }

            Damaged?.Invoke(this, EventArgs.Empty);

            if (!IsEnabled)
                Killed?.Invoke(this, EventArgs.Empty);
        }

        private void KillPlayer()
        {
            Logger.Instance.Debug($"{DebugHeader} KillPlayer");

            DisablePlayer();

            Server.PacketSender.SendToAllJoined(new PlayerKilledPacket(this));
        }

        public void DisablePlayer()
        {
            Logger.Instance.Debug($"{DebugHeader} DisablePlayer");

            IsEnabled = false;
            _disabledAt = RoughTimerHelper.GetTimestamp();

            PlayerState = PlayerState.RespawnDelay;
            _canSpawnIn = GlobalOptions.RespawnDelay;

            if (IsDragging)
                EndDrag();

            SoloBonus = 0f;
        }

        private void DropPowerUps()
        {
            var ammoDrops = new List<AmmoDrop>();

            for (var i = 1; i < AmmoInventory.TotalSlots; i++)
            {
                var ammoSlot = AmmoInventory[i];

                if (ammoSlot == null || !ammoSlot.Detail.AssociatedPowerUp.HasValue || ammoSlot.IsOutOfAmmo)
                    continue;

                var remainingAmmo = ammoSlot.TotalAmmo;

                while (remainingAmmo > 0)
                {
                    ammoDrops.Add(new AmmoDrop(ammoSlot.Detail, Math.Min(remainingAmmo, ammoSlot.Detail.ClipSize)));
                    remainingAmmo -= ammoSlot.Detail.ClipSize;
                }
            }

            var ownerName = $"the corpse of {Name}";

            var slotsRemaining = 5;

            if (PipeBombCount > 0)
            {
                Server.SpawnPowerUp(PowerUpType.PipeBomb, Body.Position, 0.46875f, ownerName);
                slotsRemaining--;
            }

            ammoDrops.Sort();

            var boxesToDrop = Math.Min(ammoDrops.Count, slotsRemaining);

            for (var i = 0; i < boxesToDrop; i++)
            {
                var dropInfo = ammoDrops[i];

                Server.SpawnPowerUp(dropInfo.PowerUpType, Body.Position, 0.46875f, ownerName, dropInfo.Count);
            }
        }

        private void LogDamage(DamageDetail damageDetail)
        {
            var damagedByName = damageDetail.DamagedBy is Npc npc ? npc.Type.ToString() : damageDetail.DamagedBy.GetType().Name;

            Logger.Instance.Debug($"{DebugHeader} Damaged by {damagedByName}: {Health} - {damageDetail.Damage} = {Health - damageDetail.Damage}");
        }

        #endregion

        #region Score

        public void AddKillPoints(int basePoints, DamageDetail damageDetail, GameObject victim, IBehaviour victimBehaviour = null)
        {
            if (!IsScoreEnabled)
                return;

            var splats = BonusSplatTypes.None;
            float bonusPointMultiplier = 0f;

            #region Calculate bonus

            if (damageDetail.Type == DamageType.Bullet)
            {
                if (damageDetail.DistanceFromCentre <= 0.1f)
                {
                    bonusPointMultiplier += 0.25f;
                    splats |= BonusSplatTypes.CrackShot;
                }
                else if (damageDetail.DistanceFromCentre <= 0.25f)
                {
                    bonusPointMultiplier += 0.1f;
                    splats |= BonusSplatTypes.GoodShot;
                }

                if (DistanceTo(victim) >= 14f)
                {
                    bonusPointMultiplier += 0.15f;
                    splats |= BonusSplatTypes.LongShot;
                }
            }
            else if (damageDetail.IsExplosion)
            {
                bonusPointMultiplier += 0.1f;
                splats |= BonusSplatTypes.Boom;
            }
            else if (damageDetail.Type == DamageType.Incendiary)
            {
                bonusPointMultiplier += 0.1f;
                splats |= BonusSplatTypes.Toasty;
            }

            if (victimBehaviour != null && !damageDetail.IsPassive)
            {
                if (victimBehaviour.TargetObject == null)
                {
                    bonusPointMultiplier += 0.25f;
                    splats |= BonusSplatTypes.Stealth;
                }
                else if (victimBehaviour.TargetObject is Player && victimBehaviour.TargetObject != this)
                {
                    bonusPointMultiplier += 0.3f;
                    splats |= BonusSplatTypes.Assist;
                }
            }

            #endregion

            var points = (int)(basePoints * (1f + bonusPointMultiplier + SoloBonus));

            if (points != 0 || splats != BonusSplatTypes.None)
                AddSplat(new ScoreSplatSubpacket(damageDetail.ContactPoint, points, splats));

            IncrementScore(points);
        }

        protected virtual void AddSplat(SplatSubpacket subpacket) { }

        public void IncrementScore(int points)
        {
            if (!IsScoreEnabled || IsCheating)
                return;

            Score += points;
            StageScore += points;
        }

        private bool IsScoreEnabled => IsEnabled || RoughTimerHelper.GetSecondsElapsedSince(_disabledAt) < 0.5;

        private bool IsCheating => InputState.FastHasFlag(PlayerInputs.IsCheating) || ServerOptions.IsAiFrozen;

        public void IncrementKills(DamageDetail damageDetail)
        {
            Kills++;

            UpdateStat(StatType.TotalKills, 1);

            if (damageDetail.AssociatedWeapon != null)
                UpdateStat(WeaponDetails.Get(damageDetail.AssociatedWeapon.Value).KillStat, 1);

            if (damageDetail.Type == DamageType.Shove)
            {
                UpdateStat(StatType.TotalKillsShove, 1);
                SetAchievement(AchievementType.GrievousBodilyHarm);
            }
        }

        public virtual void UpdateStat(StatType type, int value) { }

        public virtual void SetAchievement(AchievementType type, DifficultyType? difficulty = default) { }

        #endregion

        #region Spawn

        public void Spawn()
        {
            if (!Server.StageManager.IsStageInProgress)
            {
                PlayerState = PlayerState.WaitingForSpawn;
                return;
            }
            
            ForceSpawn(Server.MapManager.PositionFinder.GetFurthestPlayerPosition());

            var spawnSubpacket = new PlayerSpawnSubpacket(this);

            Server.PacketSender.SendToAllJoined(new PlayerSpawnsPacket(spawnSubpacket));
        }

        public bool TrySpawn(Vector2 position, bool willRestoreHealth)
        {
            if (IsWaitingToSpawn)
            {
                if (PlayerState == PlayerState.RespawnDelay)
                    ReadyToRespawn();

                return false;
            }

            ForceSpawn(position, willRestoreHealth);

            return true;
        }

        public void ReadyToRespawn()
        {
            PlayerState = PlayerState.ReadyToRespawn;
            _canSpawnIn = 0f;

            SendPacket(new CanRespawnPacket());
        }

        protected virtual void ForceSpawn(Vector2 position, bool willRestoreHealth = true)
        {
            Logger.Instance.Debug($"{DebugHeader} Spawn at {position}");

            ForceEnable(true);
            Body.Position = position;
            ClearForces();

            var isDead = Health <= 0;

            if (willRestoreHealth || isDead)
                Health = PerkDetail.MaxHealth;

            if (isDead)
                Armour = PerkDetail.StartingArmour;

            foreach (var ammoSlot in AmmoInventory.Where(w => w != null))
                ammoSlot.Reload();

            PlayerState = PlayerState.Active;
            _invincibleFor = 5f;

            if (!_firstSpawnedAt.HasValue)
                _firstSpawnedAt = RoughTimerHelper.GetTimestamp();
        }

        #endregion

        #region Update

        public override void Update()
        {
            base.Update();

            Move();
            Rotate();

            if (IsShoving)
            {
                if (!_hasShoved && DateTime.UtcNow >= _shoveExecuteTime)
                    ShoveNearbyObjects();

                if (DateTime.UtcNow >= _shoveFinishTime)
                {
                    IsShoving = false;

                    ShoveFinished?.Invoke(this, EventArgs.Empty);
                }
            }

            if (_isThrowing)
            {
                _throwCountdown--;

                if (_throwCountdown <= 0)
                {
                    ExecuteThrowGrenade();

                    _isThrowing = false;
                }
            }

            if (!Server.IsPaused)
            {
                if (_canSpawnIn > 0f)
                    _canSpawnIn = Math.Max(_canSpawnIn - (1f / GameServer.Framerate), 0f);

                if (_invincibleFor > 0f)
                    _invincibleFor = Math.Max(_invincibleFor - (1f / GameServer.Framerate), 0f);
            }

            if (PlayerState == PlayerState.RespawnDelay && _canSpawnIn <= 0f)
                PlayerState = PlayerState.ReadyToRespawn;

            PhysicsCorrector.ApplyCorrection();
        }

        private void Rotate()
        {
            if (IsDragging)
            {
                var diff = MathHelper.WrapAngle(TargetRotation - Body.Rotation);

                if (Math.Abs(diff) >= 0.0001f)
                    Body.AngularVelocity = diff * 60f;

                return;
            }

            if (Math.Abs(Body.Rotation - TargetRotation) < 0.0001f)
                return;

            SetRotation(TargetRotation);
        }

        private void SetRotation(float rotation)
        {
            Body.Rotation = rotation;
            Body.Awake = true;
        }

        protected void FireCurrentWeapon(WeaponDetail altWeaponDetail = null)
        {
            CurrentWeapon.Fire(DebugHeader);
            Shots++;

            Server.NotifyOfSound(SoundEffectType.Gunshot, this);

            var detail = altWeaponDetail ?? CurrentWeapon.Detail;
            Server.GameObjects.NotifyOfStateChange(this, detail.ObjectState);
        }

        public void ReloadWeapon(ReloadPacket packet)
        {
            if (packet.WeaponIndex < 0 || packet.WeaponIndex >= AmmoInventory.TotalSlots)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to reload invalid weapon ({packet.WeaponIndex})");
                return;
            }

            if (packet.WeaponIndex != WeaponIndex)
            {
                if (AmmoInventory[packet.WeaponIndex] == null)
                {
                    Logger.Instance.Warn($"{DebugHeader} Tried to reload empty weapon ({packet.WeaponIndex})");
                    return;
                }

                WeaponIndex = packet.WeaponIndex;
            }

            CurrentWeapon.Reload();

            Server.NotifyOfSound(SoundEffectType.PistolReload, this);
            Server.GameObjects.NotifyOfStateChange(this, MiscHelper.GetObjectStateFromReloadState(packet.ReloadState));
        }

        public void SelectWeapon(SelectWeaponPacket packet)
        {
            if (packet.WeaponIndex < 0 || packet.WeaponIndex >= AmmoInventory.TotalSlots)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to select invalid weapon ({packet.WeaponIndex})");
                return;
            }

            if (AmmoInventory[packet.WeaponIndex] == null)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to select empty weapon ({packet.WeaponIndex})");
                return;
            }

            if (packet.WeaponIndex == WeaponIndex)
                return;

            WeaponIndex = packet.WeaponIndex;

            Server.GameObjects.NotifyOfStateChange(this, ObjectState.PlayerSwitchedGun);
        }

        public void DropAmmo(DropAmmoPacket packet)
        {
            if (packet.WeaponIndex < 0 || packet.WeaponIndex >= AmmoInventory.TotalSlots)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to drop ammo from invalid weapon ({packet.WeaponIndex})");
                return;
            }

            var ammoSlot = AmmoInventory[packet.WeaponIndex];

            if (ammoSlot == null)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to drop ammo from empty weapon ({packet.WeaponIndex})");
                return;
            }

            if (ammoSlot.Detail.AssociatedPowerUp == null)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to drop ammo from non-power-up weapon ({packet.WeaponIndex})");
                return;
            }

            if (packet.AmmoCount <= 0)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to drop invalid ammo count ({packet.AmmoCount})");
                return;
            }

            var ammoLeftToUse = packet.AmmoCount;

            if (ammoSlot.AdditionalAmmo > 0)
            {
                var additionalAmmoUsed = Math.Min(ammoSlot.AdditionalAmmo, ammoLeftToUse);
                ammoSlot.AdditionalAmmo -= additionalAmmoUsed;
                ammoLeftToUse -= additionalAmmoUsed;
            }

            if (ammoLeftToUse > 0 && ammoSlot.ClipAmmo > 0)
            {
                var clipAmmoUsed = Math.Min(ammoSlot.ClipAmmo, ammoLeftToUse);
                ammoSlot.ClipAmmo -= clipAmmoUsed;
                ammoLeftToUse -= clipAmmoUsed;
            }

            if (ammoLeftToUse > 0)
                Logger.Instance.Error($"{DebugHeader} Didn't have enough ammo to drop! (short by {ammoLeftToUse} / {packet.AmmoCount})");

            var ammoDropped = packet.AmmoCount - ammoLeftToUse;

            if (ammoDropped <= 0)
                return;

            var startPosition = FindThrowStartPosition(PowerUp.CanCollideWithWhenThrownFunc, desiredStartDistance: 0.75f, minimumClearanceDistance: 0.75f);

            Server.SpawnThrownPowerUp(ammoSlot.Detail.AssociatedPowerUp.Value, startPosition, this, packet.TargetPosition, ammoDropped);
            Server.GameObjects.NotifyOfStateChange(this, ObjectState.PlayerDroppedAmmo);
        }

        public void ThrowGrenade(ThrowGrenadePacket packet)
        {
            if (PipeBombCount <= 0)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to throw a grenade, but they don't have any!");
                return;
            }

            if (_isThrowing)
            {
                Logger.Instance.Warn($"{DebugHeader} Tried to throw a grenade, but they're currently throwing one!");
                return;
            }

            var tickAge = Server.TickManager.GetTickAge(packet.ServerTickId) - 1; // -1 because client is 1 tick behind server
            tickAge = Math.Max(tickAge, 0);

            _isThrowing = true;
            _throwCountdown = 10 - tickAge; // 1/6th second
            _throwTarget = packet.TargetPosition;

            PipeBombCount = 0;

            Server.GameObjects.NotifyOfStateChange(this, ObjectState.PlayerThrewGrenade);
        }

        private void ExecuteThrowGrenade()
        {
            var startPosition = FindThrowStartPosition(Grenade.CanCollideWithFunc, minimumClearanceDistance: 0.75f);

            var grenade = new ServerGrenade(Server, startPosition, Body.Rotation, this, _throwTarget);
            Server.GameObjects.Add(grenade);
        }

        private Vector2 FindThrowStartPosition(Func<Fixture, bool> canCollideWithFunc, float desiredStartDistance = 1f, float minimumClearanceDistance = 0.75f)
        {
            var throwDirection = MyMath.AngleToVector(Body.Rotation);
            var desiredEndPosition = Body.Position + (throwDirection * (desiredStartDistance + minimumClearanceDistance));

            var clearance = Server.PhysicsWorld.RayCastToClosest(Body.Position, desiredEndPosition, canCollideWithFunc);

            var startPosition = clearance == null
                                    ? Body.Position + (throwDirection * desiredStartDistance)
                                    : Body.Position + (throwDirection * (DistanceTo(clearance.Value.Point) - minimumClearanceDistance));

            return startPosition;
        }

        protected void StartShove(float roundTripTime = 0f)
        {
            IsShoving = true;

            _hasShoved = false;
            _shoveExecuteTime = DateTime.UtcNow.AddSeconds(ShoveDelay - roundTripTime);
            _shoveFinishTime = DateTime.UtcNow.AddSeconds(TotalShoveDuration - roundTripTime);

            Server.GameObjects.NotifyOfStateChange(this, ObjectState.PlayerShoved);
        }

        private void ShoveNearbyObjects()
        {
            _hasShoved = true;

            if (_objectToThrow != null)
            {
                ThrowObject(_objectToThrow);
                _objectToThrow = null;

                return;
            }

            var hasHit = false;

            foreach (var contactEdge in Body.ContactList.GetEnumerator())
            {
                var contact = contactEdge.Contact;

                if (!contact.IsTouching || !contact.Contains(Body.FixtureList[2]))
                    continue;

                var otherBody = contactEdge.Other;

                if (_otherBodies.Contains(otherBody))
                    continue;

                _otherBodies.Add(otherBody);

                if (otherBody.UserData is GameObject gameObject && gameObject is IDamageable damageable)
                {
                    hasHit = true;

                    var difference = otherBody.Position - Body.Position;

                    #if DEBUG || DEBUGBUILD

                    if (!difference.IsFinite())
                        Logger.Instance.Warn($"Shove vector not finite! Vector={difference} (Player={Body.Position}, Target={otherBody.Position})");

                    #endif

                    if (!(gameObject is Player))
                        gameObject.ApplyKnockback(difference.Resized(PerkDetail.ShoveForce));

                    var damageDetail = new DamageDetail(DamageType.Shove, PerkDetail.ShoveDamage)
                    {
                        StunLength = PerkDetail.ShoveStunDuration,
                        DamagedBy = this,
                        ContactPoint = otherBody.Position,
                        ContactAngle = difference.VectorToAngle()
                    };

                    damageable.Damage(damageDetail);
                }
            }

            _otherBodies.Clear();

            if (hasHit)
                NotifyOfLocalStateChange(ObjectState.PlayerShoved);
        }

        protected virtual void NotifyOfLocalStateChange(ObjectState state) { }

        private void ThrowObject(GameObject gameObject)
        {
            var difference = gameObject.Body.Position - Body.Position;
            gameObject.ApplyKnockback(difference.Resized(60f));

            (gameObject as IManageableAuthority)?.AuthorityManager.IgnoreAuthorityFor(1f);
        }

        #endregion

        public float DistanceFromCamera(Vector2 position) => Vector2.Distance(position, CameraPosition);

        #region Power-ups

        private bool IsDemoUser { get; }

        public override bool CanPickUpPowerUp(PowerUp powerUp)
        {
            if (IsDemoUser && !powerUp.PowerUpDetail.IsInDemo)
                return false;

            return base.CanPickUpPowerUp(powerUp);
        }
        
        public virtual void PickUpPowerUp(ServerPowerUp powerUp, string owner)
        {
            var message = $"You got {powerUp.PowerUpDetail.Name}";

            if (powerUp.Value > 0)
                message += $" (x{powerUp.Value})";

            if (!string.IsNullOrEmpty(owner))
                message += $" from {owner}";

            message += "!";

            Server.SendMessageToPlayer(message, this);

            _pickUpPowerUpStrategy[powerUp.Type].Invoke(powerUp);
        }

        private void PickUpHealth()
        {
            Health = Math.Min(Health + HealthPowerUpIncrement, PerkDetail.MaxHealth);
        }

        private void PickUpArmour()
        {
            Armour = Math.Min(Armour + ArmourPowerUpIncrement, PerkDetail.MaxArmour);
        }

        public void PickUpWeapon(ServerPowerUp powerUp, WeaponType type)
        {
            var slotIndex = AmmoSlots[type];

            if (AmmoInventory[slotIndex] == null)
                AmmoInventory.InitialiseAmmoSlot(slotIndex, type);

            var wasOutOfAmmo = AmmoInventory[slotIndex].IsOutOfAmmo;
            var ammoBeforeClips = AmmoInventory[slotIndex].AdditionalAmmo;

            if (powerUp?.Value > 0)
                AmmoInventory[slotIndex].AddAmmo(powerUp.Value);
            else
                AmmoInventory[slotIndex].AddAmmoClip();

            var ammoGiven = AmmoInventory[slotIndex].AdditionalAmmo - ammoBeforeClips;

            if (wasOutOfAmmo)
                AmmoInventory[slotIndex].Reload();

            if (ammoGiven > 0)
                SendPacket(new GiveAmmoPacket(type, ammoGiven, powerUp));

            AmmoAcquired?.Invoke(this, EventArgs.Empty);
        }

        private void PickUpPipeBomb(PowerUp powerUp)
        {
            PipeBombCount = 1;

            SendPacket(new GiveBombPacket(powerUp));
        }

        #endregion

        #region Lifecycle

        public void ReadyToJoin()
        {
            IsReadyToJoin = true;
        }

        public void JoinedServer()
        {
            HasJoined = true;
        }

        #endregion

        #region Drag

        public void DragObject(RequestDragPacket packet)
        {
            Logger.Instance.Debug($"{DebugHeader} DragObject: {packet.ObjectId}");

            if (!IsEnabled)
            {
                Logger.Instance.Debug($"{DebugHeader} DragObject: Player is disabled!");
                return;
            }

            if (DraggedObject != null)
            {
                Logger.Instance.Debug($"{DebugHeader} DragObject: Already dragging object #{DraggedObject.Id}");
                return;
            }

            var gameObject = Server.GameObjects.Find(packet.ObjectId);

            if (gameObject == null)
            {
                Logger.Instance.Warn($"{DebugHeader} DragObject: Object #{packet.ObjectId} not found!");
                return;
            }

            var draggable = gameObject as IDraggable;

            if (draggable == null)
            {
                Logger.Instance.Warn($"{DebugHeader} DragObject: Object #{packet.ObjectId} ({gameObject.GetType().Name}) not draggable!");
                return;
            }

            if (draggable.Dragger != null && draggable.Dragger != this)
            {
                Logger.Instance.Debug($"{DebugHeader} DragObject: Object #{packet.ObjectId} already being dragged by player #{draggable.Dragger.Id}");
                return;
            }

            DraggedObject = draggable;
            DraggedObject.Dragger = this;

            var difference = gameObject.Body.Position - Body.Position;
            SetRotation(difference.VectorToAngle());

            const float minDragDistance = 0.03125f;
            const float maxDragDistance = 0.125f;

            float dragDistance;

            var fixtureDistance = Body.FixtureList[0].DistanceBetween(gameObject.Body.FixtureList[0]);

            if (fixtureDistance < minDragDistance)
            {
                dragDistance = SeparateFrom(gameObject, difference, fixtureDistance, minDragDistance);
            }
            else if (fixtureDistance > maxDragDistance)
            {
                dragDistance = SeparateFrom(gameObject, difference, fixtureDistance, maxDragDistance);
            }
            else
            { 
                Logger.Instance.Debug($"{DebugHeader} DragObject: Within distance threshold ({fixtureDistance})");
                dragDistance = fixtureDistance;
            }

            CapDraggedObjectMass((GameObject)DraggedObject);

            _draggedObjectJoint = JointFactory.CreateWeldJoint(Server.PhysicsWorld, Body, gameObject.Body, Body.Position, Body.Position, true);
            _draggedObjectJoint.CollideConnected = true;

            var objectRotationDifference = gameObject.Body.Rotation - Body.Rotation;
            SendPacket(new ConfirmDragPacket(packet.ObjectId, dragDistance, objectRotationDifference));
            Server.GameObjects.NotifyOfEvent(this, ReliableObjectEventType.PlayerBeginDrag);
        }

        public void EndDrag(EndDragPacket packet = null)
        {
            Logger.Instance.Debug($"{DebugHeader} EndDrag ({DraggedObject?.Id})");

            if (_draggedObjectJoint != null)
            {
                Server.PhysicsWorld.RemoveJoint(_draggedObjectJoint);
                _draggedObjectJoint = null;
            }

            if (DraggedObject == null)
                return;

            RestoreDraggedObjectMass((GameObject)DraggedObject);

            Server.GameObjects.NotifyOfEvent(this, ReliableObjectEventType.PlayerEndDrag);

            if (packet?.IsThrown == true)
            {
                _objectToThrow = DraggedObject as GameObject;
                StartShove(Math.Max(Server.TickManager.GetTickAge(packet.ServerTickId) - 1, 0) / (float)GameServer.Framerate);
            }

            DraggedObject.Dragger = null;
            DraggedObject = null;
        }

        #endregion

        public override void ApplyKnockback(Vector2 force)
        {
            base.ApplyKnockback(force);
            
            SendPacket(new ApplyKnockbackPacket(force));
        }

        public virtual void SendPacket(IPacket packet) { }

        public override void Dispose()
        {
            if (IsDragging)
                EndDrag();

            base.Dispose();
        }
    }
}
