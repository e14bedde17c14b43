/*
 * Bit flags for bonus splat kinds, so one splat can carry several bonuses, e.g. Boom | Toasty is 4
 * + 64 = 68.
 */
using System;

namespace FinalDays.Common.Models.Packets.Server.SplatSubpackets
{
    [Flags]
    public enum BonusSplatTypes
    {
        None = 0,
        CrackShot = 1 << 0,
        GoodShot = 1 << 1,
        Boom = 1 << 2,
        LongShot = 1 << 3,
        Stealth = 1 << 4,
        Assist = 1 << 5,
        Toasty = 1 << 6
    }
}
