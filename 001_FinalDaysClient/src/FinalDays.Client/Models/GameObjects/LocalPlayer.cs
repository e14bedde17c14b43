using System;
using System.Collections.Generic;
using System.Linq;
using FarseerPhysics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Factories;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.Score;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Perks;
using FinalDays.Common.Models.Stats;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Damage;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.PhysicsCorrector;

namespace FinalDays.Client.Models.GameObjects
{
    internal class LocalPlayer : ClientPlayer
    {
        private readonly GameWorld _gameWorld;
        private readonly InteractableObjectFinder _interactableObjectFinder;

        private int _firingDelayCounter;
        private int _weaponSelectDelayCounter;

        private bool _isReloading;
        private float _reloadElapsed;
        private int _nextReloadState;
        private bool _willContinueReloading;

        private bool _isShoving;
        private DateTime _shoveFinishTime;

        public bool IsReloading => _isReloading;
        public float ReloadProgress => _isReloading ? Math.Min(_reloadElapsed / ReloadDuration, 1) : 0f;
        public float ReloadFlash { get; private set; }

        private readonly List<PlayerInputs> _inputHistory;

        public IReadOnlyList<PlayerInputs> InputHistory => _inputHistory;

        private float _lastRotation;

        public event EventHandler<ObjectState> StateChanged;
        public event EventHandler<ReliableObjectEventType> EventOccurred;

        private readonly BulletHitCalculator _bulletHitCalculator;

        public override PlayerInputs InputState
        {
            get => base.InputState;
            set
            {
                // Shift the inputs
                _inputHistory.RemoveAt(_inputHistory.Count - 1);
                _inputHistory.Insert(0, value);

                base.InputState = value;
            }
        }

        private readonly HashSet<PowerUpType> _receivedItems = new HashSet<PowerUpType>();

        // Control response support
        private float _indicatorRotation;
        private readonly AimingAccuracyManager _aimingAccuracyManager;
        public float IndicatorRotation => _indicatorRotation;
        public float AimingAngleVariation => _aimingAccuracyManager.AimingAngleVariation;

        private bool _hasCompletedSpins;
        private float _totalSpinRotation;
        private readonly List<int> _weaponSelections = new List<int> { 0 };
        private int _noSpinCount;

        private WeldJoint _draggedObjectJoint;
        private float _dragRotationSpeed;

        public override int WeaponIndex
        {
            get => base.WeaponIndex;
            protected set
            {
                // Mark the item as no longer selected
                if (_weaponSelections.Contains(WeaponIndex))
                {
                    _weaponSelections.Remove(WeaponIndex);
                }

                // Record the item being selected (CurrentWeapon may be initialized to null)
                if (CurrentWeapon != null)
                {
                    _weaponSelections.Add(WeaponIndex);
                }

                // Remove the item to be selected for the next selection routine
                if (_weaponSelections.Contains(value))
                {
                    _weaponSelections.Remove(value);
                }

                base.WeaponIndex = value;
            }
        }

        public override int Ping
        {
            get => GetPing(_gameWorld.PingTracker.Average);
            set { }
        }

        public override int Jitter
        {
            get => Convert.ToInt32(_gameWorld.PingTracker.AverageAbsoluteDeviation);
            set { }
        }

        protected override Color TrailColor => CurrentWeapon.Detail.TrailColor;

        public GameObject DraggedObject { get; private set; }
        public override bool IsDragging => DraggedObject != null;

        public override int TotalAmmoClips { get => AmmoInventory.TotalClips; set { } }
        public override float CanSpawnIn => _gameWorld.CanRespawnIn ?? 0f;

        protected override string SanitizedName => "Local Player";

        public LocalPlayer(int id, GameWorld gameWorld, PerkType perkType) : base(id, gameWorld, Vector2.Zero, 0f, perkType)
        {
            _gameWorld = gameWorld;
            PhysicsCorrector = new LocalPlayerPhysicsCorrector(this, gameWorld.TickManager);
            _interactableObjectFinder = new InteractableObjectFinder(_gameWorld.PhysicsWorld, this);

            _inputHistory = new List<PlayerInputs>(8);
            for (int i = 0; i < 8; i++)
            {
                _inputHistory.Add(PlayerInputs.None);
            }

            _bulletHitCalculator = new BulletHitCalculator(_gameWorld.PhysicsWorld, this);
            _aimingAccuracyManager = new AimingAccuracyManager(this);

            ForceEnable(false);

            _lastRotation = Body.Rotation;
        }

        public void AimAtRelativePosition(Vector2 relativePosition)
        {
            if (relativePosition.LengthSquared() <= 0)
                return;

            // The target rotation
            float targetRotation = relativePosition.VectorToAngle();

            AimInDirection(targetRotation);
        }

        private void AimInDirection(float targetRotation)
        {
            // The shortest angle between the two
            float difference = MathHelper.WrapAngle(targetRotation - Body.Rotation);

            if (Math.Abs(difference) < 0.0001f)
                return;

            if (IsDragging)
            {
                // Warning: Limitation in the Farseer Physics library
                // https://farseerphysics.codeplex.com/SourceControl/threads/13916acc-7e31-4b2d-adc9-95a42e431169/
                // Lerping rotations works well for static bodies
                Body.AngularVelocity = (float)Math.Sign(difference) * Math.Min(Math.Abs(difference) * 60, _dragRotationSpeed);
            }
            else
            {
                if (Math.Abs(difference) <= MathHelper.ToRadians(15))
                {
                    // Snap the player directly to the rotation
                    SetRotation(targetRotation);
                }
                else
                {
                    // Turn the player counter/clockwise by at most 15 degrees
                    SetRotation(Body.Rotation + Math.Sign(difference) * MathHelper.ToRadians(15));
                }
            }
        }

        private void SetRotation(float rotation)
        {
            this.Body.Rotation = rotation;
            this.Body.Awake = true;
        }

        public void Attack(bool wasButtonPressed, bool isButtonDown)
        {
            if (IsDragging)
            {
                ReleaseObject();
            }

            if (_isReloading && ReloadState < 2 && !CurrentWeapon.IsClipEmpty)
            {
                // The weapon's clip is not empty, so stop reloading
                this.ResetReload();
            }

            if (!CanAttack)
            {
                // Already reloading
                return;
            }

            if (!CurrentWeapon.Detail.IsTimeToFire(wasButtonPressed, isButtonDown, _firingDelayCounter))
            {
                // Not yet time to fire
                return;
            }

            if (this.CurrentWeapon.IsClipEmpty)
            {
                // Begin reloading
                this.ReloadWeapon();
                return;
            }

            CurrentWeapon.Fire(null);
            _firingDelayCounter = 0;

            _gameWorld.PlayerInputState.TurnLeftMotorOnFor(CurrentWeapon.Detail.VibrationTime);

            // Animate weapon fire
            AnimateGunFire(CurrentWeapon.Detail.ObjectState);

            // Make gunshot noise
            PlayGunshotSound(CurrentWeapon.Detail.ObjectState);

            // Announce to the server
            StateChanged?.Invoke(this, CurrentWeapon.Detail.ObjectState);

            // Create bullet splat objects
            // Use an estimated capacity to prevent the list from unnecessarily growing
            var collisionDetails = new List<CollisionDetail>(CurrentWeapon.Detail.ProjectilesPerShot);
            for (int i = 0; i < CurrentWeapon.Detail.ProjectilesPerShot; i++)
            {
                BulletFireDetail fireDetail = _bulletHitCalculator.FireBullet(AimingAngleVariation);

                CollisionDetail collisionDetail = fireDetail.CollisionDetail;
                bool hasEnd = collisionDetail != null;
                Vector2 stopPosition = fireDetail.StopPosition;

                if (CurrentWeapon.Detail.IsExplosive)
                {
                    // Explosives do not damage here because the explosion will when it happens
                    if (collisionDetail == null)
                    {
                        collisionDetail = new CollisionDetail(null, fireDetail.EndPosition, fireDetail.Angle);
                    }

                    collisionDetails.Add(collisionDetail);
                    hasEnd = false; // Void detail
                }
                else if (collisionDetail?.CollidedWith != null)
                {
                    collisionDetails.Add(collisionDetail);

                    if (collisionDetail.CollidedWith is Npc || collisionDetail.CollidedWith is Player)
                    {
                        // This is to match the server logic
                        int particleCount = MathHelper.Clamp(DamageCalculator.Calculate(CurrentWeapon.Detail, collisionDetail.HitDistance) / 20, 1, 8);
                        _gameWorld.WorldManager.PlaySharedBloodSprayEffect(collisionDetail.HitPoint, collisionDetail.Angle, particleCount);

                        hasEnd = false; // Void detail

                        // Shorten the bullet track length as the bullet is considered as
                        // "stopped" by a hostile entity or an obstruction
                        stopPosition = collisionDetail.HitPoint;
                    }
                }

                // Create the bullet trail
                var ammoDetail = _gameWorld.LocalPlayer.CurrentWeapon.Detail;
                var bulletTrail = _gameWorld.Map.SplatPool.CreateBulletTrail(fireDetail.StartPosition, stopPosition, fireDetail.Angle, ammoDetail, hasEnd);
                _gameWorld.Map.AirSplats.Add(bulletTrail);
            }

            _aimingAccuracyManager.ApplyFiringPenalty();

            // Send the fire packet
            _gameWorld.PacketSender.Send(new AttackPacket(this, collisionDetails));
        }

        public bool CanAttack => !_isReloading && !_isShoving && !IsDragging;

        public void AltAttack()
        {
            if (_isShoving)
            {
                return;
            }

            StartShove();

            AnimateShove();
            StateChanged?.Invoke(this, ObjectState.Melee);

            if (IsDragging)
            {
                // Special AltAttack logic: releasing objects
                ReleaseObject(isThrown: true);
            }
            else
            {
                _gameWorld.PacketSender.Send(new AltAttackPacket(_gameWorld.ServerTickManager.TickId));
            }
        }

        private void StartShove()
        {
            _isShoving = true;
            _shoveFinishTime = DateTime.UtcNow.AddSeconds(TotalShoveDuration);

            if (_isReloading)
            {
                _isReloading = false;

                // Continue reloading where it was left off after shoving
                _nextReloadState = MathHelper.Clamp(ReloadState, 1, 4);
                _willContinueReloading = true;
            }
        }

        public void ReloadWeapon()
        {
            if (IsDragging)
            {
                ReleaseObject();
            }

            if (_isReloading)
            {
                // Already reloading
                return;
            }

            // Set the flag to resume reload on bash finish
            if (_isShoving)
            {
                if (!_willContinueReloading)
                {
                    _willContinueReloading = true;
                    _nextReloadState = 1;
                }

                return;
            }

            if (this.CurrentWeapon.IsOutOfAmmo)
            {
                AmmoInventory.ClearSlot(WeaponIndex);
                IgnoreWeaponSelectDelay();
                SelectPreviousWeapon(true);
                return;
            }

            if (!CurrentWeapon.CanReload)
            {
                // Already at max clip size
                return;
            }

            // Begin reload
            _isReloading = true;
            _reloadElapsed = GetElapsedReloadFromState(_nextReloadState);
            _willContinueReloading = false;

            AnimateReload(_nextReloadState);
            StateChanged?.Invoke(this, MiscHelper.GetObjectStateFromReloadState(_nextReloadState));
            _gameWorld.PacketSender.Send(new ReloadPacket(this, _nextReloadState));
        }

        private void IgnoreWeaponSelectDelay()
        {
            _weaponSelectDelayCounter = int.MaxValue;
        }

        public void SelectPreviousWeapon(bool isAutoSwitch = false)
        {
            int toSelect = GetPreviousWeaponIndex(isAutoSwitch);
            SelectWeapon(toSelect);
        }

        public int GetPreviousWeaponIndex(bool isAutoSwitch = false)
        {
            int toSelect = WeaponIndex;
            do
            {
                toSelect--;

                if (toSelect < 0)
                {
                    toSelect = AmmoInventory.TotalSlots - 1;
                }
            } while (AmmoInventory[toSelect] == null || isAutoSwitch && AmmoInventory[toSelect].Detail.IsExplosive);

            return toSelect;
        }

        public void SelectNextWeapon()
        {
            int toSelect = GetNextWeaponIndex();
            SelectWeapon(toSelect);
        }

        public int GetNextWeaponIndex()
        {
            int toSelect = WeaponIndex;
            do
            {
                toSelect++;

                if (toSelect >= AmmoInventory.TotalSlots)
                {
                    toSelect = 0;
                }
            } while (AmmoInventory[toSelect] == null);

            return toSelect;
        }

        public void SelectLastWeapon()
        {
            _weaponSelections.RemoveAll(index => AmmoInventory[index] == null);

            if (_weaponSelections.IsNotEmpty())
            {
                SelectWeapon(_weaponSelections.Last());
            }
            else
            {
                // This should not happen
                Logger.Instance.Debug("SelectLastWeapon: History is empty");
            }
        }

        public void SelectWeapon(int index)
        {
            // Validate the index
            if (index < 0 || index >= AmmoInventory.TotalSlots)
            {
                Logger.Instance.Warn($"SelectWeapon: Invalid index ({index})");
                return;
            }

            if (index == WeaponIndex)
            {
                return;
            }

            // We cannot switch to empty slots
            if (AmmoInventory[index] == null)
            {
                Logger.Instance.Debug($"SelectWeapon: Empty index ({index})");
                return;
            }

            if (CurrentWeapon?.IsOutOfAmmo ?? false)
            {
                // As a courtesy, free the slot upon switch
                AmmoInventory.ClearSlot(WeaponIndex);
            }
            else if (_weaponSelectDelayCounter < 15)
            {
                // Not yet time to switch weapons
                return;
            }

            // Make the actual switch
            WeaponIndex = index;
            _weaponSelectDelayCounter = 0;
            _firingDelayCounter = 0; // There is no delay in switching to the next firing mode

            ResetReload();
            _aimingAccuracyManager.ApplyAmmoSwitchPenalty();

            AnimateSwitch();
            StateChanged?.Invoke(this, ObjectState.Switch);
            _gameWorld.SoundEffectManager.Play(SoundEffectType.Switch);
            // Splat bonus
            var bonusDetail = new BonusDetail(CurrentWeapon.Detail.UpperName, new Color(255, 255, 224), 1.5f, 1.5f);
            _gameWorld.Map.TopMostSplats.Add(_gameWorld.Map.SplatPool.CreateBonusSplat(this, 0f, bonusDetail));
            _gameWorld.PacketSender.Send(new SelectWeaponPacket(this));
        }

        public void DropAmmo()
        {
            if (_isReloading || _isShoving || IsDragging)
            {
                return;
            }

            if (this.CurrentWeapon.Detail.IsAmmoInfinite)
            {
                // Can't manipulate its ammo, duh!
                return;
            }

            int dropped;

            if (this.CurrentWeapon.AdditionalAmmo > 0)
            {
                dropped = Math.Min(this.CurrentWeapon.AdditionalAmmo, this.CurrentWeapon.Detail.ClipSize);
                this.CurrentWeapon.AdditionalAmmo -= dropped;
            }
            else if (this.CurrentWeapon.ClipAmmo > 0)
            {
                dropped = this.CurrentWeapon.ClipAmmo;
                this.CurrentWeapon.ClipAmmo = 0;
            }
            else
            {
                return;
            }

            AnimateLeftThrow();
            StateChanged?.Invoke(this, ObjectState.DropAmmo);
            _gameWorld.SoundEffectManager.Play(SoundEffectType.Throw);
            _gameWorld.PacketSender.Send(new DropAmmoPacket(this, _gameWorld.AimHandler.GetCrosshairWorldPosition(), dropped));
        }

        public void ThrowGrenade()
        {
            if (PipeBombCount <= 0)
            {
                return;
            }

            if (_isShoving)
            {
                return;
            }

            if (IsDragging)
            {
                ReleaseObject();
            }

            StartShove();

            AnimateRightThrow();
            StateChanged?.Invoke(this, ObjectState.ThrowGrenade);
            _gameWorld.PacketSender.Send(new ThrowGrenadePacket(_gameWorld.ServerTickManager.TickId, _gameWorld.AimHandler.GetCrosshairWorldPosition()));

            PipeBombCount = 0;
        }

        private void ResetReload()
        {
            _isReloading = false;
            _nextReloadState = 1;
            _willContinueReloading = false;

            CancelReloadAnimation();
        }

        public override bool CanPickUpPowerUp(PowerUp powerUp)
        {
            return base.CanPickUpPowerUp(powerUp);
        }

        public void ReceiveAmmo(GiveAmmoPacket packet)
        {
            Logger.Instance.Debug($"Received {packet.AmmoCount} {packet.AmmoType} ammo");

            // Find which index its associated weapon is in
            if (!Player.AmmoSlots.TryGetValue(packet.AmmoType, out int index))
            {
                Logger.Instance.Warn($"Received an invalid ammo type! ({packet.AmmoType})");
                return;
            }

            bool haventGot = AmmoInventory[index] == null;

            if (haventGot)
            {
                AmmoInventory.InitialiseAmmoSlot(index, packet.AmmoType, true);

                // We haven't received this type of ammo before.
                // Add the weapon index to the history first
                if (_weaponSelections.Contains(index))
                {
                    _weaponSelections.Remove(index);
                }

                _weaponSelections.Insert(0, index);
            }

            var ammo = AmmoInventory[index];
            var recoveringFromOutOfAmmo = ammo.IsOutOfAmmo;

            ammo.AdditionalAmmo += packet.AmmoCount;

            // We have to reload the recently acquired ammo
            // because it is not the chosen weapon (yet)
            if (recoveringFromOutOfAmmo)
            {
                ammo.Reload();
            }

            bool shouldAutoSwitch = GameOptions.AmmoAutoSwitch &&
                                    haventGot &&
                                    WeaponIndex == 0 &&
                                    !_isReloading &&
                                    !ammo.Detail.IsExplosive;

            if (shouldAutoSwitch)
            {
                IgnoreWeaponSelectDelay();
                SelectWeapon(index);
            }
            else
            {
                _gameWorld.SoundEffectManager.Play(SoundEffectType.Switch);
            }

            PowerUpType powerUpType = ammo.Detail.AssociatedPowerUp.Value;
            _gameWorld.StartPowerUpEffect(powerUpType);

            if (!_receivedItems.Contains(powerUpType))
            {
                _receivedItems.Add(powerUpType);
                _gameWorld.EnqueueFlyingTextSplat("YOU GOT " + ammo.Detail.UpperName + "!", FlyingTextSplat.AchievementColor);
            }
        }

        public override void ResetWeapons(IEnumerable<WeaponType> weapons)
        {
            base.ResetWeapons(weapons);
            ResetReload();
        }

        public void ReceiveBomb(GiveBombPacket packet)
        {
            Logger.Instance.Debug("Received pipe bomb");
            PipeBombCount = 1;

            _gameWorld.SoundEffectManager.Play(SoundEffectType.Switch);
            _gameWorld.StartPowerUpEffect(PowerUpType.PipeBomb);

            if (!_receivedItems.Contains(PowerUpType.PipeBomb))
            {
                _receivedItems.Add(PowerUpType.PipeBomb);
                _gameWorld.EnqueueFlyingTextSplat("YOU GOT A PIPE BOMB!", FlyingTextSplat.AchievementColor);
            }
        }

        public void ResetReceivedItems()
        {
            _receivedItems.Clear();
        }

        public override void BatchDraw(SpriteBatcher spriteBatcher)
        {
            if (GameOptions.ShowObjectNetworkInfo)
            {
                // Draw the network position
                spriteBatcher.Add(
                    ContentProvider.SpriteSheet["Player/Torso_Pistol/idle#0"],
                    PhysicsCorrector.RemotePosition.ToDisplayUnits(),
                    rotation: PhysicsCorrector.RemoteRotation,
                    origin: null,
                    color: Color.Black * 0.5f,
                    effects: SpriteEffects.None,
                    layerDepth: 0.501f
                );
            }

            base.BatchDraw(spriteBatcher);
        }

        public override void DrawDebug(SpriteBatch spriteBatch)
        {
            // Debug: Draw the number of rotations
            spriteBatch.DrawString(
                ContentProvider.SmallFontWithOutline,
                $"spins={_totalSpinRotation / MathHelper.TwoPi:0.000}",
                Body.Position.ToDisplayUnits(),
                Color.Yellow
            );
        }

        public override void Update()
        {
            _aimingAccuracyManager.Update();
            CheckForLikeARecordBabyAchievement();

            if (_firingDelayCounter < int.MaxValue)
            {
                _firingDelayCounter++;
            }

            if (_weaponSelectDelayCounter < int.MaxValue)
            {
                _weaponSelectDelayCounter++;
            }

            if (_isReloading)
            {
                if (!_gameWorld.IsPaused)
                {
                    _reloadElapsed += ClientConstants.DeltaTime;
                }

                if (_reloadElapsed >= ReloadDuration)
                {
                    // End reloading: Sufficient time lapsed
                    this._isReloading = false;
                    _nextReloadState = 1;

                    CurrentWeapon.Reload();
                    _aimingAccuracyManager.ApplyReloadPenalty();
                }
                else if (ReloadState >= 2 && !CurrentWeapon.IsClipEmpty)
                {
                    // Force remaining rounds out
                    CurrentWeapon.EmptyClip();
                }
            }

            if (_isShoving && DateTime.UtcNow >= _shoveFinishTime)
            {
                _isShoving = false;

                _aimingAccuracyManager.ApplyShovePenalty();

                if (_willContinueReloading)
                {
                    ReloadWeapon();
                }
            }

            // Indicator sway animation
            _indicatorRotation = (_indicatorRotation + 0.06f) % MathHelper.TwoPi;

            if (ReloadFlash > 0f)
            {
                ReloadFlash = Math.Max(ReloadFlash - 1f / 12, 0f);
            }

            base.Update();
        }

        /// <summary>
        /// Records the spinning achievement when the user keeps spinning for more than 33.333 turns
        /// </summary>
        private void CheckForLikeARecordBabyAchievement()
        {
            if (_hasCompletedSpins)
            {
                return;
            }

            // This results in a positive value for counter-clockwise rotation (since Y is inverted),
            // and a negative value for clockwise. This is the same convention used by SpriteBatch.
            float deltaRotation = MathHelper.WrapAngle(Body.Rotation - _lastRotation);

            _lastRotation = Body.Rotation;

            if (deltaRotation > 0f)
            {
                _totalSpinRotation += deltaRotation;
                _noSpinCount = 0;

                if (_totalSpinRotation > MathHelper.TwoPi * 33.333f)
                {
                    // Spun around more than 33 times
                    StatHelper.SetAchievement(AchievementType.LikeARecordBaby);
                    _hasCompletedSpins = true;
                }
            }
            else
            {
                _noSpinCount++;

                if (_noSpinCount >= 30)
                {
                    // Not spinning anymore, reset the counter
                    _totalSpinRotation = 0f;
                }
                else
                {
                    // Continue adding up the negative rotation
                    _totalSpinRotation += deltaRotation;
                }
            }
        }

        protected override void IncrementReloadState()
        {
            base.IncrementReloadState();

            if (ReloadState <= 4)
            {
                ReloadFlash = 1f;
            }
        }

        public int GetPing(float value)
        {
            if (_gameWorld.Client.ConnectionStatus != Lidgren.Network.NetConnectionStatus.Connected)
            {
                return 16383;
            }

            // The ping tracker might not initialized yet upon joining the server
            if (_gameWorld.PingTracker.SampleCount == 0)
            {
                return 16383;
            }

            int ping = Convert.ToInt32(value);
            if (ping < 0)
            {
                return 16383;
            }

            return ping;
        }

        public GameObject GetInteractObject()
        {
            // You can't drag while you're not spawned
            if (!IsEnabled)
            {
                return null;
            }

            if (DraggedObject != null)
            {
                return DraggedObject;
            }

            return _interactableObjectFinder.FindClosest();
        }

        public void Interact(GameObject interactObject)
        {
            if (IsDragging)
            {
                ReleaseObject();
                return;
            }

            if (interactObject is IDraggable)
            {
                // This method needs an interactObject as Player currently needs to identify
                // which client should receive a ConfirmDragPacket. If the ConfirmDragPacket
                // was to be sent to all nearby clients, which is logical (i.e. it's a "public
                // event"), it might be thought that a player has more than one dragged object
                // by accident, even though a drag rejection would cause such confusion
                // instantly.
                if (CanDrag(interactObject))
                {
                    RequestDrag(interactObject);
                }
            }
            else if (interactObject is IInteractable interactable)
            {
                Logger.Instance.Debug($"Interact: {interactObject.GetType().Name} (ID #{interactObject.Id})");

                interactable.Interact(this);
                _gameWorld.PacketSender.Send(new InteractPacket(interactObject.Id));
            }
            else
            {
                Logger.Instance.Debug("Interact: No nearby interactable object!");
            }
        }

        public bool CanDrag(GameObject gameObject)
        {
            if (!(gameObject is IDraggable) || !gameObject.IsEnabled)
            {
                return false;
            }

            // Cannot drag while reloading or shoving
            if (_isReloading || _isShoving)
            {
                return false;
            }

            if (Math.Abs(RelativeAngleTo(gameObject)) > MathHelper.PiOver4)
            {
                // Too awkward a position to grab the object
                return false;
            }

            if (Body.FixtureList[0].DistanceBetween(gameObject.Body.FixtureList[0]) > 0.5f)
            {
                // In the very unlikely event that the server Player is close enough
                // to grab the object, but the client one is still warping,
                // the client likely won't be able to grab the object
                return false;
            }

            return true;
        }

        private void RequestDrag(GameObject gameObject)
        {
            Logger.Instance.Debug($"LocalPlayer.RequestDrag: {gameObject.Id} ({gameObject.GetType().Name})");

            // Send the request
            _gameWorld.PacketSender.Send(new RequestDragPacket(gameObject.Id));
        }

        public void DragObject(ConfirmDragPacket packet)
        {
            Logger.Instance.Debug($"LocalPlayer.DragObject: {packet.ObjectId} (distance={packet.Distance})");

            // Find the object to drag
            GameObject gameObject = _gameWorld.GameObjects.Find(packet.ObjectId);
            if (gameObject == null)
            {
                Logger.Instance.Warn($"LocalPlayer.DragObject: Object #{packet.ObjectId} not found!");
                return;
            }

            // Ensure its draggable
            if (!(gameObject is IDraggable draggable))
            {
                Logger.Instance.Warn($"LocalPlayer.DragObject: Object #{packet.ObjectId} ({gameObject.GetType().Name}) not draggable!");
                return;
            }

            if (DraggedObject != null)
            {
                Logger.Instance.Warn($"LocalPlayer.DragObject: Already dragging object #{packet.ObjectId}!");
                ReleaseObject(false, false);
            }

            // Determine the relative position from Player to DraggedObject
            DraggedObject = gameObject;
            draggable.Dragger = this;

            var relativePosition = gameObject.Body.Position - this.Body.Position;

            // Snap the dragger towards the dragged object
            SetRotation(relativePosition.VectorToAngle());

            // Make the dragged object face the same direction as the dragger
            gameObject.Body.Rotation = MathHelper.WrapAngle(Body.Rotation + packet.RelativeRotation);

            // Attempt to pull it out of collision
            SeparateFrom(gameObject, relativePosition, packet.Distance);

            CapDraggedObjectMass(DraggedObject);

            // Connect them together
            _draggedObjectJoint = JointFactory.CreateWeldJoint(_gameWorld.PhysicsWorld, Body, gameObject.Body,
                Body.Position, Body.Position, true);
            _draggedObjectJoint.CollideConnected = true;

            // This is a circular arc that has two different velocities at the same time,
            // on the border and the center of the circle respectively. The circumference
            // is MathHelper.TwoPi * r, but this should not be used as the distance because
            // the object doesn't move the circumference exactly in one cycle. The actual
            // speed at which the dragged object moves is MasterAngularSpeed / m where m
            // is the mass. By tracing back with the formula
            //      MasterAngularSpeed = w * (1 + m / 11.57) * d
            // We can then derive the dragged object's angular speed w as
            //      w = MasterAngularSpeed / ((1 + m / 11.57) * d)
            float dragDistanceCircumference = MathHelper.TwoPi * Vector2.Distance(Body.Position, DraggedObject.Body.Position);
            float dragLinearVelocity = RunSpeed / (1f + DraggedObject.Body.Mass / 11.57f);
            _dragRotationSpeed = dragLinearVelocity / dragDistanceCircumference * MathHelper.TwoPi;
            Logger.Instance.Debug($"Drag rotation speed = {_dragRotationSpeed} rad/s ({dragLinearVelocity} unit/s)");

            EventOccurred?.Invoke(this, ReliableObjectEventType.PlayerStartDrag);
        }

        public void ReleaseObject(bool isThrown = false, bool willNotifyServer = true)
        {
            Logger.Instance.Debug($"LocalPlayer.ReleaseObject ({DraggedObject?.Id}, isThrown={isThrown}, willNotifyServer={willNotifyServer})");

            if (_draggedObjectJoint != null)
            {
                _gameWorld.PhysicsWorld.RemoveJoint(_draggedObjectJoint);
                _draggedObjectJoint = null;
            }

            if (DraggedObject == null)
            {
                return;
            }

            RestoreDraggedObjectMass(DraggedObject);

            if (willNotifyServer)
            {
                // Send release request
                _gameWorld.PacketSender.Send(new EndDragPacket(isThrown, _gameWorld.ServerTickManager.TickId));
            }

            EventOccurred?.Invoke(this, ReliableObjectEventType.PlayerStopDrag);

            if (DraggedObject is IDraggable draggable)
            {
                draggable.Dragger = null;
            }
            DraggedObject = null;
        }

        public void PopulateOwnedObjectsInto(List<GameObject> destination)
        {
            for (ContactEdge contact = Body.ContactList; contact != null; contact = contact.Next)
            {
                if (!(contact.Other.UserData is GameObject gameObject))
                {
                    continue;
                }

                if (gameObject is IOwnableObject && !destination.Contains(gameObject))
                {
                    destination.Add(gameObject);
                }
            }
        }

        public override void Spawn(PlayerSpawnSubpacket packet)
        {
            _gameWorld.Camera.ForcePosition(packet.Position);
            _gameWorld.Map.HasReceivedJoin = true;

            base.Spawn(packet);

            // Ensure that the sprite begins at idle stage on spawn
            this._firingDelayCounter = 0;

            // Hide the rankings board
            _gameWorld.HideRankings();

            _gameWorld.StartSpawnEffect();

            // Spawn purposely soft restarts the music
            SongManager.Instance.StartQueue();
        }

        public override void Disable(bool wasKilled)
        {
            base.Disable(wasKilled);

            if (IsDragging)
            {
                ReleaseObject(willNotifyServer: true);
            }

            _gameWorld.CanRespawnIn = GlobalOptions.RespawnDelay;

            // Cycling the camera is allowed shortly after
            _gameWorld.Camera.CycleAvailableAt = DateTime.UtcNow.AddSeconds(GlobalOptions.IsExhibitMode ? 10 : 2.5);

            if (GlobalOptions.IsExhibitMode && wasKilled)
            {
                ResetReceivedItems();
            }
        }

        protected override void DisplayKillMessage()
        {
            _gameWorld.AddBigMessage("You were killed!");
        }

        public override void UpdateState(ObjectState state)
        {
            switch (state)
            {
                case ObjectState.Melee:
                    // Shoving vibrates the controller
                    _gameWorld.PlayerInputState.TurnLeftMotorOnFor(10);
                    break;
            }
        }

        public override void ProcessEvent(ReliableObjectEventType eventType)
        {
            // LocalPlayer enters its own dragging state so no implementation here
        }

        public override void Dispose()
        {
            if (IsDragging)
            {
                ReleaseObject(willNotifyServer: true);
            }

            base.Dispose();
        }
    }
}
