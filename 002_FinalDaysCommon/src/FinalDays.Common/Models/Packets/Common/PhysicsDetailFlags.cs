/*
 * Bit flags that mark which physics details are present, which are large, and whether the motor is
 * reversed.
 */
using System;

namespace FinalDays.Common.Models.Packets.Common
{
    [Flags]
    public enum PhysicsDetailFlags
    {
        None = 0,
        HasLinearVelocity = 1 << 0,
        HasAngularVelocity = 1 << 1,
        HasRotation = 1 << 2,
        IsLargeLinearVelocity = 1 << 3,
        IsLargeAngularVelocity = 1 << 4,
        /// <summary>
        /// IsMoving is declared as an alias of this bit (32), so setting either name sets both.
        /// </summary>
        IsMotorReversed = 1 << 5,

        // Client name
        IsMoving = IsMotorReversed
    }
}
