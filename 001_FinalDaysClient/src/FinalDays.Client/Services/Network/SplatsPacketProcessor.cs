/*
 * Turns the splat subpackets of a server packet into client-side effects. The constructor maps
 * each splat type to a handler. Process walks the packet and calls the handler for each splat's
 * Type, casting the subpacket to the class that handler expects. The handlers play sounds and
 * effects through the game world or add splats from the map's pool to a splat layer. Score splats
 * are skipped while the packet processor is handling a shared packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Network
{
    internal class SplatsPacketProcessor
    {
        private readonly GameWorld _gameWorld;
        private readonly ServerPacketProcessor _packetProcessor;
        private readonly Dictionary<SplatType, Action<SplatSubpacket>> _subpacketStrategy;

        public SplatsPacketProcessor(GameWorld gameWorld, ServerPacketProcessor packetProcessor)
        {
            // Each cast assumes the subpacket's class matches its Type; flash splats need only a
            // position, so they take the base subpacket.
            _subpacketStrategy = new Dictionary<SplatType, Action<SplatSubpacket>>
            {
                { SplatType.Blood, p => ProcessBloodSplat((BloodSplatSubpacket)p) },
                { SplatType.Wood, p => ProcessWoodSplat((AngledSplatSubpacket)p) },
                { SplatType.Score, p => ProcessScoreSplat((ScoreSplatSubpacket)p) },
                { SplatType.Explosion, p => ProcessExplosionSplat((ExplosionSplatSubpacket)p) },
                { SplatType.Fire, p => ProcessFireSplat((FireSplatSubpacket)p) },
                { SplatType.Flash, ProcessFlashSplat },
            };
            _gameWorld = gameWorld;
            _packetProcessor = packetProcessor;
        }

        public void Process(SplatsPacket packet)
        {
            foreach (var splat in packet.Splats)
            {
                // A type missing from the dictionary makes the indexer throw KeyNotFoundException,
                // which stops the splats after it.
                _subpacketStrategy[splat.Type](splat);
            }
        }

        private void ProcessBloodSplat(BloodSplatSubpacket packet)
        {
            _gameWorld.PlayBloodSprayEffect(packet.Position, packet.Angle, packet.Count);
        }

        private void ProcessWoodSplat(AngledSplatSubpacket packet)
        {
            _gameWorld.PlaySoundWithVisual(SoundEffectType.WoodBreak, packet.Position);

            // Each wood splat adds three debris pieces to the floor layer, all made with the same
            // position and angle.
            const int debrisCount = 3;
            for (var i = 0; i < debrisCount; i++)
            {
                _gameWorld.Map.FloorSplats.Add(_gameWorld.Map.SplatPool.CreateWoodDebris(packet.Position, packet.Angle));
            }
        }

        private void ProcessScoreSplat(ScoreSplatSubpacket packet)
        {
            // While a shared packet is being processed, no score or bonus splats appear.
            if (_packetProcessor.IsProcessingSharedPacket)
            {
                return;
            }

            // A zero score shows no number, but bonus icons can still appear.
            if (packet.Score != 0)
            {
                _gameWorld.Map.TopMostSplats.Add(_gameWorld.Map.SplatPool.CreateFlyingScoreSplat(packet.Position, packet.Score));
            }

            if (packet.BonusTypes == BonusSplatTypes.None)
            {
                return;
            }
            
            // Takes every defined flag set in BonusTypes, except None.
            var bonusTypes = EnumExtensions.GetValues<BonusSplatTypes>().Where(t => t != BonusSplatTypes.None && packet.BonusTypes.HasFlag(t)).ToList();
            // A random start angle between -π/4 and π/4 varies the layout from one splat to the
            // next.
            var currentAngle = MyRandom.Instance.NextSingleInclusive(-MathHelper.PiOver4, MathHelper.PiOver4);
            // Spaces the bonus icons evenly around a full circle. Example: three flags give a step
            // of 2π/3, about 2.094, so the icons sit 120 degrees apart from the random start
            // angle.
            var angleStep = MathHelper.TwoPi/bonusTypes.Count;

            foreach (var bonusType in bonusTypes)
            {
                _gameWorld.Map.TopMostSplats.Add(_gameWorld.Map.SplatPool.CreateBonusSplat(packet.Position, currentAngle, bonusType));
                currentAngle += angleStep;
            }
        }

        private void ProcessExplosionSplat(ExplosionSplatSubpacket packet)
        {
            _gameWorld.PlayExplosionEffect(packet.Position, packet.Scale);
        }

        private void ProcessFireSplat(FireSplatSubpacket packet)
        {
            GameObject owner = _gameWorld.GameObjects.Find(packet.OwnerId);

            // With no enabled owner, a fire is placed at the packet's position in the object
            // layer, unattached to any object.
            if (owner == null || !owner.IsEnabled)
            {
                _gameWorld.Map.ObjectSplats.Add(_gameWorld.Map.SplatPool.CreateFire(packet.Position, 0, packet.Duration, 0.5f));
                return;
            }

            FireSplat fireSplat = _gameWorld.Map.FindFireSplat(owner);

            // When the owner is already burning, its fire's lifetime is updated from the packet's
            // duration and no second fire is added.
            if (fireSplat != null)
            {
                fireSplat.UpdateLifetime(packet.Duration);
                return;
            }

            // Otherwise a new fire attached to the owner goes into the air layer.
            _gameWorld.Map.AirSplats.Add(_gameWorld.Map.SplatPool.CreateFire(owner, packet.Duration));
        }

        private void ProcessFlashSplat(SplatSubpacket packet)
        {
            _gameWorld.PlayFlashEffect(packet.Position, 3.5f);
        }
    }
}
