/*
 * Turns messages from the server into changes on the client game world. A message is decoded by
 * the packet reader, dropped if it decodes to null, and otherwise dispatched by its packet type id
 * through a table of handlers, each casting to its concrete packet type. Splat, sound,
 * object-state and reliable-event packets are re-raised through SharedPacketReceived after they
 * are handled. ProcessShared replays such a packet with IsProcessingSharedPacket set, which stops
 * the handlers from raising it again. DidJustProcessHeavyPacket is set after a map load and
 * nothing in this class clears it.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.Chat;
using FinalDays.Client.Services.Score;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Common;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Network;
using Lidgren.Network;

namespace FinalDays.Client.Services.Network
{
    class ServerPacketProcessor
    {
        /// <summary>
        /// Keyed by packet type id; a type with no entry makes the lookup in Process throw
        /// KeyNotFoundException, and a packet whose runtime type does not match its id makes the
        /// handler's cast throw InvalidCastException.
        /// </summary>
        private readonly Dictionary<ServerPacketType, Action<IPacket>> _packetStrategy;
        private readonly ServerPacketReader _packetReader;

        private readonly GameWorld _gameWorld;
        private readonly SplatsPacketProcessor _splatsPacketProcessor;

        /// <summary>
        /// True only while ProcessShared is running; the sharing handlers read it to decide whether
        /// to raise SharedPacketReceived.
        /// </summary>
        public bool IsProcessingSharedPacket { get; private set; }
        public event EventHandler<IPacket> SharedPacketReceived;
        /// <summary>
        /// Set to true by the map handler; callers must reset it themselves through the public
        /// setter.
        /// </summary>
        public bool DidJustProcessHeavyPacket { get; set; }

        public ServerPacketProcessor(GameWorld gameWorld)
        {
            _packetStrategy = new Dictionary<ServerPacketType, Action<IPacket>>
            {
                { ServerPacketType.Map, packet => ProcessMapPacket((MapPacket)packet) },
                { ServerPacketType.RemoveObjects, packet => ProcessRemoveObjectsPacket((RemoveObjectsPacket)packet) },
                { ServerPacketType.Splats, packet => ProcessSplatsPacket((SplatsPacket)packet) },
                { ServerPacketType.PlayerVitals, packet => ProcessPlayerVitalsPacket((PlayerVitalsPacket)packet) },
                { ServerPacketType.Sounds, packet => ProcessSoundsPacket((SoundsPacket)packet) },
                { ServerPacketType.PhysicsUpdates, packet => ProcessPhysicsUpdatesPacket((PhysicsUpdatesPacket)packet) },
                { ServerPacketType.CreateObjects, packet => ProcessCreateObjectsPacket((CreateObjectsPacket)packet) },
                { ServerPacketType.PlayerSpawns, packet => ProcessPlayerSpawnsPacket((PlayerSpawnsPacket)packet) },
                { ServerPacketType.ChatMessages, packet => ProcessChatMessagesPacket((ChatMessagesPacket)packet) },
                { ServerPacketType.PlayerStats, packet => ProcessPlayerStatsPacket((PlayerStatsPacket)packet) },
                { ServerPacketType.ShowRankings, packet => ProcessShowRankingsPacket((ShowRankingsPacket)packet) },
                { ServerPacketType.StageEvent, packet => ProcessStageEventPacket((StageEventPacket)packet) },
                { ServerPacketType.ObjectStates, packet => ProcessObjectStatesPacket((ObjectStatesPacket)packet) },
                { ServerPacketType.OtherPlayerVitals, packet => ProcessOtherPlayerVitalsPacket((OtherPlayerVitalsPacket)packet) },
                { ServerPacketType.PlayerKilled, packet => ProcessPlayerKilledPacket((PlayerKilledPacket)packet) },
                { ServerPacketType.SpectatorJoin, packet => ProcessSpectatorJoinPacket((SpectatorJoinPacket)packet) },
                { ServerPacketType.ResetWeapons, packet => ProcessResetWeaponsPacket((ResetWeaponsPacket)packet) },
                { ServerPacketType.GiveAmmo, packet => ProcessGiveAmmoPacket((GiveAmmoPacket)packet) },
                { ServerPacketType.UpdateTiles, packet => ProcessUpdateTilesPacket((UpdateTilesPacket)packet) },
                { ServerPacketType.ReliableObjectEvents, packet => ProcessReliableObjectEventsPacket((ReliableObjectEventsPacket)packet) },
                { ServerPacketType.SetAmbientLightLevel, packet => ProcessSetAmbientLightLevelPacket((SetAmbientLightLevelPacket)packet) },
                { ServerPacketType.CanRespawn, packet => ProcessCanRespawnPacket((CanRespawnPacket)packet) },
                { ServerPacketType.Pause, packet => ProcessPausePacket((PausePacket)packet) },
                { ServerPacketType.UpdateStageDetails, packet => ProcessUpdateStageDetailsPacket((UpdateStageDetailsPacket)packet) },
                { ServerPacketType.ConfirmDrag, packet => ProcessConfirmDragPacket((ConfirmDragPacket)packet) },
                { ServerPacketType.GiveBomb, packet => ProcessGiveBombPacket((GiveBombPacket)packet) },
                { ServerPacketType.ApplyKnockback, packet => ProcessApplyKnockbackPacket((ApplyKnockbackPacket)packet) },
                { ServerPacketType.PlayerScore, packet => ProcessPlayerScorePacket((PlayerScorePacket)packet) },
                { ServerPacketType.SpecialBonuses, packet => ProcessSpecialBonusesPacket((SpecialBonusesPacket)packet) },
                { ServerPacketType.GameInfo, packet => ProcessGameInfoPacket((GameInfoPacket)packet) },
                { ServerPacketType.Stats, packet => ProcessStatsPacket((StatsPacket)packet) },
                { ServerPacketType.MapChanging, packet => ProcessMapChangingPacket((MapChangingPacket)packet) },
                { ServerPacketType.DisableAllPlayers, packet => ProcessDisableAllPlayersPacket((DisableAllPlayersPacket)packet) }
            };

            _packetReader = new ServerPacketReader(gameWorld.Client);
            _gameWorld = gameWorld;
            // Built after _gameWorld is assigned and handed this processor itself.
            _splatsPacketProcessor = new SplatsPacketProcessor(gameWorld, this);
        }

        public void Process(NetIncomingMessage msg)
        {
            var packet = _packetReader.Read(msg);
            // A message the reader cannot turn into a packet is ignored without error.
            if (packet == null) return;
            Process(packet);
        }

        /// <summary>
        /// Replays a packet that came from SharedPacketReceived; with the flag set, the handlers
        /// skip raising the event again.
        /// </summary>
        public void ProcessShared(IPacket packet)
        {
            IsProcessingSharedPacket = true;
            Process(packet);
            IsProcessingSharedPacket = false;
        }

        private void Process(IPacket packet)
        {
            // The id is cast straight to the enum with no range check; an id outside the table
            // fails at the dictionary lookup.
            var type = (ServerPacketType)packet.PacketTypeId;
            _packetStrategy[type].Invoke(packet);
        }

        private void ProcessMapChangingPacket(MapChangingPacket packet)
        {
            _gameWorld.Map.OnMapChanging();
        }

        private void ProcessMapPacket(MapPacket packet)
        {
            // The acknowledgement for this map id is sent before LoadMap runs.
            _gameWorld.PacketSender.Send(new MapAckPacket(packet.MapId));
            _gameWorld.Map.LoadMap(packet);
            // Stays true until some caller sets it back to false.
            DidJustProcessHeavyPacket = true;
        }

        private void ProcessSetAmbientLightLevelPacket(SetAmbientLightLevelPacket packet)
        {
            _gameWorld.Map.FadeAmbientLightLevel(packet.AmbientLightLevel);
        }

        private void ProcessRemoveObjectsPacket(RemoveObjectsPacket packet)
        {
            foreach (var detail in packet.Details)
            {
                // WasKilled is passed on per object, so the collection can tell a kill apart from
                // a plain removal.
                _gameWorld.GameObjects.Remove(detail.ObjectId, detail.WasKilled);
            }
        }

        private void ProcessSplatsPacket(SplatsPacket packet)
        {
            _splatsPacketProcessor.Process(packet);
            // Only packets that arrived over the network are re-raised; a replay through
            // ProcessShared stops here.
            if (!IsProcessingSharedPacket)
                SharedPacketReceived?.Invoke(_gameWorld, packet);
        }

        private void ProcessPlayerVitalsPacket(PlayerVitalsPacket packet)
        {
            var player = _gameWorld.LocalPlayer;
            // Either stat dropping counts as a hit: rumble for 30 and a camera shake whose
            // strength weights armour loss twice. Example: health 100 to 80 and armour 50 to 45
            // gives 20 + 5 × 2 = 30, so the shake strength is 30 / 4.4 ≈ 6.8.
            if (packet.Health < player.Health || packet.Armour < player.Armour)
            {
                _gameWorld.PlayerInputState.TurnLeftMotorOnFor(30);
                int hurtAmount = packet.Health < player.Health ? player.Health - packet.Health : 0;
                hurtAmount += packet.Armour < player.Armour ? ((player.Armour - packet.Armour) * 2) : 0;
                _gameWorld.Camera.Shake(0.5f, hurtAmount / 4.4f);
            }

            // At most one effect plays, picked in order: health loss, health gain, armour gain.
            // Armour lost with health unchanged plays none here.
            if (packet.Health < player.Health)
                _gameWorld.StartHurtEffect();
            else if (packet.Health > player.Health)
                _gameWorld.StartHealEffect();
            else if (packet.Armour > player.Armour)
                _gameWorld.StartArmourEffect();

            // The multiplier animation restarts at 1 only when the solo bonus rises.
            if (packet.SoloBonus > player.SoloBonus)
            {
                _gameWorld.SoloMultiplierAnim = 1f;
            }

            // The stored values are overwritten last because every comparison above needs the old
            // ones.
            player.Health = packet.Health;
            player.Armour = packet.Armour;
            player.SoloBonus = packet.SoloBonus;
        }

        private void ProcessPlayerScorePacket(PlayerScorePacket packet)
        {
            _gameWorld.ScoreManager.UpdateScore(packet.Score);
        }

        private void ProcessSpecialBonusesPacket(SpecialBonusesPacket packet)
        {
            // Zero counts are skipped, so only positive survival numbers reach the score manager.
            if (packet.HighestStageSurvived > 0)
                _gameWorld.ScoreManager.UpdateHighestStageSurvived(packet.HighestStageSurvived);

            if (packet.StagesSurvived > 0)
                _gameWorld.ScoreManager.UpdateMostStagesSurvived(packet.StagesSurvived);

            // Each flagged bonus queues its own flying text, e.g. MiscBonus 50 shows "BONUS! +50".
            if (packet.HasMiscBonus)
                _gameWorld.EnqueueFlyingTextSplat("BONUS! +" + packet.MiscBonus, FlyingTextSplat.BonusColor);

            if (packet.HasSurvivorBonus)
                _gameWorld.EnqueueFlyingTextSplat("SURVIVOR +" + packet.SurvivorBonus, FlyingTextSplat.BonusColor);

            if (packet.HasUnscathedBonus)
                _gameWorld.EnqueueFlyingTextSplat("UNSCATHED! +" + packet.UnscathedBonus, FlyingTextSplat.BonusColor);
        }

        private void ProcessSoundsPacket(SoundsPacket packet)
        {
            foreach (var sound in packet.Sounds)
            {
                ProcessSoundSubpacket(sound);
            }

            // Same rule as splats: re-raise only when not replaying.
            if (!IsProcessingSharedPacket)
                SharedPacketReceived?.Invoke(_gameWorld, packet);
        }

        private void ProcessSoundSubpacket(SoundSubpacket soundSubpacket)
        {
            // A sound with no owner plays at the position carried in the packet.
            if (!soundSubpacket.HasOwner)
            {
                _gameWorld.PlaySoundWithVisual(soundSubpacket.SoundEffectType, soundSubpacket.Position);
                return;
            }

            var owner = _gameWorld.GameObjects.Find(soundSubpacket.OwnerId);
            // An owned sound whose owner is not known on the client is dropped.
            if (owner == null) return;

            var soundEffectType = soundSubpacket.SoundEffectType;
            var npc = owner as Npc;
            // For an Npc owner, a generic enemy sound is swapped for that Npc's specific variant;
            // other owners keep the sound as sent.
            if (npc != null && SoundEffectManager.IsGenericEnemySound(soundEffectType))
                soundEffectType = SoundEffectManager.GetSpecificEnemySound(npc, soundEffectType);

            _gameWorld.PlaySoundWithVisual(soundEffectType, owner);
        }

        private void ProcessCreateObjectsPacket(CreateObjectsPacket packet)
        {
            foreach (var subpacket in packet.CreateObjectSubpackets)
            {
                _gameWorld.GameObjects.Create(subpacket);
            }
        }

        private void ProcessPhysicsUpdatesPacket(PhysicsUpdatesPacket packet)
        {
            // Physics updates go into the world's buffer instead of being applied to objects here.
            _gameWorld.PhysicsUpdatesBuffer.Receive(packet);
        }

        private void ProcessPlayerSpawnsPacket(PlayerSpawnsPacket packet)
        {
            foreach (var subpacket in packet.PlayerSpawns)
            {
                // Ids that do not resolve to a ClientPlayer are skipped.
                var player = _gameWorld.GameObjects.Find(subpacket.ObjectId) as ClientPlayer;
                player?.Spawn(subpacket);
            }
        }

        private void ProcessDisableAllPlayersPacket(DisableAllPlayersPacket packet)
        {
            Logger.Instance.Debug("DisableAllPlayers");
            // Players already disabled are left alone; the rest are disabled with false, while a
            // kill in the next handler passes true.
            foreach (var player in _gameWorld.GameObjects.Players)
            {
                if(player.IsEnabled)
                    player.Disable(false);
            }
        }

        private void ProcessPlayerKilledPacket(PlayerKilledPacket packet)
        {
            var player = _gameWorld.GameObjects.Find(packet.ObjectId) as ClientPlayer;
            player?.Disable(true);
        }

        private void ProcessChatMessagesPacket(ChatMessagesPacket packet)
        {
            foreach (var subpacket in packet.Messages)
            {
                ProcessChatMessageSubpacket(subpacket);
            }
        }

        private void ProcessChatMessageSubpacket(ChatMessageSubpacket subpacket)
        {
            Logger.Instance.Debug($"Received {subpacket.MessageType}");
            // Win and loss messages share one path, with the bool telling a loss. Every type not
            // listed falls to the default and is shown as plain chat with its type.
            switch (subpacket.MessageType)
            {
                case ChatMessageType.BigImportant:
                    _gameWorld.AddBigMessage(subpacket.Message);
                    break;
                case ChatMessageType.SecondaryImportant:
                    _gameWorld.AddSecondaryBigMessage(subpacket.Message);
                    break;
                case ChatMessageType.WinMessage:
                case ChatMessageType.LossMessage:
                    _gameWorld.AddEndMessage(subpacket.Message, subpacket.MessageType == ChatMessageType.LossMessage);
                    break;
                case ChatMessageType.PlayerChat:
                    var player = _gameWorld.GameObjects.Find(subpacket.PlayerId) as ClientPlayer;
                    // A chat from an id that is not a known player is still shown, as an orange
                    // line carrying the raw id.
                    if (player != null)
                        _gameWorld.AddPlayerChatMessage(player, subpacket.Message);
                    else
                        _gameWorld.AddChatMessage($"[{subpacket.PlayerId}]: {subpacket.Message}", ChatMessage.NormalMessageDuration, Color.Orange);
                    break;
                default:
                    _gameWorld.AddChatMessage(subpacket.Message, subpacket.MessageType);
                    break;
            }
        }

        private void ProcessPlayerStatsPacket(PlayerStatsPacket packet)
        {
            foreach (var subpacket in packet.PlayerStats)
            {
                // Resolved as Player, not ClientPlayer; ids that resolve to anything else are
                // skipped.
                var player = _gameWorld.GameObjects.Find(subpacket.ObjectId) as Player;
                if (player != null)
                {
                    // Score, ping, jitter and spawn timer are written only for other players, not
                    // for the local player. The kill, assist, death, shot and hit counts below are
                    // written for every player, local included.
                    if (player != _gameWorld.LocalPlayer)
                    {
                        player.Score = subpacket.Score;
                        player.Ping = subpacket.Ping;
                        player.Jitter = subpacket.Jitter;
                        player.CanSpawnIn = subpacket.CanSpawnIn;
                    }
                    player.Kills = subpacket.Kills;
                    player.Assists = subpacket.Assists;
                    player.Deaths = subpacket.Deaths;
                    player.Shots = subpacket.Shots;
                    player.Hits = subpacket.Hits;
                }
            }
        }

        private void ProcessShowRankingsPacket(ShowRankingsPacket packet)
        {
            _gameWorld.ShowRankings(packet);
        }

        private void ProcessGiveAmmoPacket(GiveAmmoPacket packet)
        {
            _gameWorld.LocalPlayer.ReceiveAmmo(packet);
            // After the ammo is granted, the power-up that gave it is disabled locally.
            DisablePowerUp(packet.PowerUpId);
        }

        private void DisablePowerUp(int powerUpId)
        {
            // A missing id or an object that is not a PowerUp is ignored.
            var powerUp =_gameWorld.GameObjects.Find(powerUpId) as PowerUp;
            if (powerUp != null)
                powerUp.IsEnabled = false;
        }

        private void ProcessResetWeaponsPacket(ResetWeaponsPacket packet)
        {
            _gameWorld.LocalPlayer.ResetWeapons(packet.Weapons);
        }

        private void ProcessGameInfoPacket(GameInfoPacket packet)
        {
            _gameWorld.StageManager.UpdateGameInfo(packet);
        }

        private void ProcessStageEventPacket(StageEventPacket packet)
        {
            _gameWorld.StageManager.HandleStageEvent(packet);
        }

        private void ProcessUpdateStageDetailsPacket(UpdateStageDetailsPacket packet)
        {
            _gameWorld.StageManager.UpdateStageDetails(packet);
        }

        private void ProcessObjectStatesPacket(ObjectStatesPacket packet)
        {
            foreach (var subpacket in packet.States)
            {
                (_gameWorld.GameObjects.Find(subpacket.ObjectId) as IUpdateableState)?.UpdateState(subpacket.State);
            }

            // Re-raised only on first receipt, as with splats and sounds.
            if (!IsProcessingSharedPacket)
                SharedPacketReceived?.Invoke(_gameWorld, packet);
        }

        private void ProcessOtherPlayerVitalsPacket(OtherPlayerVitalsPacket packet)
        {
            foreach (var subpacket in packet.Vitals)
            {
                var player = _gameWorld.GameObjects.Find(subpacket.ObjectId) as ClientPlayer;
                // Entries for the local player are ignored; its vitals come through PlayerVitals
                // packets, which also drive the hurt and heal effects.
                if (player != null && player != _gameWorld.LocalPlayer)
                {
                    player.Health = subpacket.Health;
                    player.Armour = subpacket.Armour;
                    player.TotalAmmoClips = subpacket.TotalAmmoClips;
                }
            }
        }

        private void ProcessSpectatorJoinPacket(SpectatorJoinPacket packet)
        {
            _gameWorld.SpectatorJoin(packet);
        }

        private void ProcessUpdateTilesPacket(UpdateTilesPacket packet)
        {
            _gameWorld.Map.UpdateTiles(packet);
        }

        private void ProcessReliableObjectEventsPacket(ReliableObjectEventsPacket packet)
        {
            foreach (var subpacket in packet.Events)
            {
                (_gameWorld.GameObjects.Find(subpacket.ObjectId) as IProcessableEvents)?.ProcessEvent(subpacket.EventType);
            }

            // Re-raised only when not replaying through ProcessShared.
            if (!IsProcessingSharedPacket)
                SharedPacketReceived?.Invoke(_gameWorld, packet);
        }

        private void ProcessCanRespawnPacket(CanRespawnPacket packet)
        {
            // No field of the packet is read; receiving it simply zeroes the respawn countdown.
            _gameWorld.CanRespawnIn = 0;
        }

        private void ProcessPausePacket(PausePacket packet)
        {
            _gameWorld.SetPauseState(packet.IsPaused);
        }

        private void ProcessConfirmDragPacket(ConfirmDragPacket packet)
        {
            // The server's confirmation is handed whole to the local player, who performs the
            // drag.
            _gameWorld.LocalPlayer.DragObject(packet);
        }

        private void ProcessGiveBombPacket(GiveBombPacket packet)
        {
            _gameWorld.LocalPlayer.ReceiveBomb(packet);
            // Same order as ammo: grant the bomb first, then disable the power-up by id.
            DisablePowerUp(packet.PowerUpId);
        }

        private void ProcessApplyKnockbackPacket(ApplyKnockbackPacket packet)
        {
            // Only the force carried in the packet is passed on, and always to the local player.
            _gameWorld.LocalPlayer.ApplyKnockback(packet.KnockbackForce);
        }

        private void ProcessStatsPacket(StatsPacket packet)
        {
            // Achievements are set first, then stats are updated, each in packet order.
            foreach (var achievement in packet.Achievements)
            {
                StatHelper.SetAchievement(achievement.Type, achievement.Difficulty);
            }

            foreach (var stat in packet.Stats)
            {
                StatHelper.UpdateStat(stat.Type, stat.Value);
            }
        }
    }
}
