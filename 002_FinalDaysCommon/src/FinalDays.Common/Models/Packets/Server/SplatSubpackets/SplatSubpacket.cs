/*
 * Defines the base splat record and its angled variant, plus a factory that turns incoming bits
 * into the right subclass. Each splat starts with a 3-bit type followed by a position. The
 * position is either absolute or an offset from a reference point the caller supplies. Subclasses
 * append their own fields after calling the base constructor or the base Write, so field order
 * follows the inheritance chain. The factory peeks at the type without consuming it, and the
 * chosen constructor then reads it again as part of the base fields.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Server.SplatSubpackets
{
    public class SplatSubpacketFactory
    {
        /// <summary>
        /// Maps each splat type to the constructor that reads that subclass; a type missing from
        /// this map makes Get throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<SplatType, Func<NetIncomingMessage, Vector2?, SplatSubpacket>> _netMessageStrategy;

        public SplatSubpacketFactory()
        {
            _netMessageStrategy = new Dictionary<SplatType, Func<NetIncomingMessage, Vector2?, SplatSubpacket>>
            {
                { SplatType.Blood, (msg, relativeTo) => new BloodSplatSubpacket(msg, relativeTo) },
                { SplatType.Wood, (msg, relativeTo) => new AngledSplatSubpacket(msg, relativeTo) },
                { SplatType.Score, (msg, relativeTo) => new ScoreSplatSubpacket(msg, relativeTo) },
                { SplatType.Explosion, (msg, relativeTo) => new ExplosionSplatSubpacket(msg, relativeTo) },
                { SplatType.Fire, (msg, relativeTo) => new FireSplatSubpacket(msg, relativeTo) },
                { SplatType.Flash, (msg, relativeTo) => new SplatSubpacket(msg, relativeTo) }
            };
        }

        public SplatSubpacket Get(NetIncomingMessage msg, Vector2? relativeTo)
        {
            // Peeking leaves the read position unchanged, so the subclass constructor still finds
            // the type bits first.
            var type = SplatSubpacket.PeekType(msg);
            return _netMessageStrategy[type].Invoke(msg, relativeTo);
        }
    }

    public class AngledSplatSubpacket : SplatSubpacket
    {
        public float Angle { get; }

        public AngledSplatSubpacket(SplatType type, Vector2 position, float angle) :
            base(type, position)
        {
            // Rejects NaN or infinite angles before they are encoded; angles read from a message
            // skip this check.
            if (!angle.IsFinite())
                throw new Exception($"Invalid angle! ({angle})");
            Angle = angle;
        }

        public AngledSplatSubpacket(NetIncomingMessage msg, Vector2? relativeTo) :
            base(msg, relativeTo)
        {
            // Six bits of angle data; the count must match the one Write passes to WriteAngle.
            Angle = msg.ReadAngle(6);
        }

        public override void Write(NetOutgoingMessage msg, Vector2? relativeTo)
        {
            base.Write(msg, relativeTo);
            msg.WriteAngle(Angle, 6);
        }

        public override int RequiredCapacity => base.RequiredCapacity + 1;
    }

    public class SplatSubpacket
    {
        /// <summary>
        /// Three bits allow at most eight splat type values on the wire.
        /// </summary>
        private const int TypeSize = 3;
        /// <summary>
        /// QuantizePosition uses the same factor, rounding positions to steps of 1/8.
        /// </summary>
        private const int PositionScaleFactor = 8;

        public SplatType Type { get; }
        public Vector2 Position { get; }

        public SplatSubpacket(SplatType type, Vector2 position)
        {
            Type = type;
            Position = position;
        }

        public SplatSubpacket(NetIncomingMessage msg, Vector2? relativeTo)
        {
            Type = (SplatType)msg.ReadByte(TypeSize);

            // Writer and reader must agree on whether a reference point exists and on its value;
            // here the offset is added back onto it.
            if (relativeTo.HasValue)
                Position = relativeTo.Value + msg.ReadRelativePosition(PositionScaleFactor);
            else
                Position = msg.ReadAbsolutePosition(PositionScaleFactor);
        }

        public virtual void Write(NetOutgoingMessage msg, Vector2? relativeTo)
        {
            msg.Write((byte)Type, TypeSize);

            if (relativeTo.HasValue)
                msg.WriteRelativePosition(Position - relativeTo.Value, PositionScaleFactor);
            else
                msg.WriteAbsolutePosition(Position, PositionScaleFactor);
        }

        public static SplatType PeekType(NetIncomingMessage msg) => (SplatType)msg.PeekByte(TypeSize);

        public static Vector2 QuantizePosition(Vector2 position) =>
            new Vector2(
                QuantizeCoordinate(position.X),
                QuantizeCoordinate(position.Y));

        /// <summary>
        /// Rounds to the nearest 1/8: 3.3 times 8 is 26.4, which rounds to 26, giving 3.25.
        /// </summary>
        private static float QuantizeCoordinate(float coordinate) =>
            (float)Math.Round(coordinate * PositionScaleFactor) / PositionScaleFactor;

        /// <summary>
        /// Base estimate of four bytes for the type and the position.
        /// </summary>
        public virtual int RequiredCapacity => 4;
    }
}
