/*
 * Holds and encodes the state of one game object's body: position, rotation, linear velocity and
 * angular velocity. Initialise takes a snapshot of the body and chooses flags. Write then sends
 * the flags first, then the position, then only the optional fields whose flags are set. The
 * reading constructor must see the same flags in the same order. The flags also pick the range
 * used for each velocity, so the reader's decode range always matches the writer's. For motorised
 * objects only rotation and motor direction are flagged; their velocities are captured but never
 * sent.
 */
using System;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Common
{
    public class PhysicsDetailSubpacket
    {
        private PhysicsDetailFlags Flags { get; set; }
        public Vector2 Position { get; private set; }
        public float Rotation { get; private set; }
        public Vector2 LinearVelocity { get; private set; }
        public float AngularVelocity { get; private set; }

        /// <summary>
        /// The large-velocity flag is set when the squared speed is above 144, that is a speed
        /// above 12. Such a speed switches the encoding range from 12 to 120.
        /// </summary>
        private float MaxLinearSpeed => HasFlag(PhysicsDetailFlags.IsLargeLinearVelocity) ?
            120f : 12f;

        /// <summary>
        /// 9.424778 is 3π. An angular speed above it switches the encoding range to ten times as
        /// much.
        /// </summary>
        private float MaxAngularSpeed => HasFlag(PhysicsDetailFlags.IsLargeAngularVelocity) ?
            94.24778f : 9.424778f;

        public PhysicsDetailSubpacket(GameObject gameObject)
        {
            Initialise(gameObject);
        }

        /// <summary>
        /// Callable again on an existing instance, so pooled subpackets can take a snapshot of a
        /// different object without being reallocated.
        /// </summary>
        public void Initialise(GameObject gameObject)
        {
            Position = gameObject.Body.Position;

            Rotation = gameObject.Body.Rotation;

            LinearVelocity = gameObject.Body.LinearVelocity;

            AngularVelocity = gameObject.Body.AngularVelocity;
            
            // Clearing the flags here stops flags from an object snapshotted earlier from carrying
            // over to this one.
            Flags = PhysicsDetailFlags.None;

            // A rotation smaller than 0.01 radians is not sent, and the reader restores it as 0.
            if (Math.Abs(Rotation) >= 0.01f)
            {
                Flags |= PhysicsDetailFlags.HasRotation;
            }
            
            if (gameObject is IMotorised)
            {
                if (((IMotorised)gameObject).MotorSpeed < 0.0f)
                {
                    Flags |= PhysicsDetailFlags.IsMotorReversed;
                }

                // Returning here means no velocity flags are set for motorised objects, so the
                // reader sets both velocities to zero.
                return;
            }
                                    
            float linearSpeedSq = LinearVelocity.LengthSquared();

            // This threshold is roughly 0.001 squared, so speeds below about 0.001 are not sent.
            if (linearSpeedSq >= 1.0000001e-06f)
            {
                Flags |= PhysicsDetailFlags.HasLinearVelocity;
            }
            
            // Example: a velocity of (9, 9) has squared length 162, which is above 144, so it is
            // encoded against the 120 range.
            if (linearSpeedSq > 144f)
            {
                Flags |= PhysicsDetailFlags.IsLargeLinearVelocity;
            }

            float absAngularVelocity = Math.Abs(AngularVelocity);

            // An angular speed below 0.001 is not sent, and the reader restores it as 0.
            if (absAngularVelocity >= 0.001f)
            {
                Flags |= PhysicsDetailFlags.HasAngularVelocity;
            }

            if (absAngularVelocity > 9.424778f)
            {
                Flags |= PhysicsDetailFlags.IsLargeAngularVelocity;
            }
        }

        /// <summary>
        /// Flags must be read first, because both the optional fields and MaxLinearSpeed and
        /// MaxAngularSpeed depend on them. The caller must pass the same origin that the writer
        /// used as relativeTo.
        /// </summary>
        public PhysicsDetailSubpacket(NetIncomingMessage msg, Vector2? relativeTo = null)
        {
            Flags = (PhysicsDetailFlags)msg.ReadVariableUInt32(LidgrenNetworkExtensions.NibbleCodeSize);

            // With an origin, the decoded offset is added to it; without one, the position is read
            // as absolute.
            Position = relativeTo != null ?
                relativeTo.Value + msg.ReadRelativePosition(32) :
                msg.ReadAbsolutePosition(32);

            Rotation = HasFlag(PhysicsDetailFlags.HasRotation) ?
                msg.ReadAngle() : 0.0f;

            LinearVelocity = HasFlag(PhysicsDetailFlags.HasLinearVelocity) ?
                msg.ReadLinearVelocity(12, MaxLinearSpeed) : Vector2.Zero;

            AngularVelocity = HasFlag(PhysicsDetailFlags.HasAngularVelocity) ?
                msg.ReadAngularVelocity(12, MaxAngularSpeed) : 0.0f;
        }

        public void Write(NetOutgoingMessage msg, Vector2? relativeTo = null)
        {
            msg.WriteVariableInt((uint)Flags, LidgrenNetworkExtensions.NibbleCodeSize);

            if (relativeTo != null)
            {
                // Subtracting the origin gives the offset that the reader adds back.
                msg.WriteRelativePosition(Position - relativeTo.Value, 32);
            }
            else
            {
                msg.WriteAbsolutePosition(Position, 32);
            }

            if (HasFlag(PhysicsDetailFlags.HasRotation))
            {
                msg.WriteAngle(Rotation);
            }

            if (HasFlag(PhysicsDetailFlags.HasLinearVelocity))
            {
                msg.WriteLinearVelocity(LinearVelocity, 12, MaxLinearSpeed);
            }

            if (HasFlag(PhysicsDetailFlags.HasAngularVelocity))
            {
                msg.WriteAngularVelocity(AngularVelocity, 12, MaxAngularSpeed);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                // The base of 5 covers the flags and the position. Each set flag then adds its own
                // share. For example, rotation plus linear velocity gives 5 + 1 + 3 = 9, and all
                // three flags give 11.
                var capacity = 5;

                if (HasFlag(PhysicsDetailFlags.HasRotation)) capacity++;
                if (HasFlag(PhysicsDetailFlags.HasLinearVelocity)) capacity += 3;
                if (HasFlag(PhysicsDetailFlags.HasAngularVelocity)) capacity += 2;

                return capacity;
            }
        }
        
        /// <summary>
        /// Snaps each coordinate to a 1/32 grid (0.03125 = 1/32). PhysicsUpdatesPacket.Write uses
        /// this so its origin lies on that grid.
        /// </summary>
        public static Vector2 QuantizePosition(Vector2 position)
        {
            return new Vector2(
                QuantizeCoordinate(position.X),
                QuantizeCoordinate(position.Y));
        }

        private static float QuantizeCoordinate(float coordinate)
        {
            // Example: 1.51 × 32 = 48.32, which rounds to 48, and 48 × 0.03125 = 1.5.
            return (float)Math.Round(coordinate * 32f) * 0.03125f;
        }

        public static float QuantizeRotation(float rotation)
        {
            // Wraps the angle to [-π, π], shifts it to [0, 2π], rounds it to a step of about
            // 0.0246 rad (the two factors are reciprocals), then shifts it back. Example: π/2
            // gives (1.5708 + 3.1416) × 40.58451 ≈ 191.25, which rounds to 191, and 191 ×
            // 0.024639944 − π ≈ 1.5646.
            return (float)Math.Round((MathHelper.WrapAngle(rotation) + MathHelper.Pi) * 40.58451f) * 0.024639944f - MathHelper.Pi;
        }

        public bool HasFlag(PhysicsDetailFlags flag)
        {
            // True only when every bit of the given flag is set; passing None always gives true.
            return (Flags & flag) == flag;
        }        
    }
}
